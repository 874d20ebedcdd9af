/*
 * Traces the slaughter costing rules by numbers: picking a price band by kilos and type,
 * quartering cost per half or per kilo, shrinkage, bag cost, and the full prorating of carcass,
 * freight, quartering and production costs onto each product of a quarter.
 */
using QuataTia.Calculators.Faenas;

namespace Sabio.Tests.QuataTia;

public class CosteoFaenaCalculatorTests
{
    [Theory]
    [InlineData(200, "NT", 3200)]
    [InlineData(250, "VQ", 2900)]
    [InlineData(250, "vq", 3000)]
    [InlineData(350, "VQ", 2700)]
    public void PrecioPorTipificacion_toma_el_tramo_con_tope_inclusivo(decimal kilos, string tipo, decimal esperado)
    {
        // The bands are listed out of order and the last has no upper limit. The cases show that
        // the lowest limit that covers the kilos wins, wherever it sits in the list.
        var tramos = new List<FaenaTramoTipificacionDTO>
        {
            new() { HastaKg = 300, PrecioNovillito = 3000, PrecioVaquillona = 2900 },
            new() { HastaKg = 200, PrecioNovillito = 3200, PrecioVaquillona = 3100 },
            new() { HastaKg = null, PrecioNovillito = 2800, PrecioVaquillona = 2700 },
        };
        // 200 kg hits the 200 band inclusively. 250 kg with VQ takes the heifer price of the 300
        // band. The same weight with "vq" gets the other price, so the type match depends on case.
        // 350 kg falls to the open band.
        Assert.Equal(esperado, CosteoFaenaCalculator.PrecioPorTipificacion(tramos, kilos, tipo));
    }

    [Fact]
    public void Cuarteo_merma_y_bolsas()
    {
        // Base M charges the tariff once per half; base K multiplies it by the kilos: 500 × 100 =
        // 50000.
        Assert.Equal(500m, CosteoFaenaCalculator.CostoCuarteoMedia(new() { BaseCuarteo = "M", TarifaCuarteo = 500m }, 100m));
        Assert.Equal(50000m, CosteoFaenaCalculator.CostoCuarteoMedia(new() { BaseCuarteo = "K", TarifaCuarteo = 500m }, 100m));
        Assert.Equal((3m, 3m), CosteoFaenaCalculator.Merma(100m, 97m));
        // With a starting weight of zero the percentage is 0 rather than a division by zero, and
        // the difference goes negative.
        Assert.Equal((-5m, 0m), CosteoFaenaCalculator.Merma(0m, 5m));
        Assert.Equal(5000m, CosteoFaenaCalculator.CostoBolsas(10, 0.5m, 1000m));
    }

    [Fact]
    public void Calcular_prorratea_por_la_participacion_del_cuarto()
    {
        var parametros = new FaenaParametrosCosteoDTO { FleteBase = 1000m, FleteKm = 10m, Kilometros = 100m, TarifaCuarteo = 2m, BaseCuarteo = "K" };
        var entrada = new CosteoFaenaEntradaDTO
        {
            KgCanalTotal = 1000m, ImporteCanalTotal = 3_000_000m, KgTrozadoObtenido = 500m,
            FleteEntregaCordoba = 100m, FleteEntregaMendoza = 150m,
            IngresosPorCuarto = { new() { Cuarto = "P", Kilos = 110m } },
            Egresos =
            {
                new() { Articulo = "A", Descripcion = "Nalga", Cuarto = "P", Kilos = 100m, ManoObra = 500m, Bolsas = 300m, Cajas = 200m },
                new() { Articulo = "H", Cuarto = "P", Kilos = 20m, EsSubproducto = true },
            },
        };
        var r = CosteoFaenaCalculator.Calcular(parametros, entrada);
        // Primary freight is 1000 + 10 × 100 = 2000. Quartering fits 2 × 500 kg cut. The total
        // cost adds these, plus 500 + 300 + 200 from the egress, to the 3,000,000 carcass cost.
        // The offal line counts as by-product, not noble.
        Assert.Equal((2000m, 1000m, 3_004_000m, 100m, 20m), (r.TotalFletePrimario, r.TotalCuarteo, r.TotalCosto, r.KgNoble, r.KgSubproducto));
        var p = Assert.Single(r.Productos);
        // The numbers fit a factor of 110 kg in quarter P over 100 noble kg, which is 1.1. Carcass
        // price 3000 × 1.1 = 3300, and freight 2000 / 1000 × 1.1 = 2.2 added gives 3302.2.
        Assert.Equal(3300m, p.CampoKg);
        Assert.Equal(3302.2m, p.GanchoKg);
        Assert.Equal(2.2m, p.CuarteoKg);
        Assert.Equal(10m, p.ProduccionKg);
        Assert.Equal(3314.4m, p.BaseKg);
        // BaseKg 3314.4 = 3302.2 + 2.2 of quartering + 1000 / 100 of production. The two delivery
        // prices add 100 and 150, and the total is 3314.4 × 100 kg.
        Assert.Equal((3414.4m, 3464.4m, 331_440m), (p.PrecioCordoba, p.PrecioMendoza, p.CostoTotal));
    }
}
