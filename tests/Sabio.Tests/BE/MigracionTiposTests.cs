/*
 * Checks the type mapping of the two migration helpers and the schema that
 * MigracionPGHelper.MigrarBase builds from it. The mapping tests call the private TypeDDLFB4 by
 * reflection on an object made without running any constructor, passing table, column, source
 * type, size, precision and scale as strings. The MigrarBase tests hand a proxy that returns only
 * a built-in schema DataSet as the source, and a fresh Firebird database as the target. They then
 * read the Firebird system tables to check columns and constraints, and drop the database whatever
 * the outcome. They need ISQL_PASSWORD-style settings from the environment, namely ISC_PASSWORD
 * and SABIO_FB_DIR.
 */
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using BE_Cuentas;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using SylaVel;
using UtilData.SQL;

namespace Sabio.Tests.BE;

/// <summary>
/// El mapeo de tipos de la migracion (TypeDDLFB4 de MigracionHelper, Firebird a Firebird 4, y de
/// MigracionPGHelper, al destino PostgreSQL): tipo de origen, tabla y columna dan el tipo del DDL; y la
/// estructura que MigrarBase de MigracionPGHelper arma con ese mapeo (tablas, claves, foraneas, unicas).
/// </summary>
public class MigracionTiposTests
{
    /// <summary>
    /// Empty strings stand for a missing size, precision or scale, the same way the schema rows
    /// pass them.
    /// </summary>
    private static string Tipo<T>(string tabla, string columna, string tipo, string taman, string preci, string escal)
    {
        // GetUninitializedObject skips every constructor, so this only works while TypeDDLFB4
        // reads nothing but its arguments.
        object helper = RuntimeHelpers.GetUninitializedObject(typeof(T));
        MethodInfo m = typeof(T).GetMethod("TypeDDLFB4", BindingFlags.Instance | BindingFlags.NonPublic)!;
        return (string)m.Invoke(helper, new object[] { tabla, columna, tipo, taman, preci, escal })!;
    }

    [Fact]
    public void MigracionHelper_texto_corto_es_CHAR_y_largo_VARCHAR()
    {
        // The output type follows the length, not the source type: VARCHAR of 3 becomes CHAR(3),
        // and CHAR of 40 becomes VARCHAR(40).
        Assert.Equal("CHAR(3)", Tipo<MigracionHelper>("CLIENTES", "LETRA", "VARCHAR", "3", "", ""));
        Assert.Equal("VARCHAR(40)", Tipo<MigracionHelper>("CLIENTES", "NOMBRE", "CHAR", "40", "", ""));
    }

    [Fact]
    public void MigracionHelper_BLOB_de_CTACTE_toma_su_medida_fija_y_los_demas_la_que_traen()
    {
        // For CTACTE.OBSERV the result is BIGINT-free and fixed at BLOB(80,1) whatever arrives.
        // Any other table's BLOB takes its two numbers from the precision and scale arguments,
        // here 1000 and 0.
        Assert.Equal("BLOB(80,1)", Tipo<MigracionHelper>("CTACTE", "OBSERV", "BLOB", "8", "1000", "0"));
        Assert.Equal("BLOB(1000,0)", Tipo<MigracionHelper>("CLIENTES", "OBSERV", "BLOB", "8", "1000", "0"));
    }

    [Fact]
    public void MigracionHelper_cambia_DECIMAL_y_DOUBLE_solo_en_sus_columnas()
    {
        // The rewrite keys on table and column. RECIBOS.ESTADO turns DOUBLE into a bare DECIMAL,
        // while RECIBOS.MONTO with the same source type stays DOUBLE.
        Assert.Equal("DOUBLE", Tipo<MigracionHelper>("EMPRES", "NUMSER", "DECIMAL", "8", "18", "4"));
        Assert.Equal("DECIMAL", Tipo<MigracionHelper>("RECIBOS", "ESTADO", "DOUBLE", "8", "", ""));
        Assert.Equal("DOUBLE", Tipo<MigracionHelper>("RECIBOS", "MONTO", "DOUBLE", "8", "", ""));
    }

    [Fact]
    public void MigracionPGHelper_ensancha_y_angosta_enteros_solo_en_sus_columnas()
    {
        // Within ARTICULOS only STOCK is widened, and UNIDAD keeps SMALLINT. Within USUARIOS only
        // ADMINISTRA is narrowed.
        Assert.Equal("INTEGER", Tipo<MigracionPGHelper>("ARTICULOS", "STOCK", "SMALLINT", "2", "", ""));
        Assert.Equal("SMALLINT", Tipo<MigracionPGHelper>("ARTICULOS", "UNIDAD", "SMALLINT", "2", "", ""));
        Assert.Equal("SMALLINT", Tipo<MigracionPGHelper>("USUARIOS", "ADMINISTRA", "INTEGER", "4", "", ""));
        Assert.Equal("INTEGER", Tipo<MigracionPGHelper>("USUARIOS", "NUMERO", "INTEGER", "4", "", ""));
    }

    [Fact]
    public void MigracionPGHelper_DECIMAL_lleva_su_precision_salvo_las_columnas_forzadas_a_4_2()
    {
        // Precision and scale come from the arguments (18,4), except for the listed columns, which
        // get 4,2 even when 18,4 is given.
        Assert.Equal("DECIMAL(18,4)", Tipo<MigracionPGHelper>("FACTURAS", "TOTAL", "DECIMAL", "8", "18", "4"));
        Assert.Equal("DECIMAL(4,2)", Tipo<MigracionPGHelper>("CAJAS", "VERSALDOS", "DECIMAL", "8", "18", "4"));
    }

    [Fact]
    public void MigracionPGHelper_BINARY_es_siempre_BINARY_1_y_texto_corto_CHAR()
    {
        // The size 16 is ignored for BINARY. For VARCHAR the cut between CHAR and VARCHAR falls
        // somewhere between lengths 2 and 10.
        Assert.Equal("BINARY(1)", Tipo<MigracionPGHelper>("T", "C", "BINARY", "16", "", ""));
        Assert.Equal("CHAR(2)", Tipo<MigracionPGHelper>("T", "C", "VARCHAR", "2", "", ""));
        Assert.Equal("VARCHAR(10)", Tipo<MigracionPGHelper>("T", "C", "VARCHAR", "10", "", ""));
    }

    /// <summary>El origen de MigrarBase: solo su esquema; las demas lecturas no traen filas.</summary>
    public class Origen : DispatchProxy
    {
        /// <summary>
        /// Migrar fills this with DataTables whose names and columns are the ones MigrarBase reads:
        /// TableNames, Tabledata, columns_pk, Tablefk, columns_fks, Tablekey, pks and TableIDX.
        /// </summary>
        public DataSet Esquema = new();
        /// <summary>
        /// Every other ISQL call returns the default of its value type (0, false) or null, so any
        /// read other than the schema yields nothing.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name == "GetSchemaXML" ? Esquema
            : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }

    /// <summary>
    /// Columns.Add with only a name makes string columns. Each row must list its values in the
    /// order of the comma-separated names.
    /// </summary>
    private static DataTable Tabla(string nombre, string columnas, params string[][] filas)
    {
        var t = new DataTable(nombre);
        foreach (var c in columnas.Split(',')) t.Columns.Add(c);
        foreach (var f in filas) t.Rows.Add(f);
        return t;
    }

    /// <summary>
    /// Migra el esquema dado a una base nueva del servidor Firebird de .ci/run, sin datos, y la revisa abierta;
    /// la base se borra al terminar.
    /// </summary>
    private static void Migrar(string archivo, DataTable[] esquema, Action<FbConnection> revisar)
    {
        string host = Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost";
        string usuario = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA";
        // A missing password or directory throws before any database is created, so nothing is
        // left to clean up.
        string clave = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? throw new InvalidOperationException("Falta ISC_PASSWORD (.ci/run).");
        string ruta = Path.Combine(Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."), archivo);
        string cadena = new FbConnectionStringBuilder { DataSource = host, Database = ruta, UserID = usuario, Password = clave }.ToString();
        // overwrite: true replaces a file of the same name left by a run that never reached the
        // drop.
        FbConnection.CreateDatabase(cadena, overwrite: true);

        // The proxy implements ISQL through Origen. The cast through object reaches its Esquema
        // field.
        var origen = DispatchProxy.Create<ISQL, Origen>();
        ((Origen)(object)origen).Esquema.Tables.AddRange(esquema);
        var enOri = new Entorno { DB = origen };
        // The target is described only by engine, server, base, credentials and port. Its DB
        // connection is opened by MigrarBase itself, which is why the finally block closes
        // enDes.DB.
        var enDes = new Entorno(FuncionesComunes.EMotores.Firebird_3) { EntornoUnico = true };
        enDes.Server = host; enDes.Base = ruta; enDes.User = usuario; enDes.Pass = clave; enDes.Port = 3050;
        try
        {
            // MigrarBase reports its result as text. Any "ERROR" in it fails the test before the
            // schema is inspected. SinDatos limits the run to structure.
            Assert.DoesNotContain("ERROR", new MigracionPGHelper().MigrarBase(enOri, enDes, SinDatos: true));
            using var cn = new FbConnection(cadena);
            cn.Open();
            revisar(cn);
        }
        finally
        {
            // A failure while closing is swallowed so the drop still runs. ClearAllPools releases
            // pooled connections, which would otherwise keep the database attached when
            // DropDatabase runs.
            try { enDes.DB.CerrarConexion(); } catch { }
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(cadena);
        }
    }

    /// <summary>
    /// El destino es el servidor Firebird de .ci/run: CREATE GENERATOR, el primer paso, no corre en PostgreSQL.
    /// </summary>
    [Fact]
    public void MigracionPGHelper_MigrarBase_crea_las_tablas_con_sus_tipos_claves_y_foranea_sin_nombre()
    {
        // The foreign key arrives under a system-style name (INTEG_12) and is expected back as
        // FK_FACTURAS_CLIENTE. The Tablekey/pks pair describes the unique key on CLIENTES.NOMBRE.
        Migrar("sabio_test_migracion_pg.fdb", new[]
        {
            Tabla("TableNames", "name,trigger_name,trigger_source,trigger_sequence,trigger_incremento", ["CLIENTES", "", "", "", ""], ["FACTURAS", "", "", "", ""]),
            Tabla("Tabledata", "TABLE_NAME,column_name,column_type,default_val,NUMER_PREC,NUMER_SCALE,IS_NULLED,NUM_COLUMN",
                ["CLIENTES", "NUMERO", "INTEGER", "", "", "", "NO", "1"], ["CLIENTES", "NOMBRE", "VARCHAR", "", "40", "", "YES", "2"],
                ["FACTURAS", "NUMERO", "INTEGER", "", "", "", "NO", "1"], ["FACTURAS", "CLIENTE", "INTEGER", "", "", "", "NO", "2"],
                ["FACTURAS", "TOTAL", "DECIMAL", "0", "18", "4", "YES", "3"]),
            Tabla("columns_pk", "stable,pkname,sName,icol", ["CLIENTES", "PK_CLIENTES", "NUMERO", "1"], ["FACTURAS", "PK_FACTURAS", "NUMERO", "1"]),
            // Una foranea con el nombre que Firebird da a la que se declara sin nombre.
            Tabla("Tablefk", "table_name_fk,key_name,colum_from,pktable_name,pkcolumn_name,deleterule,updaterule", ["FACTURAS", "INTEG_12", "CLIENTE", "CLIENTES", "NUMERO", "NO_ACTION", "NO_ACTION"]),
            Tabla("columns_fks", "stable,fkname,icol,sName,rName,rrName", ["FACTURAS", "INTEG_12", "1", "CLIENTE", "CLIENTES", "NUMERO"]),
            Tabla("Tablekey", "key_name,TABLE_NAME", ["UK_CLIENTES_NOMBRE", "CLIENTES"]),
            Tabla("pks", "stable,pkname,sName,icol", ["CLIENTES", "UK_CLIENTES_NOMBRE", "NOMBRE", "1"]),
            Tabla("TableIDX", "index_name,table_name"),
        }, cn =>
        {
            var columnas = new Dictionary<string, string>();
            // Joins each user column to its domain. It keys "TABLE.COLUMN" to "type/char
            // length/precision/scale", where null parts print as empty.
            using (var rd = new FbCommand("SELECT TRIM(RF.RDB$RELATION_NAME) || '.' || TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE, F.RDB$CHARACTER_LENGTH, F.RDB$FIELD_PRECISION, F.RDB$FIELD_SCALE "
                + "FROM RDB$RELATION_FIELDS RF JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE WHERE RF.RDB$SYSTEM_FLAG = 0", cn).ExecuteReader())
                while (rd.Read()) columnas[rd.GetString(0)] = $"{rd[1]}/{rd[2]}/{rd[3]}/{rd[4]}";
            // Firebird stores an exact numeric with a negative scale, so FACTURAS.TOTAL reading 16
            // with -4 means scale 4 on a 64-bit integer.
            Assert.Equal("8//0/0", columnas["CLIENTES.NUMERO"]);       // INTEGER
            Assert.Equal("37/40//0", columnas["CLIENTES.NOMBRE"]);    // VARCHAR(40)
            Assert.Equal("16//18/-4", columnas["FACTURAS.TOTAL"]);    // DECIMAL(18,4)
            var claves = new List<string>();
            // NOT NULL rows are excluded because Firebird records each one as a constraint. ORDER
            // BY 1 sorts the type-plus-name strings alphabetically, matching the expected list.
            using (var rd = new FbCommand("SELECT TRIM(RDB$CONSTRAINT_TYPE) || ' ' || TRIM(RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME IN ('CLIENTES', 'FACTURAS') AND RDB$CONSTRAINT_TYPE <> 'NOT NULL' ORDER BY 1", cn).ExecuteReader())
                while (rd.Read()) claves.Add(rd.GetString(0));
            Assert.Equal(["FOREIGN KEY FK_FACTURAS_CLIENTE", "PRIMARY KEY PK_CLIENTES", "PRIMARY KEY PK_FACTURAS", "UNIQUE UK_CLIENTES_NOMBRE"], claves);
        });
    }

    /// <summary>USUARIOSLOG va en la primera pasada y no en la segunda; ASIENTOS, que la segunda deja afuera, en la primera.</summary>
    [Fact]
    public void MigracionPGHelper_MigrarBase_crea_USUARIOSLOG_una_vez_y_tambien_ASIENTOS()
    {
        // Every key and index table is present but empty, so those steps have nothing to create
        // and only the two tables are in play.
        Migrar("sabio_test_migracion_pg_pasadas.fdb", new[]
        {
            Tabla("TableNames", "name,trigger_name,trigger_source,trigger_sequence,trigger_incremento", ["ASIENTOS", "", "", "", ""], ["USUARIOSLOG", "", "", "", ""]),
            Tabla("Tabledata", "TABLE_NAME,column_name,column_type,default_val,NUMER_PREC,NUMER_SCALE,IS_NULLED,NUM_COLUMN",
                ["ASIENTOS", "NUMERO", "INTEGER", "", "", "", "NO", "1"], ["USUARIOSLOG", "NUMERO", "INTEGER", "", "", "", "NO", "1"]),
            Tabla("columns_pk", "stable,pkname,sName,icol"),
            Tabla("Tablefk", "table_name_fk,key_name,colum_from,pktable_name,pkcolumn_name,deleterule,updaterule"),
            Tabla("columns_fks", "stable,fkname,icol,sName,rName,rrName"),
            Tabla("Tablekey", "key_name,TABLE_NAME"),
            Tabla("pks", "stable,pkname,sName,icol"),
            Tabla("TableIDX", "index_name,table_name"),
        }, cn =>
        {
            // A count of 2 shows that both tables exist in the target.
            Assert.Equal(2, Convert.ToInt32(new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME IN ('ASIENTOS', 'USUARIOSLOG')", cn).ExecuteScalar()));
        });
    }
}
