/*
 * Checks how a discount or surcharge rule is chosen for a receipt line by voucher code and by days
 * elapsed, and what the rule then yields. The percentage is applied to the amount or, with
 * TomaNeto, to a net share of it. Days are counted from the due date when TomaFecVen is set.
 * Summed lines are rounded only at the end.
 */
using QuataTia.DTOs.CobrosPagos;
using QuataTia.Tools;
using Linea = QuataTia.Tools.CobPagDtosRecargosCalc.Linea;

namespace Sabio.Tests.QuataTia;

public class CobPagDtosRecargosCalcTests
{
    private static readonly DateTime Emision = new(2026, 3, 1);

    /// <summary>
    /// The rule set the theory cases use: a list of voucher codes, a day range that both cases at
    /// its ends match, a discount or a surcharge, and a percentage.
    /// </summary>
    private static readonly DescuentoCobranzaReglaDTO[] Reglas =
    {
        new() { Compro = "FAC,FCB", DiasDesde = 0, DiasHasta = 10, EsDescuento = true, Porcentaje = 5m },
        new() { Compro = "FAC", DiasDesde = 11, DiasHasta = 30, Porcentaje = 3m },
        new() { Compro = "NDB", DiasDesde = -100, DiasHasta = 0, EsDescuento = true, Porcentaje = 10m, TomaFecVen = true },
    };

    [Theory]
    [InlineData("FAC", 5, 10, 0)]
    [InlineData("fac", 20, 0, 6)]
    [InlineData("FCB", 20, 0, 0)]
    [InlineData("FAC", 40, 0, 0)]
    [InlineData(" ", 5, 0, 0)]
    public void CalcularLinea_elige_la_regla_por_comprobante_y_dias(string compro, int dias, decimal descuento, decimal recargo)
    {
        // Traced on 200: FAC after 5 days gets the 5% discount, 10. Lower-case fac after 20 days
        // gets the 3% surcharge, 6. FCB after 20 days, FAC after 40 days and a blank code match no
        // rule.
        Assert.Equal(new Linea(descuento, recargo), CobPagDtosRecargosCalc.CalcularLinea(Reglas, compro, Emision, Emision, Emision.AddDays(dias), 200m, 0m, 0m));
    }

    [Fact]
    public void Toma_neto_y_fecha_de_vencimiento_y_suma_redondeando_al_final()
    {
        var neto = new[] { new DescuentoCobranzaReglaDTO { Compro = "FAC", DiasHasta = 10, EsDescuento = true, Porcentaje = 5m, TomaNeto = true } };
        // The expected 5 matches 5% of the line's share of the net: 121 × 200 / 242 = 100.
        Assert.Equal(new Linea(5m, 0m), CobPagDtosRecargosCalc.CalcularLinea(neto, "FAC", Emision, Emision, Emision, 121m, 242m, 200m));
        // Payment comes 7 days after the first date but 3 before the second; with TomaFecVen, −3
        // falls in −100..0, giving 10% of 200.
        Assert.Equal(new Linea(20m, 0m), CobPagDtosRecargosCalc.CalcularLinea(Reglas, "NDB", Emision, Emision.AddDays(10), Emision.AddDays(7), 200m, 0m, 0m));
        // 0.004 + 0.004 = 0.008 rounds to 0.01, where rounding each line first would give 0.
        Assert.Equal(new Linea(0.01m, 0m), CobPagDtosRecargosCalc.Sumar(new[] { new Linea(0.004m, 0m), new Linea(0.004m, 0m) }));
    }
}
