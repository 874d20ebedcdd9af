/*
 * Tests folding a document's lines into one destination line.
 */
using QuataTia.Calculators;
using static Sabio.Tests.QuataTia.NoConCalculoMotorTests;

namespace Sabio.Tests.QuataTia;

public class ResumirLineasCalculoTests
{
    [Fact]
    public void Resumir_carga_en_el_destino_la_suma_de_subtotales_y_la_reposicion()
    {
        var destino = Linea("D", 0m, 0m, 5m);
        var a = Linea("A", 50m, 0m, 3m); a.Subtotal = 150m; a.Articulo.CostoReposicion = 10m;
        var sf = Linea("SF", 50m, 0m, 1m); sf.Subtotal = 50m; sf.Articulo.CostoReposicion = 40m;
        var opciones = new NoConCalculoOptions { CodArtSobreFac = "sf" };

        // The destination gets quantity 1 and the sum of subtotals, 150 + 50. Its replacement cost
        // is 10 × 3 from the ordinary line. The line whose code matches CodArtSobreFac, ignoring
        // case, keeps its own cost and is hidden from printing. The ordinary line is zeroed but
        // still prints.
        Assert.True(ResumirLineasCalculo.Resumir(new[] { destino, a, sf }, destino, opciones, esVenCom: true));
        Assert.Equal(1m, destino.Cantidad);
        Assert.Equal(200m, destino.Subtotal);
        Assert.Equal(30m, destino.Articulo.CostoReposicion);
        Assert.Equal(0m, a.Subtotal);
        Assert.Equal(0m, a.Articulo.CostoReposicion);
        Assert.False(a.NoImprime);
        Assert.True(sf.NoImprime);
        Assert.Equal(40m, sf.Articulo.CostoReposicion);

        // With no other line there is nothing to fold, so false is returned.
        Assert.False(ResumirLineasCalculo.Resumir(new[] { destino }, destino, opciones, true));
    }
}
