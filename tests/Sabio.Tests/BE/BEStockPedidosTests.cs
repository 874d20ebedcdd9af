/*
 * Checks BEStock's order-line methods against real databases. Each test instance creates its own
 * PostgreSQL database with a random name, seeds one DETMOVNOCONART line and connects an Entorno to
 * it. Dispose drops that database at the end. The tests call BEStock through that Entorno, then
 * read the row back over a separate Npgsql connection to see what was written. The
 * additional-value tests also install a fixed-answer VAL_ADIC function and pass in a DataRow built
 * in memory, while the order-list test builds and drops its own Firebird file.
 */
using System.Data;
using BE_Stock;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using SylaVel;

namespace Sabio.Tests.BE;

/// <summary>
/// Los metodos de pedidos de BEStock que llama PedidosService, por Entorno sobre el PostgreSQL que
/// .ci/run arranca (SABIO_PG_HOST, usuario y clave postgres). Cada clase de pruebas arma su base.
/// </summary>
// These clear Npgsql's pools when they end: not run beside one another.
[Collection("Pools de Npgsql")]
public class BEStockPedidosTests : IDisposable
{
    private static readonly string Host = Environment.GetEnvironmentVariable("SABIO_PG_HOST") ?? "127.0.0.1";
    /// <summary>
    /// The random 8-character hex suffix gives each test instance its own database, so tests never
    /// see each other's writes. The name goes unquoted into SQL and stays lowercase letters, digits
    /// and underscores.
    /// </summary>
    private readonly string Base = "sabio_be_" + Guid.NewGuid().ToString("N")[..8];
    private readonly Entorno EN;

    public BEStockPedidosTests()
    {
        // The new database doesn't exist yet, so it is created over a connection to the postgres
        // database.
        Ejecutar("postgres", $"CREATE DATABASE {Base}");
        // The seeded line starts with NUMINT_ 1, CANTID_ 5, PREPAR_ 3, ESTADO_ 1 and USUARI_ 0,
        // and the assertions below are measured against these values; MOVSERIALESNOCON is created
        // empty.
        Ejecutar(Base, """
            CREATE TABLE DETMOVNOCONART (NUMINT_ integer PRIMARY KEY, NUMERO_ integer, ORDEN_ smallint, CANTID_ numeric(18,4), CODART_ varchar(250),
              DESCRI_ varchar(250), PREUNI_ numeric(18,4), FECENT_ timestamp, CTRCOM_ integer, CENCOS_ smallint, IVA_ numeric(18,4), DESCUE_ numeric(18,4),
              TARA_ numeric(18,4), STRDES_ varchar(250), ESHIJO_ boolean, GTACOM_ smallint, GTAVTA_ smallint, NRODES_ varchar(250), COSREP_ numeric(18,4),
              PRESEN_ numeric(18,4), IMPINT_ numeric(18,4), TRANID_ integer, COMISI_ numeric(18,4), PREPAR_ numeric(18,4), PRIORI_ smallint, LISPRE_ smallint,
              AJUSTE_ numeric(18,4), VALADI_ numeric(18,4), NOIMPR_ smallint, NUMPAD_ integer, PESO_ numeric(18,4), UBICAR_ integer, ESTADO_ smallint,
              USUARI_ smallint, AFESTK_ smallint, DEPOSI_ smallint, FECSTK_ timestamp, CPRSTK_ smallint, DESCPR_ smallint, CANHIS_ numeric(18,4));
            CREATE TABLE MOVSERIALESNOCON (NOCONT_ integer, NROSER_ integer, CANTID_ numeric(18,4));
            INSERT INTO DETMOVNOCONART (NUMINT_, NUMERO_, CANTID_, CODART_, PREPAR_, ESTADO_, USUARI_) VALUES (1, 10, 5, 'A1', 3, 1, 0);
            """);
        EN = new Entorno(FuncionesComunes.EMotores.PostgreSQL_16) { Server = Host, Base = Base, User = "postgres", Pass = "postgres", Port = 5432 };
        // Connects only after the tables exist, so the Entorno opens on a database that is already
        // complete.
        EN.Conectar();
    }

    public void Dispose()
    {
        // A failing close is swallowed so that the pool clearing and the drop still run.
        try { EN.DB.CerrarConexion(); } catch { }
        // The FORCE drop below ends every session on this database; clearing the pools first keeps
        // idle pooled connections to it from being handed out later, already cut.
        NpgsqlConnection.ClearAllPools();
        Ejecutar("postgres", $"DROP DATABASE IF EXISTS {Base} WITH (FORCE)");
    }

    private static void Ejecutar(string baseDatos, string sql)
    {
        using var cn = new NpgsqlConnection($"Host={Host};Username=postgres;Password=postgres;Database={baseDatos}");
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.ExecuteNonQuery();
    }

    private DataRow Linea(int numint)
    {
        var dt = new DataTable();
        using var cn = new NpgsqlConnection($"Host={Host};Username=postgres;Password=postgres;Database={Base}");
        cn.Open();
        // Reads over its own connection rather than through EN, so it shows what BEStock left in
        // the table. PostgreSQL folds unquoted column names to lower case, hence keys such as
        // "estado_".
        new NpgsqlDataAdapter($"SELECT * FROM DETMOVNOCONART WHERE NUMINT_ = {numint}", cn).Fill(dt);
        // A missing line throws here instead of returning null.
        return dt.Rows[0];
    }

    [Fact]
    public void CambiarEstadoLineasTomadas_graba_estado_y_usuario_y_solo_toca_lo_preparado_si_se_cierra_o_se_informa()
    {
        var be = new BEStock(EN);

        // State 2 with no prepared quantity changes estado from 1 to 2 and usuari from 0 to 7,
        // while prepar keeps its seeded 3.
        Assert.True(be.CambiarEstadoLineasTomadas(1, 2, 7));
        DataRow r = Linea(1);
        Assert.Equal(2, Convert.ToInt32(r["estado_"]));
        Assert.Equal(7, Convert.ToInt32(r["usuari_"]));
        Assert.Equal(3m, Convert.ToDecimal(r["prepar_"]));

        // Passing quantity 4 with state 3 overwrites prepar from 3 to 4.
        Assert.True(be.CambiarEstadoLineasTomadas(1, 3, 7, 4));
        Assert.Equal(4m, Convert.ToDecimal(Linea(1)["prepar_"]));

        // Estado 4 (cerrado) deja lo preparado en la cantidad informada, aunque sea cero.
        Assert.True(be.CambiarEstadoLineasTomadas(1, 4, 7));
        // State 4 with no quantity passed takes prepar from 4 to 0.
        Assert.Equal(0m, Convert.ToDecimal(Linea(1)["prepar_"]));
    }

    [Fact]
    public void CambiarEstadoLineasTomadas_falla_sin_la_linea_y_no_la_toca()
    {
        var be = new BEStock(EN);

        Assert.False(be.CambiarEstadoLineasTomadas(99, 2, 7));
        Assert.Equal(1, Convert.ToInt32(Linea(1)["estado_"]));
        // Los seriales (MOVSERIALESNOCON) no se prueban: la tabla nombra sus columnas con textos
        // ocultos (SylaVel.Enumeracion), que no tienen valor aqui.
    }

    // VAL_ADIC answers only the commission flag (FLGPRO_ 1): no percentage, no amount.
    private DataRow LineaConValorAdicional(decimal cantid)
    {
        // The function is created only in this test's own database. It returns one row whose only
        // nonzero number is FLGPRO_ 1, with STRBON_ 'Flete'.
        Ejecutar(Base, """
            CREATE OR REPLACE FUNCTION VAL_ADIC(smallint, integer, text, smallint, smallint, integer, smallint, smallint, smallint)
              RETURNS TABLE (BONVEN_ numeric, STRBON_ varchar, FLGPRO_ numeric, POSPOR_ numeric, PRECIO_ numeric)
              AS $$ SELECT 0::numeric, 'Flete'::varchar, 1::numeric, 0::numeric, 0::numeric $$ LANGUAGE sql;
            """);
        var dt = new DataTable();
        // Every column is decimal except STRBON_; the names, CANTID included, are kept exactly as
        // the method looks them up.
        foreach (string c in new[] { "STRBON_", "POSPOR_", "BONVEN_", "PRECIO_", "FLGPRO_", "PESOS_", "BONIFI_", "CANTID" })
            dt.Columns.Add(c, c == "STRBON_" ? typeof(string) : typeof(decimal));
        // The row stays detached from dt; only its columns and the values set here matter.
        DataRow row = dt.NewRow();
        row["BONIFI_"] = 30m;
        row["CANTID"] = cantid;
        return row;
    }

    [Fact]
    public void AgregarValoresAdicionales_con_solo_la_marca_suma_la_bonificacion_repartida_en_la_cantidad()
    {
        var be = new BEStock(EN);
        DataRow row = LineaConValorAdicional(3);
        decimal precio = 100;

        be.AgregarValoresAdicionales(row, ref precio, 1, 1, "A1");

        // A bonus of 30 spread over 3 units gives PESOS_ 10, and that 10 raises the price from 100
        // to 110.
        Assert.Equal(10m, Convert.ToDecimal(row["PESOS_"]));
        Assert.Equal(110m, precio);
    }

    [Fact]
    public void AgregarValoresAdicionales_con_la_marca_y_linea_sin_cantidad_no_suma_nada()
    {
        var be = new BEStock(EN);
        DataRow row = LineaConValorAdicional(0);
        decimal precio = 100;

        be.AgregarValoresAdicionales(row, ref precio, 1, 1, "A1");

        // With a quantity of 0 nothing is spread: PESOS_ stays 0 and the price stays 100.
        Assert.Equal(0m, Convert.ToDecimal(row["PESOS_"]));
        Assert.Equal(100m, precio);
    }

    // The order list runs on the Firebird engine (FirebirdCompiler); its address and hours columns are
    // built with Firebird's || and SUBSTRING ... FROM, not another engine's + and LEN.
    [Fact]
    public void ConsultarPedidos_en_Firebird_arma_el_domicilio_y_el_horario_del_pedido()
    {
        // Each run gets a fresh file name, and the test fails at once if SABIO_FB_DIR is not set.
        string ruta = Path.Combine(Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."),
            "be-pedidos-" + Guid.NewGuid().ToString("N")[..8] + ".fdb");
        var fb = new Entorno(FuncionesComunes.EMotores.Firebird_3) { Server = Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost", Base = ruta,
            User = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Pass = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "", Port = 3050 };
        // One builder-made string is used to create, open and drop the same file.
        string cadena = new FbConnectionStringBuilder { DataSource = fb.Server, Database = ruta, UserID = fb.User, Password = fb.Pass }.ToString();
        FbConnection.CreateDatabase(cadena, overwrite: true);
        // The setup connection closes at the end of this block, before fb.Conectar.
        using (var cn = new FbConnection(cadena))
        {
            cn.Open();
            // TRANSPORTE_EMPRESA and PAGOS are created but left empty, and the test still expects
            // exactly one order row back.
            foreach (string sql in new[] {
                "CREATE TABLE MOVNOCONCAB (CODCLI integer, COMENTARIO varchar(60), RAZON varchar(60), ENTREGA date, IMPORTE numeric(18,2), NROPED integer, OBSOLMEDORNPICKING varchar(60), ALMACE integer, ALMADY integer, ALMDDY integer, NPENDIENTES integer, ESTADO_ integer, VENDEDOR integer, PROVIN integer, COD_ZONA integer, LOCALI varchar(60), DOMENT varchar(60), PISO integer, PUERTA varchar(10), NUMEROPUERTA integer, CALLES varchar(60), HORAS varchar(10), HORASH varchar(10), TIPO_COMP varchar(3), LETRA char(1), NUMERO integer, COD_TRANSPORTE integer, KOD integer, SUCURSAL integer, TRAN_EMPRESA integer, FORMA_PAGO integer)",
                "CREATE TABLE CLIENTES (CODIGO integer)", "CREATE TABLE MOVNOCONESTADOS (ID integer, CODIGO integer, DESCRI varchar(40))", "CREATE TABLE TRANSP (CODIGO integer)",
                "CREATE TABLE VENDEDORES (CODIGO integer, DESCRI varchar(40))", "CREATE TABLE PROVINCIAS (CODIGO integer, DESCRI varchar(40))", "CREATE TABLE ZONAS (CODIGO integer, DESCRI varchar(40))",
                "CREATE TABLE MOVNOCONTIPOS (KOD integer, DESCRI varchar(40))", "CREATE TABLE SUCURSALES (CODIGO integer)", "CREATE TABLE TRANSPORTE_EMPRESA (ID integer)", "CREATE TABLE PAGOS (COD_VTA integer)" })
                new FbCommand(sql, cn).ExecuteNonQuery();
            // The remaining lookup rows all carry code 1, matching the codes stored on the single
            // MOVNOCONCAB row.
            foreach (string sql in new[] {
                "INSERT INTO MOVNOCONCAB (CODCLI, NROPED, ESTADO_, VENDEDOR, PROVIN, COD_ZONA, LOCALI, DOMENT, PISO, PUERTA, NUMEROPUERTA, CALLES, HORAS, HORASH, COD_TRANSPORTE, KOD, SUCURSAL) VALUES (1, 7, 1, 1, 1, 1, 'Centro', 'San Martin', 2, 'B', 100, 'Mitre y Belgrano', '09:00 am', '12:30 pm', 1, 1, 1)",
                "INSERT INTO CLIENTES VALUES (1)", "INSERT INTO MOVNOCONESTADOS VALUES (1, 1, 'Pendiente')", "INSERT INTO TRANSP VALUES (1)", "INSERT INTO VENDEDORES VALUES (1, 'Ana')",
                "INSERT INTO PROVINCIAS VALUES (1, 'Cordoba')", "INSERT INTO ZONAS VALUES (1, 'Norte')", "INSERT INTO MOVNOCONTIPOS VALUES (1, 'Pedido')", "INSERT INTO SUCURSALES VALUES (1)" })
                new FbCommand(sql, cn).ExecuteNonQuery();
        }
        fb.Conectar();
        try
        {
            // The result may be null, hence the nullable type and the NotNull check.
            DataTable? dt = new BEStock(fb).ConsultarPedidos(null, false, "", null, 0, 0);

            Assert.NotNull(dt);
            DataRow r = Assert.Single(dt!.Rows.Cast<DataRow>());
            // Built from the seeded DOMENT 'San Martin', PISO 2, PUERTA 'B', NUMEROPUERTA 100 and
            // CALLES 'Mitre y Belgrano'.
            Assert.Equal("San Martin Piso:2 Dpto:B Nro:100 (Ent: Mitre y Belgrano)", r["FOOTER"]);
            // HORAS '09:00 am' and HORASH '12:30 pm' each keep their first five characters, joined
            // by a dash.
            Assert.Equal("09:00-12:30", r["COMPDT"]);
        }
        finally
        {
            // The file can't be dropped while connections to it are open, so the Entorno's
            // connection is closed and the Firebird pools cleared first.
            fb.DB.CerrarConexion();
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(cadena);
        }
    }
}
