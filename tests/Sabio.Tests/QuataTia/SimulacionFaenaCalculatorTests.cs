/*
 * Tests the slaughter simulation, which chains shrinks from live weight to noble kg and costs each
 * stage.
 */
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Costeo;

namespace Sabio.Tests.QuataTia;

public class SimulacionFaenaCalculatorTests
{
    /// <summary>
    /// Cuarteo is charged per media, and production per noble kg through the Anatomico rate.
    /// </summary>
    private static readonly FaenaParametrosCosteoDTO Parametros = new()
    {
        FleteBase = 100_000m, BaseCuarteo = "M", TarifaCuarteo = 1000m,
        ManoObra = new() { Anatomico = 100m },
        CompraPie = new() { PrecioKgVivo = 1000m, DesbastePorcentaje = 3m, ComisionPorcentaje = 5m },
    };

    private static SimulacionParametrosDTO Entrada(string modo) => new()
    {
        Cabezas = 10, PesoPromedio = 400m, MermaFaena = 40m, MermaCuarteo = 5m, MermaProduccion = 30m,
        ModoCompra = modo, PrecioKgCanal = 3000m,
    };

    [Fact]
    public void Calcular_encadena_las_mermas_y_costea_a_la_balanza_del_canal()
    {
        var r = SimulacionFaenaCalculator.Calcular(Parametros, Entrada("C"));
        // 4000 live kg lose 40% to give 2400 canal kg, then 5% to give 2280, then 30% to give
        // 1596. Ten head give 20 medias.
        Assert.Equal((4000m, 2400m, 2280m, 1596m, 20m), (r.KgPie, r.KgCanal, r.KgCuarteado, r.KgNoble, r.Medias));
        Assert.Equal(7_200_000m, r.ImporteHacienda);
        Assert.Equal(100_000m, r.ImporteFletePrimario);
        // Cuarteo is 1000 × 20 medias; production is 100 × 1596.
        Assert.Equal(20_000m, r.ImporteCuarteo);
        Assert.Equal(159_600m, r.ImporteProduccion);
        Assert.Equal(7_479_600m, r.ImporteTotal);
        // The gancho cost is hacienda plus freight over canal kg: 7,300,000 / 2400 = 3041.67. The
        // noble cost is the whole total over 1596, rounded to cents. The yield is 1596 / 4000 as a
        // percentage.
        Assert.Equal((3000m, 3041.67m, 4686.47m, 39.9m), (r.CostoKgCanal, r.CostoKgGancho, r.CostoKgNoble, r.RendimientoNoble));
    }

    [Fact]
    public void En_pie_descuenta_el_desbaste_y_suma_la_comision()
    {
        // Buying live: 4000 kg less 3% desbaste is 3880 kg, which at 1000 comes to 3,880,000, plus
        // 5% commission.
        Assert.Equal(4_074_000m, SimulacionFaenaCalculator.Calcular(Parametros, Entrada("P")).ImporteHacienda);
    }
}
