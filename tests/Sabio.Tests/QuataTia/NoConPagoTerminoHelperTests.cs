/*
 * Checks the payment-term label: 1000 less 5% is 950 in the current culture's currency, and a zero
 * percentage yields an empty string.
 */
using QuataTia.Calculators;

namespace Sabio.Tests.QuataTia;

public class NoConPagoTerminoHelperTests
{
    [Fact]
    public void FormatearDisplay_muestra_el_subtotal_con_el_descuento_por_termino()
    {
        Assert.Equal($"{950m:C2} (30d) 5%", NoConPagoTerminoHelper.FormatearDisplay(5m, 30, 1000m));
        Assert.Equal("", NoConPagoTerminoHelper.FormatearDisplay(0m, 30, 1000m));
    }
}
