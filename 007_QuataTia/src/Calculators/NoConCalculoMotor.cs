/*
 * Computes per-line amounts and document totals. CalcSubTot writes unit price, net, IVA and
 * discount amounts onto a line's Articulo and sets the line's Subtotal, depending on whether IVA
 * is discriminated and whether the final price is shown. CalcTot reruns CalcSubTot over each line
 * that has an article and accumulates net, untaxed, IVA and discount totals with the general
 * discount applied. The options object is shared state, and AplicarDescuentoGeneralPorcentaje
 * changes it before recomputing.
 */
using System.Globalization;
using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.Calculators;

/// <summary>
/// Motor de cálculo de líneas y totales de comprobantes NoCon.
/// </summary>
public static class NoConCalculoMotor
{
    public const int DecimalesPrecioYDescuento = 6;

    /// <summary>
    /// Descuentos encadenados (ej: "10+5+3") → porcentaje combinado.
    /// </summary>
    public static decimal ParseStringDescuentos(string? strdes)
    {
        if (string.IsNullOrWhiteSpace(strdes))
            return 0m;

        // Chains the discounts multiplicatively: "10+5+3" leaves 100 × 0.9 × 0.95 × 0.97 = 82.935,
        // so 17.065 is returned. Parsing stops at the first fragment that is not a number, so
        // "10+x+5" returns 10, and the empty fragment in "10++5" also ends the loop.
        decimal producto = 100m;
        var texto = strdes.Trim();

        while (!string.IsNullOrEmpty(texto))
        {
            var fragmento = ExtraerValor(ref texto, '+');
            // Commas become periods and the invariant culture is used, so "2,5" and "2.5" both
            // read as 2.5.
            if (!decimal.TryParse(
                fragmento.Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var porcentaje))
            {
                break;
            }

            producto *= 1m - porcentaje / 100m;
        }

        return Math.Round(100m - producto, 4);
    }

    public static void CalcSubTot(LineaCarritoConArticuloDTO linea, NoConCalculoOptions options)
    {
        if (linea?.Articulo == null)
            return;

        var art = linea.Articulo;
        var ali = art.PorcentajeIVA;
        var impint = art.MontoImpInt;
        var subTot = art.PrecioFinal;

        // With MuestraPrecioFinal, the stored final price is the source: the internal tax amount
        // is removed, and IVA as well when it is discriminated.
        if (options.MuestraPrecioFinal && subTot != 0m)
        {
            art.PrecioUnitario = Redondear(subTot - impint, 4);

            if (options.DiscriminaIVA && ali != 0m)
                art.PrecioUnitario = Redondear(art.PrecioUnitario / (1m + ali / 100m), 6);
        }

        var prePro = art.PrecioUnitario;
        var dto = art.Descuento;
        var can = linea.Cantidad;

        // When only the unit price is known, the final price is derived from it, adding IVA when
        // IVA is discriminated.
        if (subTot == 0m && prePro != 0m)
        {
            art.PrecioFinal = !options.DiscriminaIVA
                ? prePro
                : Redondear(prePro * (1m + ali / 100m), 6);
            subTot = art.PrecioFinal;
        }

        // Without discrimination, unit prices include IVA, so the local copy is stripped: 121 at
        // 21 percent gives 100. PrecioUnitario itself keeps the gross value.
        if (!options.DiscriminaIVA && prePro != 0m && ali != 0m)
            prePro = Redondear(prePro / (1m + ali / 100m), 6);

        // Example with prePro 100, Descuento 10, Cantidad 2 and ali 21: MontoDtoLinea 20,
        // MontoNeto 90, ImpIvaUnitario 18.9, TotIvaUnitario 108.9, and in the IVA-inclusive case
        // Subtotal 2 × (108.9 + impint).
        art.MontoDtoLinea = Redondear(prePro / 100m * dto * can, 4);
        art.MontoNeto = Redondear(prePro * (1m - dto / 100m), 6);
        art.ImpIvaUnitario = Redondear(prePro * (1m - dto / 100m) / 100m * ali, 8);
        art.TotIvaUnitario = Redondear(prePro * (1m - dto / 100m) * (1m + ali / 100m), 4);

        // Subtotal leaves out IVA only when IVA is discriminated and final prices are not shown.
        if (!options.DiscriminaIVA || options.MuestraPrecioFinal)
        {
            linea.Subtotal = Redondear(
                can * (prePro * (1m - dto / 100m) * (1m + ali / 100m) + impint),
                2);
        }
        else
        {
            linea.Subtotal = Redondear(can * (prePro * (1m - dto / 100m) + impint), 2);
        }

        // The configured article's net amount is copied into CostoReposicion, which
        // CalcularSobreFacturacion sums later.
        if (!string.IsNullOrEmpty(options.CodArtSobreFac)
            && string.Equals(art.CodigoArticulo, options.CodArtSobreFac, StringComparison.OrdinalIgnoreCase)
            && art.MontoNeto != 0m)
        {
            art.CostoReposicion = art.MontoNeto;
        }
    }

    public static NoConTotalesCalculo CalcTot(
        IEnumerable<LineaCarritoConArticuloDTO>? lineas,
        NoConCalculoOptions options)
    {
        var tot = new NoConTotalesCalculo();
        if (lineas == null)
            return tot;

        var descuentoGeneral = options.DescuentoGeneralPorcentaje;
        var posicion = 1;

        // Lines are visited in reverse, so the last taxed line sets Alicu1. Each CalcSubTot call
        // rewrites that line's amounts.
        foreach (var linea in lineas.Reverse())
        {
            if (linea?.Articulo is null)
                continue;

            CalcSubTot(linea, options);

            var lineaDto = linea.Articulo;
            var cantidad = linea.Cantidad;
            // Lines with zero quantity or no article code are still recalculated but are not
            // totalled.
            var skip = cantidad == 0m || string.IsNullOrEmpty(lineaDto.CodigoArticulo);
            if (skip)
                continue;

            tot.CantidadLineas++;
            tot.CantidadArticulos += cantidad;

            if (lineaDto.PorcentajeIVA == 0m)
            {
                tot.Nograb += lineaDto.MontoNeto * cantidad * (1m - descuentoGeneral / 100m);
            }
            else
            {
                // There are two IVA buckets. Lines at Alicu1's rate go to bucket 1, and any other
                // rate goes to bucket 2, whose Alicu2 takes the latest such rate.
                if (posicion == 1 || tot.Alicu1 == lineaDto.PorcentajeIVA)
                {
                    tot.Alicu1 = lineaDto.PorcentajeIVA;
                    tot.Iva1 += lineaDto.ImpIvaUnitario * cantidad * (1m - descuentoGeneral / 100m);
                    tot.Neto1 += lineaDto.MontoNeto * cantidad * (1m - descuentoGeneral / 100m);
                }
                else
                {
                    tot.Alicu2 = lineaDto.PorcentajeIVA;
                    tot.Iva2 += lineaDto.ImpIvaUnitario * cantidad * (1m - descuentoGeneral / 100m);
                    tot.Neto2 += lineaDto.MontoNeto * cantidad * (1m - descuentoGeneral / 100m);
                }
                posicion++;
            }

            // Descue adds the line discount plus the general discount on the net amount.
            tot.Descue += lineaDto.MontoDtoLinea + lineaDto.MontoNeto / 100m * descuentoGeneral * cantidad;
            tot.Impint += cantidad * lineaDto.MontoImpInt;
        }

        tot.Neto1 = Redondear(tot.Neto1, 4);
        tot.Neto2 = Redondear(tot.Neto2, 4);
        tot.Impint = Redondear(tot.Impint, 4);
        // Internal tax is added into the untaxed amount before the total is formed.
        tot.Nograb = Redondear(tot.Nograb + tot.Impint, 4);
        tot.Iva1 = Redondear(tot.Iva1, 4);
        tot.Iva2 = Redondear(tot.Iva2, 4);
        tot.Descue = Redondear(tot.Descue, 4);
        tot.Total = Redondear(tot.Neto1 + tot.Neto2 + tot.Nograb + tot.Iva1 + tot.Iva2, 2);

        return tot;
    }

    /// <summary>
    /// Asigna el porcentaje de descuento general y recalcula CalcTot.
    /// Negativos se toman como 0.
    /// </summary>
    public static void AplicarDescuentoGeneralPorcentaje(
        IEnumerable<LineaCarritoConArticuloDTO>? lineas,
        NoConCalculoOptions options,
        decimal porcentaje)
    {
        options.DescuentoGeneralPorcentaje = porcentaje < 0m ? 0m : porcentaje;
        CalcTot(lineas, options);
    }

    /// <summary>
    /// Midpoints round away from zero: 0.125 to 2 places gives 0.13.
    /// </summary>
    private static decimal Redondear(decimal valor, int decimales)
        => Math.Round(valor, decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the trimmed text before the first separator and advances texto past it. The last
    /// piece empties texto, which ends the caller's loop.
    /// </summary>
    private static string ExtraerValor(ref string texto, char separador)
    {
        if (string.IsNullOrEmpty(texto))
            return string.Empty;

        var idx = texto.IndexOf(separador);
        string valor;
        if (idx < 0)
        {
            valor = texto.Trim();
            texto = string.Empty;
        }
        else
        {
            valor = texto[..idx].Trim();
            texto = texto[(idx + 1)..].Trim();
        }

        return valor;
    }
}

/// <summary>
/// Opciones de cálculo NoCon.
/// </summary>
public sealed class NoConCalculoOptions
{
    /// <summary>
    /// When false, CalcSubTot treats unit prices as including IVA.
    /// </summary>
    public bool DiscriminaIVA { get; set; } = true;

    public bool MuestraPrecioFinal { get; set; }

    public decimal DescuentoGeneralPorcentaje { get; set; }

    public string? CodArtSobreFac { get; set; }

    public short UnidadColumnaPresentacion { get; set; }
}
