/*
 * Reads a scale barcode. The text must start with the configured prefix and be exactly LargoTotal
 * characters long, otherwise the result is null. The code is the first 1 + LargoCodigo characters,
 * and the price is the leading digits that follow, before the check digits, divided by 1000. For
 * example, with LargoTotal 13, LargoCodigo 6 and one check digit, "2123456015009" gives code
 * "2123456" and price 1.5, and a non-digit at the start of the price gives 0.
 */
using System.Globalization;
using QuataTia.DTOs.Configuration;

namespace QuataTia.Calculators;

public static class CodigoBalanzaLector
{
    public static (string Codigo, decimal Precio)? Leer(string? texto, CodigoBalanzaDTO? config)
    {
        if (config is null || string.IsNullOrEmpty(texto))
            return null;

        if (config.Prefijo.Length == 0 || config.LargoTotal <= 0)
            return null;

        if (!texto.StartsWith(config.Prefijo, StringComparison.Ordinal))
            return null;

        if (texto.Length != config.LargoTotal)
            return null;

        var inicio = 1 + config.LargoCodigo;
        var largoPrecio = config.LargoTotal - (inicio + config.LargoDigitoVerificador);

        if (config.LargoCodigo < 0 || inicio > texto.Length || largoPrecio <= 0)
            return null;

        var precioTexto = new string(texto
            .Substring(inicio, largoPrecio)
            .TakeWhile(char.IsDigit)
            .ToArray());

        var precio = precioTexto.Length == 0
            ? 0m
            : decimal.Parse(precioTexto, CultureInfo.InvariantCulture);

        return (
            Codigo: texto[..inicio],
            Precio: precio / 1000m);
    }
}
