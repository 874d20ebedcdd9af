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

        Assert.True(difs.Single(d => d.Objeto == "TR_A").SoloFormato);
        Assert.False(difs.Single(d => d.Objeto == "TR_B").SoloFormato);
        Assert.Contains("Diferencias de contenido: 1. Sólo de formato (espacios o saltos de línea): 1.",
            ComparacionEsquemas.Informe(difs, "prueba"));
    }

    [Fact]
    public void No_cuentan_las_colecciones_ignoradas_las_columnas_volatiles_ni_los_objetos_del_sistema()
    {
        var a = Esquema("Generators", new[] { "GENERATOR_NAME", "GENERATOR_ID" },
            new object[] { "GEN_CUENTAS", "7" }, new object[] { "RDB$GEN_1", "1" }, new object[] { "GEN_TAL_X", "2" });
        var b = Esquema("Generators", new[] { "GENERATOR_NAME", "GENERATOR_ID" },
            new object[] { "GEN_CUENTAS", "12" });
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

        Assert.Empty(ComparacionEsquemas.Comparar(a, b));
        Assert.Equal(2, ComparacionEsquemas.Comparar(a, c).Count);
    }
}
