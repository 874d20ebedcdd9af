/*
 * Tests how PresentacionLineaCalculo chooses the presentation column from the document
 * configuration. It also checks how a line's package count (Presen) is derived from the article, a
 * scale reading or a rule, and how the footer totals are built.
 */
using QuataTia.Calculators;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

namespace Sabio.Tests.QuataTia;

public class PresentacionLineaCalculoTests
{
    /// <summary>
    /// Builds a line whose article has a unit and a number of units per package.
    /// </summary>
    private static LineaCarritoConArticuloDTO L(string cod, short unidad, decimal uniPre, decimal cant) =>
        new() { Articulo = new() { CodigoArticulo = cod, Unidad = unidad, UnidadesPresentacion = uniPre }, Cantidad = cant };

    [Fact]
    public void Modo_prefiere_la_columna_en_unidad_con_nombre()
    {
        // No configuration means no column. A named column unit beats package entry, an unnamed
        // one falls back to packages, and price per package selects its own mode.
        Assert.Equal(ModoPresentacion.Ninguna, PresentacionLineaCalculo.Modo(null));
        Assert.Equal(ModoPresentacion.Unidad, PresentacionLineaCalculo.Modo(new() { MuestraColumnaEnUnidad = 2, MuestraColumnaEnUnidad_Nombre = "Kilos", AceptaCantidadDePresentacion = true }));
        Assert.Equal(ModoPresentacion.Bultos, PresentacionLineaCalculo.Modo(new() { MuestraColumnaEnUnidad = 2, AceptaCantidadDePresentacion = true }));
        Assert.Equal(ModoPresentacion.BultosConPrecio, PresentacionLineaCalculo.Modo(new() { AceptaCantidadDePresentacion = true, CargaPrecioXBulto = true }));
    }

    [Fact]
    public void Presen_cuenta_unidades_fuera_de_la_unidad_de_la_columna()
    {
        var config = new ComprobanteConfigDTO { MuestraColumnaEnUnidad = 2, MuestraColumnaEnUnidad_Nombre = "Kilos" };
        var cajas = L("A", 1, 12m, 3m);
        // Article unit 1 differs from the column's unit 2, so Presen counts units: 12 per box × 3
        // = 36.
        PresentacionLineaCalculo.AlCargarArticulo(cajas, config, false);
        Assert.Equal(36m, cajas.Presen);
        var balanza = L("B", 2, 0m, 7.5m);
        // A scale reading in the column's unit counts as one package.
        PresentacionLineaCalculo.AlCargarArticulo(balanza, config, false, desdeBalanza: true);
        Assert.Equal(1m, balanza.Presen);

        var regla = L("C", 0, 0m, 4m);
        // From a rule the same product applies: 6 × 4 = 24. In the column's unit the rule's own
        // Presen is used, and an empty rule gives 1.
        PresentacionLineaCalculo.DesdeRegla(regla, new ReglaLineaDTO { Unipre = 6m, Unidad = 1 }, 2);
        Assert.Equal(24m, regla.Presen);
        PresentacionLineaCalculo.DesdeRegla(regla, new ReglaLineaDTO { Unidad = 2, Presen = 3.5m }, 2);
        Assert.Equal(3.5m, regla.Presen);
        PresentacionLineaCalculo.DesdeRegla(regla, new ReglaLineaDTO(), 0);
        Assert.Equal(1m, regla.Presen);

        // Units per package divides by the package count, and returns the units unchanged when the
        // count is 0.
        Assert.Equal(6m, PresentacionLineaCalculo.UnidadesPorBultoGrabado(24m, 4m));
        Assert.Equal(24m, PresentacionLineaCalculo.UnidadesPorBultoGrabado(24m, 0m));
    }

    [Fact]
    public void Pie_suma_bultos_productos_y_peso_en_formato_argentino()
    {
        var a = L("A", 0, 0m, 2m); a.Presen = 1m; a.Articulo.Peso = 1.5m;
        var b = L("B", 0, 0m, 1232.5m); b.Presen = 3m;
        var vacia = L("", 0, 0m, 5m);
        var config = new ComprobanteConfigDTO { AceptaCantidadDePresentacion = true, MuestraPeso = true };
        // Lines with an empty code are skipped. Packages are 1 + 3 = 4 and products are 2 +
        // 1232.5, shown with dot thousands and a comma decimal. Weight is 1.5 × 2, from the only
        // article with a weight.
        Assert.Equal("Total de líneas: 2 · Cajas/Bultos: 4 · Total de productos: 1.234,5 · Peso Total: 3",
            PresentacionLineaCalculo.Pie(new[] { a, b, vacia }, config, false));
    }
}
