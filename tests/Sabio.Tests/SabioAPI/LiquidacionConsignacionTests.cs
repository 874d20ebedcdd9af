/*
 * Covers the two checks run before a consignment settlement: the commission percentage, and the
 * reason (if any) a settlement is refused. Each test builds a result through R and calls the
 * static LiquiConsigCalculo methods directly, with no database or service behind them.
 * MotivoNoLiquida returns null plus a null title when the settlement can go ahead. Otherwise it
 * returns a reason and sets the title through its out parameter.
 */
using SabioAPI.Services.Liquidaciones;

namespace Sabio.Tests.SabioAPI;

// Consignment settlement (LiquiConsigCalculo): commission and the conditions that stop a settlement.
public class LiquidacionConsignacionTests
{
    /// <summary>
    /// Builds a result from sale and remittance totals. Kilos default to 1000 on both sides, so
    /// they match unless a test overrides them, and the zero-code flag defaults to off.
    /// </summary>
    private static LiquiConsigResultado R(decimal totVen, decimal totRem, decimal kiloVen = 1000, decimal kiloRem = 1000, bool codCero = false)
        => new() { TotVen = totVen, TotRem = totRem, KiloVen = kiloVen, KiloRem = kiloRem, HayCodAfiEnCero = codCero };

    [Fact]
    public void Comision_es_la_parte_de_la_venta_que_no_cubren_los_remitos()
    {
        // The commission is the uncovered share of the sale: (1000 - 800) / 1000 = 20 %. With no
        // sales it is 0 rather than a failure.
        Assert.Equal(20m, LiquiConsigCalculo.PorcentajeComision(R(1000, 800)));
        Assert.Equal(0m, LiquiConsigCalculo.PorcentajeComision(R(0, 800)));
    }

    [Fact]
    public void Se_liquida_con_ventas_mayores_a_remitos_y_kilos_dentro_de_la_tolerancia()
    {
        // The tolerance passed is 5. Here 1049 sold kilos against 1000 remitted is a 4.9 % gap, so
        // it still settles.
        Assert.Null(LiquiConsigCalculo.MotivoNoLiquida(R(1000, 800, kiloVen: 1049, kiloRem: 1000), 5, conCae: false, out var titulo));
        Assert.Null(titulo);
    }

    [Fact]
    public void No_se_liquida_sin_ventas_o_con_remitos_que_cubren_la_venta()
    {
        Assert.NotNull(LiquiConsigCalculo.MotivoNoLiquida(R(0, 800), 5, false, out _));
        Assert.NotNull(LiquiConsigCalculo.MotivoNoLiquida(R(800, 800), 5, false, out _));
    }

    [Fact]
    public void Kilos_fuera_de_la_tolerancia_dicen_cuantos_faltan()
    {
        // 940 kilos against 1000 is a 6 % gap, which is past the 5 tolerance, so there is a reason
        // and the title starts with "Faltan".
        Assert.NotNull(LiquiConsigCalculo.MotivoNoLiquida(R(1000, 800, kiloVen: 940, kiloRem: 1000), 5, false, out var titulo));
        Assert.StartsWith("Faltan", titulo);
    }

    [Fact]
    public void Codigo_afip_en_cero_solo_frena_con_cae()
    {
        // The same result stops the settlement only when conCae is true. Without it, the zero-code
        // flag is ignored.
        Assert.NotNull(LiquiConsigCalculo.MotivoNoLiquida(R(1000, 800, codCero: true), 5, conCae: true, out _));
        Assert.Null(LiquiConsigCalculo.MotivoNoLiquida(R(1000, 800, codCero: true), 5, conCae: false, out _));
    }
}
