/*
 * Formats a term-payment discount for display: the subtotal less the percentage as currency in the
 * current culture, then the days and the rate, or an empty string when the discount is not
 * positive.
 */
namespace QuataTia.Calculators;

/// <summary>
/// Formato de pagos por término (descuento+días).
/// </summary>
public static class NoConPagoTerminoHelper
{
    public static string FormatearDisplay(decimal descuento, int diasHasta, decimal subtotal)
    {
        if (descuento <= 0m)
            return string.Empty;

        var monto = subtotal - subtotal * (descuento / 100m);
        return $"{monto:C2} ({diasHasta}d) {descuento:0.##}%";
    }
}
