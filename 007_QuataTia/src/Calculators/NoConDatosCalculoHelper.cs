/*
 * Derives secondary figures from line lists and totals: the general discount percentage from a
 * chain or from an amount, the overall markup of net sales over cost, and the settlement for lines
 * of the CodArtSobreFac article. They read the MontoNeto and CostoReposicion values that
 * NoConCalculoMotor.CalcSubTot writes on each line.
 */
using System.Globalization;
using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.Calculators;

/// <summary>
/// Cálculos auxiliares de totales NoCon.
/// </summary>
public static class NoConDatosCalculoHelper
{
    /// <summary>
    /// % Dto General desde descuentos encadenados o desde monto.
    /// Por monto, la base es Neto1+Neto2+Nograb si discrimina IVA; si no, el total.
    /// </summary>
    public static decimal CalcularPorDtoGeneral(
        bool porMonto,
        string? strDtoGral,
        decimal montoDtoGral,
        decimal neto1,
        decimal neto2,
        decimal nograb,
        decimal total,
        bool discriminaIva)
    {
        try
        {
            if (!porMonto)
            {
                if (string.IsNullOrWhiteSpace(strDtoGral))
                    return 0m;

                // Chain example with a base of 200 and "10+5": the base goes to 180 and then 171,
                // returning 14.5. Periods and commas are both accepted, and unparsable parts are
                // skipped.
                var baseTotal = neto1 + neto2 + nograb;
                if (baseTotal == 0m)
                    return 0m;

                var subtota = baseTotal;
                var txt = strDtoGral.Trim().Replace('.', ',');
                while (!string.IsNullOrEmpty(txt))
                {
                    var idx = txt.IndexOf('+');
                    string valor;
                    if (idx >= 0)
                    {
                        valor = txt[..idx].Trim();
                        txt = txt[(idx + 1)..];
                    }
                    else
                    {
                        valor = txt.Trim();
                        txt = string.Empty;
                    }

                    if (decimal.TryParse(
                            valor.Replace(',', '.'),
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out var porc))
                    {
                        subtota -= subtota * porc / 100m;
                    }
                }

                return baseTotal != 0m
                    ? Math.Round((baseTotal - subtota) * 100m / baseTotal, 6)
                    : 0m;
            }

            // Amount mode: 20 against a base of 200 gives 10.
            var baseMonto = discriminaIva ? neto1 + neto2 + nograb : total;
            return baseMonto != 0m
                ? Math.Round(montoDtoGral * 100m / baseMonto, 6)
                : 0m;
        }
        catch
        {
            // Any exception, such as a decimal overflow, yields 0.
            return 0m;
        }
    }

    /// <summary>
    /// Rentabilidad global: Sum(costo×cant) vs Sum(Neto×cant) con Pordes.
    /// </summary>
    public static decimal CalcularRentabilidadGlobal(
        IEnumerable<LineaCarritoConArticuloDTO>? lineas,
        decimal pordes)
    {
        if (lineas == null)
            return 0m;

        decimal costo = 0m;
        decimal neto = 0m;

        foreach (var item in lineas)
        {
            if (item?.Articulo is null)
                continue;

            var cant = item.Cantidad;
            var cod = item.Articulo.CodigoArticulo ?? string.Empty;
            // Lines without quantity, code or unit price are left out of both sums.
            if (cant == 0m || string.IsNullOrEmpty(cod) || item.Articulo.PrecioUnitario == 0m)
                continue;

            // Each line is rounded to cents before it is summed, and pordes reduces only the net
            // side.
            costo += Math.Round(cant * item.Articulo.CostoReposicion, 2, MidpointRounding.AwayFromZero);
            neto += Math.Round(
                item.Articulo.MontoNeto * cant * (1m - pordes / 100m),
                2,
                MidpointRounding.AwayFromZero);
        }

        if (costo == 0m || neto == 0m)
            return 0m;

        // A net of 100 over a cost of 80 gives 25.
        return Math.Round((neto / costo - 1m) * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Sobre facturación: suma CostoReposicion×Cantidad del artículo configurado;
    /// Comision=(Importe/100)*porcentaje; Total=Importe-Comision.
    /// </summary>
    public static (decimal Importe, decimal Comision, decimal Total) CalcularSobreFacturacion(
        IEnumerable<LineaCarritoConArticuloDTO>? lineas,
        string? codArtSobreFac,
        decimal porcenSobreFac)
    {
        if (lineas == null || string.IsNullOrWhiteSpace(codArtSobreFac))
            return (0m, 0m, 0m);

        // Only the configured code is trimmed, and matching ignores case.
        var formato = codArtSobreFac.Trim();
        decimal importe = 0m;

        foreach (var item in lineas)
        {
            if (item?.Articulo is null)
                continue;

            if (!string.Equals(
                    item.Articulo.CodigoArticulo,
                    formato,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            importe += item.Articulo.CostoReposicion * item.Cantidad;
        }

        // Example: an importe of 1000 at 5 percent gives comision 50 and total 950.
        importe = Math.Round(importe, 2, MidpointRounding.AwayFromZero);
        var comision = Math.Round(importe / 100m * porcenSobreFac, 2, MidpointRounding.AwayFromZero);
        var total = Math.Round(importe - comision, 2, MidpointRounding.AwayFromZero);

        return (importe, comision, total);
    }
}
