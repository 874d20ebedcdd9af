/*
 * Builds small DataSets shaped like exported schema collections and checks how
 * ComparacionEsquemas.Comparar matches rows by their name column. Source text that changes only in
 * whitespace or letter case counts as format rather than content. Some collections, volatile
 * columns and system objects are skipped, and column positions are judged within their table. The
 * last two tests cover TraductorFirebird; the second runs the translated procedure on a live
 * PostgreSQL server inside a transaction that is never committed.
 */
using System.Data;
using SabioAPI.Services.Esquema;

namespace Sabio.Tests.SabioAPI;

public class ComparacionEsquemasTests
{
    // Un esquema exportado: una colección con sus columnas y filas.
    private static DataSet Esquema(string coleccion, string[] columnas, params object[][] filas)
    {
        var ds = new DataSet();
        var t = ds.Tables.Add(coleccion);
        // Columns are added without a type, so every value is held as a string, and each row's
        // values must follow the order of columnas.
        foreach (string c in columnas) t.Columns.Add(c);
        foreach (object[] f in filas) t.Rows.Add(f);
        return ds;
    }

    [Fact]
    public void Por_clave_informa_lo_que_falta_y_lo_que_sobra()
    {
        string[] cols = { "TABLE_NAME", "TABLE_TYPE" };
        var a = Esquema("Tables", cols, new object[] { "CUENTAS", "TABLE" }, new object[] { "VIEJA", "TABLE" });
        var b = Esquema("Tables", cols, new object[] { "CUENTAS", "TABLE" }, new object[] { "NUEVA", "TABLE" });

        // CUENTAS is in both sets and gives no entry. VIEJA, present only in a, is reported as
        // falta, and NUEVA, present only in b, as sobra, each with its count in parentheses.
        var difs = ComparacionEsquemas.Comparar(a, b);

        Assert.Equal(2, difs.Count);
        Assert.Contains(difs, d => d.Objeto == "NUEVA" && d.Detalle == "sobra (1)" && !d.SoloFormato);
        Assert.Contains(difs, d => d.Objeto == "VIEJA" && d.Detalle == "falta (1)" && !d.SoloFormato);
        Assert.Empty(ComparacionEsquemas.Comparar(a, a));
    }

    [Fact]
    public void En_el_texto_fuente_los_espacios_son_de_formato_y_lo_demas_de_contenido()
    {
        string[] cols = { "TRIGGER_NAME", "SOURCE" };
        var a = Esquema("Triggers", cols, new object[] { "TR_A", "begin\n  new.x = 1;\nend" }, new object[] { "TR_B", "begin end" });
        var b = Esquema("Triggers", cols, new object[] { "TR_A", "BEGIN new.x = 1; END" }, new object[] { "TR_B", "begin new.x = 2; end" });

        var difs = ComparacionEsquemas.Comparar(a, b);

        // TR_A differs only by line breaks, indentation and BEGIN/END case, so it counts as
        // format.
        Assert.True(difs.Single(d => d.Objeto == "TR_A").SoloFormato);
        // TR_B gains a statement in b, so it counts as content.
        Assert.False(difs.Single(d => d.Objeto == "TR_B").SoloFormato);
        // Informe totals one content difference from TR_B and one format difference from TR_A.
        Assert.Contains("Diferencias de contenido: 1. Sólo de formato (espacios o saltos de línea): 1.",
            ComparacionEsquemas.Informe(difs, "prueba"));
    }

    [Fact]
    public void No_cuentan_las_colecciones_ignoradas_las_columnas_volatiles_ni_los_objetos_del_sistema()
    {
        // GEN_CUENTAS differs only in GENERATOR_ID, RDB$GEN_1 carries the system prefix, and
        // GEN_TAL_X is absent from b; none of these may be reported.
        var a = Esquema("Generators", new[] { "GENERATOR_NAME", "GENERATOR_ID" },
            new object[] { "GEN_CUENTAS", "7" }, new object[] { "RDB$GEN_1", "1" }, new object[] { "GEN_TAL_X", "2" });
        var b = Esquema("Generators", new[] { "GENERATOR_NAME", "GENERATOR_ID" },
            new object[] { "GEN_CUENTAS", "12" });
        // A DataTypes collection that exists only in a must not produce a difference either.
        a.Tables.Add("DataTypes").Columns.Add("TypeName");
        a.Tables["DataTypes"].Rows.Add("BLOB");

        Assert.Empty(ComparacionEsquemas.Comparar(a, b));
    }

    [Fact]
    public void Las_posiciones_de_columna_se_comparan_relativas_a_su_tabla()
    {
        string[] cols = { "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION" };
        var a = Esquema("Columns", cols, new object[] { "T", "A", "1" }, new object[] { "T", "B", "5" });
        var b = Esquema("Columns", cols, new object[] { "T", "A", "0" }, new object[] { "T", "B", "1" });
        var c = Esquema("Columns", cols, new object[] { "T", "A", "2" }, new object[] { "T", "B", "1" });

        // A, B at 1, 5 against 0, 1 keeps A before B in both, so nothing differs. In c the order
        // flips to B before A, and both columns are reported.
        Assert.Empty(ComparacionEsquemas.Comparar(a, b));
        Assert.Equal(2, ComparacionEsquemas.Comparar(a, c).Count);
    }

    // Traducción de Firebird a Postgres (--esquema traducir).
    [Fact]
    public void Traductor_Sql_y_objeto_que_no_se_puede_traducir()
    {
        // SALDOS listed in Seleccionables is called with parentheses in the FROM clause, and
        // Excepciones supplies the message text that a Firebird EXCEPTION statement raises.
        var c = new TraductorFirebird.Contexto();
        c.Seleccionables.Add("SALDOS");
        c.Excepciones["E_SIN_SALDO"] = "No hay saldo";

        // FIRST and SKIP leave the select list and come back at the end as LIMIT and OFFSET.
        Assert.Equal("SELECT * FROM SALDOS () WHERE X = 1 LIMIT 5 OFFSET 2", TraductorFirebird.Sql("SELECT FIRST 5 SKIP 2 * FROM SALDOS WHERE X = 1", c));
        Assert.Contains("RAISE EXCEPTION '%', 'No hay saldo';",
            TraductorFirebird.Traducir("CREATE PROCEDURE P AS BEGIN EXCEPTION E_SIN_SALDO; END", c).Sql);
        // A FOR EXECUTE STATEMENT loop cannot be translated: Clase and Nombre are still filled,
        // Sql is empty and Avisos explains why.
        var o = TraductorFirebird.Traducir("CREATE PROCEDURE P AS DECLARE S VARCHAR(10); BEGIN FOR EXECUTE STATEMENT 'x' INTO :S DO EXIT; END", c);
        Assert.Equal(("PROCEDURE", "P", ""), (o.Clase, o.Nombre, o.Sql));
        Assert.NotEmpty(o.Avisos);
    }

    [Fact]
    public void Traductor_procedimiento_con_SUSPEND_da_filas_en_Postgres()
    {
        // The SET TERM lines and the ^ terminator are part of the input. Each SUSPEND inside the
        // loop must become one returned row.
        const string fuente = """
            SET TERM ^ ;
            CREATE OR ALTER PROCEDURE SALDOS (CUENTA INTEGER) RETURNS (ASIENT INTEGER, SALDO NUMERIC(15,2))
            AS
            DECLARE VARIABLE ACUM NUMERIC(15,2) = 0;
            BEGIN
              FOR SELECT ASIENT, TOTAL FROM MOVS WHERE CUENTA = :CUENTA ORDER BY ASIENT INTO :ASIENT, :SALDO DO
              BEGIN
                ACUM = ACUM + SALDO;
                SALDO = ACUM;
                SUSPEND;
              END
            END^
            SET TERM ; ^
            """;
        var o = TraductorFirebird.Traducir(fuente, new TraductorFirebird.Contexto());

        using var cn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres");
        cn.Open();
        using var tx = cn.BeginTransaction();
        new Npgsql.NpgsqlCommand("CREATE TEMP TABLE movs (asient int, cuenta int, total numeric(15,2)); INSERT INTO movs VALUES (1, 1, 5), (2, 2, 100), (3, 1, 7);", cn, tx).ExecuteNonQuery();
        // Renaming the function into pg_temp keeps it to this session; the replace only works if
        // the translation emits the lower-case text FUNCTION saldos.
        new Npgsql.NpgsqlCommand(o.Sql.Replace("FUNCTION saldos", "FUNCTION pg_temp.saldos"), cn, tx).ExecuteNonQuery();
        var filas = new List<(int, decimal)>();
        using (var r = new Npgsql.NpgsqlCommand("SELECT * FROM pg_temp.saldos(1)", cn, tx).ExecuteReader())
            while (r.Read()) filas.Add((r.GetInt32(0), r.GetDecimal(1)));

        // Cuenta 1 has totals 5 and 7 at asientos 1 and 3, so the running sums are 5 and 12; the
        // row for cuenta 2 is left out.
        Assert.Equal([(1, 5m), (3, 12m)], filas);
    }
}
