/*
 * Recalculates article price rows as the user edits them, and applies bulk increases. Each row
 * carries a Cosrep cost, discount and markup chains written as "a+b" text, a list price (the
 * L-prefixed one when UsaListaLectura is set), IVA and a total. Recalcular first normalises
 * decimal separators. When BloqueoArticulos is set it ties price and total through IVA alone;
 * otherwise it runs CalcularPrecios, which, depending on the edited field, derives the list price
 * from Cosrep, or derives Cosrep or the markup from the price or the total. Recalcular and the
 * bulk methods mark each row they touch with Modifi = 1, and the bulk methods skip rows already
 * marked.
 */
using System.Globalization;
using QuataTia.DTOs.Articulos.ActualizarPrecios;

namespace QuataTia.Calculators;

public static class ActualizarPreciosCalculoMotor
{
    /// <summary>
    /// Periods become commas and the text is split at the last '+' only, so "10.5+5+3" gives
    /// ("10,5+5", "3"). Text with no '+' gives (whole text, null), a trailing '+' gives a null
    /// second part, and null or blank input gives (empty, null).
    /// </summary>
    public static (string Principal, string? Adicional) SepararOperacionCompuesta(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return (string.Empty, null);

        var texto = valor.Trim().Replace('.', ',');
        var indiceMas = texto.LastIndexOf('+');

        if (indiceMas < 0)
            return (texto, null);

        var principal = texto[..indiceMas].Trim();
        var adicional = texto[(indiceMas + 1)..].Trim();
        return (principal, string.IsNullOrEmpty(adicional) ? null : adicional);
    }

    /// <summary>
    /// Reverses the split by joining the trimmed parts with '+'. When one part is null or blank
    /// only the other is returned, so ("10+5", "3") gives "10+5+3" and (null, " ") gives an empty
    /// string.
    /// </summary>
    public static string CombinarOperacion(string? principal, string? adicional)
    {
        var p = (principal ?? string.Empty).Trim();
        var a = (adicional ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(p))
            return a;
        if (string.IsNullOrEmpty(a))
            return p;
        return $"{p}+{a}";
    }

    /// <summary>
    /// Price 100 with Iva 21 and Impint 2 gives Valiva 21 and Total 123, each rounded to 4 places.
    /// Impint is added here as an amount.
    /// </summary>
    public static void CalcularValoresDerivados(ArticuloPrecioItemDTO item, bool usaListaLectura)
    {
        var precio = usaListaLectura ? item.LPrelis : item.Prelis;
        var iva = item.Iva;
        item.Valiva = Redondear(iva * precio / 100, 4);
        item.Total = Redondear(precio + item.Valiva + item.Impint, 4);
    }

    public static void Recalcular(ArticuloPrecioItemDTO item, string? campoEditado, ActualizarPreciosCalculoOptions options)
    {
        // A null row is left untouched and is not marked modified.
        if (item is null)
            return;

        // Runs before either mode so the chain texts use commas when they are parsed.
        NormalizarSeparadores(item);

        if (options.BloqueoArticulos)
        {
            RecalcularModoBloqueo(item, campoEditado, options.UsaListaLectura);
        }
        else
        {
            RecalcularModoNormal(item, campoEditado, options.UsaListaLectura);
        }

        // Set after either mode, even when the edited field matched no branch, so bulk passes skip
        // this row afterwards.
        item.Modifi = 1;
    }

    public static void AplicarAumentoMasivo(
        IEnumerable<ArticuloPrecioItemDTO> items,
        decimal porcentaje,
        bool porCosto,
        bool usaListaLectura,
        bool bloqueoArticulos)
    {
        foreach (var item in items)
        {
            // Rows already edited or locked keep their values.
            if (item.Modifi == 1 || item.Bloqueado)
                continue;

            var campoPrecio = usaListaLectura ? "LPrelis" : "Prelis";
            var precioActual = usaListaLectura ? item.LPrelis : item.Prelis;

            if (bloqueoArticulos)
            {
                // Only the price is scaled: 100 with porcentaje 10 gives 110. A result below zero,
                // from porcentaje under -100, is clamped to 0, and IVA and total are rebuilt
                // without Impint.
                var precioNuevo = precioActual * (1m + porcentaje / 100m);
                if (precioNuevo < 0m)
                    precioNuevo = 0m;

                if (usaListaLectura)
                    item.LPrelis = Redondear(precioNuevo, 4);
                else
                    item.Prelis = Redondear(precioNuevo, 4);

                item.Valiva = Redondear(item.Iva * precioNuevo / 100, 4);
                item.Total = Redondear(precioNuevo * (1m + item.Iva / 100), 4);
            }
            else
            {
                // The options passed to Recalcular set only UsaListaLectura. Under
                // RecalcularModoNormal, naming the price field keeps the markup and derives Cosrep
                // back from the new price, while naming the utility field keeps Cosrep and derives
                // a new markup.
                var precioNuevo = precioActual * (1m + porcentaje / 100m);
                if (usaListaLectura)
                    item.LPrelis = Redondear(precioNuevo, 4);
                else
                    item.Prelis = Redondear(precioNuevo, 4);

                var campoEditado = porCosto
                    ? campoPrecio
                    : (usaListaLectura ? "LPoruti" : "Poruti");

                Recalcular(item, campoEditado, new ActualizarPreciosCalculoOptions { UsaListaLectura = usaListaLectura });
                // Recalcular already sets Modifi, so the assignment after the branch is skipped.
                continue;
            }

            item.Modifi = 1;
        }
    }

    public static void AplicarAumentoMasivoUtilidad(
        IEnumerable<ArticuloPrecioItemDTO> items,
        decimal porcentaje,
        bool usaListaLectura,
        bool bloqueoArticulos)
    {
        foreach (var item in items)
        {
            // When bloqueoArticulos is set, no row changes at all.
            if (item.Modifi == 1 || bloqueoArticulos || item.Bloqueado)
                continue;

            // es-AR uses a comma for decimals, so 12.5 becomes "12,5". The text keeps up to 4
            // places and the numeric field keeps 2.
            var strUti = Redondear(porcentaje, 4).ToString("0.####", CultureInfo.GetCultureInfo("es-AR"));

            if (usaListaLectura)
            {
                item.LPoruti = Redondear(porcentaje, 2);
                item.LStruti = strUti;
            }
            else
            {
                item.Poruti = Redondear(porcentaje, 2);
                item.Struti = strUti;
            }

            // A null edited field sends the normal mode down its forward pass, which rebuilds the
            // price from Cosrep using the new markup text combined with any Otruti part.
            Recalcular(item, null, new ActualizarPreciosCalculoOptions { UsaListaLectura = usaListaLectura });
        }
    }

    /// <summary>
    /// Sums the row totals and compares them with valorActual: 230 against 200 gives a 15 percent
    /// difference. When valorActual is zero or negative, the raw difference is returned in place of
    /// the percentage. items is enumerated twice, once for the sum and once for the count.
    /// </summary>
    public static ActualizarPreciosTotalesDTO CalcularTotalesPanel(IEnumerable<ArticuloPrecioItemDTO> items, decimal valorActual)
    {
        var total = items.Sum(i => i.Total);
        total = Redondear(total, 4);

        var diferencia = total - valorActual;
        var porcentaje = valorActual > 0 ? (diferencia * 100m / valorActual) : diferencia;

        return new ActualizarPreciosTotalesDTO
        {
            Cantidad = items.Count(),
            ValorActual = Redondear(valorActual, 4),
            ValorRestante = total,
            DiferenciaPorcentaje = Redondear(porcentaje, 4)
        };
    }

    /// <summary>
    /// In list mode the L-prefixed chain and price fields and Maxbon are compared. Otrbon, Otruti
    /// and Cosrep are compared in both modes.
    /// </summary>
    public static bool FilaModificada(ArticuloPrecioItemDTO actual, ArticuloPrecioItemDTO original, bool usaListaLectura)
    {
        if (usaListaLectura)
        {
            return actual.LStrbon != original.LStrbon
                || actual.Otrbon != original.Otrbon
                || actual.LStruti != original.LStruti
                || actual.Otruti != original.Otruti
                || actual.LPrelis != original.LPrelis
                || actual.Cosrep != original.Cosrep
                || actual.Maxbon != original.Maxbon;
        }

        return actual.Strbon != original.Strbon
            || actual.Otrbon != original.Otrbon
            || actual.Struti != original.Struti
            || actual.Otruti != original.Otruti
            || actual.Prelis != original.Prelis
            || actual.Cosrep != original.Cosrep;
    }

    /// <summary>
    /// Ignores Cosrep and the chain texts and links only price, IVA and total. Any other edited
    /// field only re-rounds the price and the total.
    /// </summary>
    private static void RecalcularModoBloqueo(ArticuloPrecioItemDTO item, string? campoEditado, bool usaLista)
    {
        var precio = usaLista ? item.LPrelis : item.Prelis;
        var total = item.Total;
        var iva = item.Iva;

        if (campoEditado is "LPrelis" or "Prelis")
        {
            item.Valiva = Redondear(iva * precio / 100, 4);
            // Impint is not added here: price 100 at IVA 21 gives total 121.
            item.Total = Redondear(precio + item.Valiva, 4);
        }
        else if (campoEditado == "Total")
        {
            // Backs the price out of the total: 121 at IVA 21 gives 100 and Valiva 21, and the
            // total itself is kept.
            precio = Redondear(total / ((iva / 100m) + 1m), 4);
            if (usaLista)
                item.LPrelis = precio;
            else
                item.Prelis = precio;
            item.Valiva = Redondear(iva * precio / 100, 4);
        }

        if (usaLista)
            item.LPrelis = Redondear(precio, 4);
        else
            item.Prelis = Redondear(precio, 4);

        item.Total = Redondear(item.Total, 4);
    }

    /// <summary>
    /// Builds the full chains (own part plus the shared Otr addition), then picks a CalcularPrecios
    /// mode from the edited field. The locals are written back rounded: percentages to 2 places,
    /// amounts to 4.
    /// </summary>
    private static void RecalcularModoNormal(ArticuloPrecioItemDTO item, string? campoEditado, bool usaLista)
    {
        decimal cosrep = item.Cosrep;
        decimal iva = item.Iva;
        decimal impint = item.Impint;

        var strbon = CombinarOperacion(
            usaLista ? item.LStrbon : item.Strbon,
            item.Otrbon);

        var struti = CombinarOperacion(
            usaLista ? item.LStruti : item.Struti,
            item.Otruti);

        decimal porbon = 0m, valbon = 0m, poruti = 0m, valuti = 0m;
        decimal prelis = usaLista ? item.LPrelis : item.Prelis;
        decimal valiva = item.Valiva;
        decimal totiin = 0m;
        decimal total = item.Total;

        var campoPrecio = usaLista ? "LPrelis" : "Prelis";
        var campoUtilidad = usaLista ? "LPoruti" : "Poruti";

        if (campoEditado == campoPrecio || campoEditado == "Total")
        {
            // With no Cosrep every chain is cleared. A price edit then leaves discount and markup
            // at 0, so Cosrep comes out equal to the list price.
            if (cosrep == 0m)
            {
                strbon = string.Empty;
                struti = string.Empty;
                if (usaLista)
                {
                    item.LStrbon = strbon;
                    item.LStruti = struti;
                }
                else
                {
                    item.Strbon = strbon;
                    item.Struti = struti;
                }
                item.Otrbon = null;
                item.Otruti = null;
            }

            // Editing the price holds it fixed and derives Cosrep from the existing discount and
            // markup chains.
            if (campoEditado == campoPrecio)
            {
                prelis = usaLista ? item.LPrelis : item.Prelis;
                CalcularPrecios(
                    ref cosrep,
                    ref strbon,
                    ref struti,
                    iva,
                    ref porbon,
                    ref valbon,
                    ref poruti,
                    ref valuti,
                    ref prelis,
                    ref valiva,
                    ref impint,
                    ref totiin,
                    ref total,
                    fijaCosto: false,
                    fijaLista: true,
                    fijaTotal: false);
            }
            else
            {
                // Editing the total holds it fixed and derives the list price and a single markup
                // value. That value replaces the chain, and the Otruti addition is dropped.
                total = item.Total;
                CalcularPrecios(
                    ref cosrep,
                    ref strbon,
                    ref struti,
                    iva,
                    ref porbon,
                    ref valbon,
                    ref poruti,
                    ref valuti,
                    ref prelis,
                    ref valiva,
                    ref impint,
                    ref totiin,
                    ref total,
                    fijaCosto: false,
                    fijaLista: false,
                    fijaTotal: true);

                if (usaLista)
                    item.LStruti = struti;
                else
                    item.Struti = struti;
                item.Otruti = null;
            }
        }
        else if (campoEditado == campoUtilidad)
        {
            // Reads neither Poruti nor LPoruti: Cosrep and the current list price are kept, and
            // the markup is derived from them.
            prelis = usaLista ? item.LPrelis : item.Prelis;
            var subTot = cosrep;
            // Needed because the fijaCosto mode reads porbon rather than the discount text;
            // without this call, discounts would count as 0.
            AplicarBonificacion(cosrep, strbon, ref porbon, ref valbon, ref subTot);

            CalcularPrecios(
                ref cosrep,
                ref strbon,
                ref struti,
                iva,
                ref porbon,
                ref valbon,
                ref poruti,
                ref valuti,
                ref prelis,
                ref valiva,
                ref impint,
                ref totiin,
                ref total,
                fijaCosto: true,
                fijaLista: true,
                fijaTotal: false);

            // Stored as one es-AR value with up to 6 decimals, so the chain and its Otruti part
            // collapse into it.
            var strutiTexto = poruti.ToString("0.######", CultureInfo.GetCultureInfo("es-AR"));
            if (usaLista)
            {
                item.LStruti = strutiTexto;
                item.Otruti = null;
            }
            else
            {
                item.Struti = strutiTexto;
                item.Otruti = null;
            }
        }
        else
        {
            // Any other field, or none, runs the forward pass from Cosrep.
            CalcularPrecios(
                ref cosrep,
                ref strbon,
                ref struti,
                iva,
                ref porbon,
                ref valbon,
                ref poruti,
                ref valuti,
                ref prelis,
                ref valiva,
                ref impint,
                ref totiin,
                ref total,
                false, false, false);
        }

        item.Cosrep = Redondear(cosrep, 4);
        if (usaLista)
        {
            item.LBonifi = Redondear(porbon, 2);
            item.LPoruti = Redondear(poruti, 2);
            item.LPrelis = Redondear(prelis, 4);
        }
        else
        {
            item.Bonifi = Redondear(porbon, 2);
            item.Poruti = Redondear(poruti, 2);
            item.Prelis = Redondear(prelis, 4);
        }
        item.Valiva = Redondear(valiva, 4);
        item.Total = Redondear(total, 4);
    }

    /// <summary>
    /// Holds one of cost, list price or total fixed and derives the rest through the ref locals.
    /// With no flag it works forward from cost, and fijaCosto without fijaLista does the same.
    /// fijaLista alone derives Cosrep, fijaLista with fijaCosto derives the markup, and fijaTotal
    /// derives the price and the markup.
    /// </summary>
    private static void CalcularPrecios(
        ref decimal cosRep,
        ref string strBon,
        ref string strUti,
        decimal porIva,
        ref decimal porBon,
        ref decimal valBon,
        ref decimal porUti,
        ref decimal valUti,
        ref decimal preLis,
        ref decimal valIva,
        ref decimal impInt,
        ref decimal totIIn,
        ref decimal total,
        bool fijaCosto = false,
        bool fijaLista = false,
        bool fijaTotal = false)
    {
        decimal subTot = cosRep;
        decimal totalBonificaciones = 0m;

        if (!fijaTotal)
        {
            if (!fijaLista)
            {
                // Forward example with Cosrep 100, "10+5", "30" and IVA 21: the discounts give 90
                // then 85.5 (valBon 14.5), the markup gives 111.15, IVA is 23.3415 and the total
                // is 134.4915. Here impInt is a rate on the discounted cost, and totIIn is set
                // only when that rate is positive.
                if (cosRep > 0m)
                {
                    AplicarBonificacion(cosRep, strBon, ref porBon, ref valBon, ref subTot);
                    AplicarUtilidad(strUti, ref porUti, ref subTot);
                    preLis = subTot;
                    valIva = Redondear(porIva * preLis / 100m, 4);
                    if (impInt > 0m)
                        totIIn = Redondear((cosRep - valBon) / 100m * impInt, 4);
                    total = preLis + valIva + totIIn;
                }
                else
                {
                    // Without a positive Cosrep, every output is zeroed.
                    porBon = 0m;
                    valBon = 0m;
                    porUti = 0m;
                    valUti = 0m;
                    preLis = 0m;
                    valIva = 0m;
                    totIIn = 0m;
                    total = 0m;
                }
            }
            else if (fijaCosto)
            {
                // Uses porBon as given: Cosrep 100, porBon 10 and list price 117 give a subtotal
                // of 90 and a markup of 30. A zero Cosrep or subtotal gives a markup of 0.
                totalBonificaciones = Redondear(cosRep / 100m * porBon, 4);
                subTot = cosRep - totalBonificaciones;
                porUti = cosRep != 0m && subTot != 0m
                    ? Redondear(((preLis / subTot) - 1m) * 100m, 6)
                    : 0m;
                strUti = porUti.ToString("0.######", CultureInfo.GetCultureInfo("es-AR"));

                valIva = Redondear(preLis / 100m * porIva, 4);
                totIIn = Redondear(subTot / 100m * impInt, 4);
                total = preLis + valIva + totIIn;
            }
            else
            {
                // The chains are parsed here only to obtain porBon and porUti. When Cosrep is 0,
                // AplicarBonificacion leaves porBon unchanged.
                if (!string.IsNullOrEmpty(strBon))
                    AplicarBonificacion(cosRep, strBon, ref porBon, ref valBon, ref subTot);
                if (!string.IsNullOrEmpty(strUti))
                    AplicarUtilidad(strUti, ref porUti, ref subTot);

                // Reverses the forward pass: 117 / 1.3 / 0.9 = 100. A discount of 100 percent or
                // more would divide by zero or turn negative, so Cosrep becomes 0 instead.
                cosRep = porBon >= 100m
                    ? 0m
                    : Redondear(preLis / (1m + porUti / 100m) / (1m - porBon / 100m), 4);

                totalBonificaciones = Redondear(cosRep / 100m * porBon, 4);
                valIva = Redondear(preLis / 100m * porIva, 4);
                totIIn = Redondear((cosRep - totalBonificaciones) / 100m * impInt, 4);
                total = preLis + valIva + totIIn;
            }
        }
        else
        {
            // Total held fixed: 121 at IVA 21 with no internal tax gives a list price of 100; with
            // Cosrep 100 and porBon 20, valBon is 20 and the markup is 25. When Cosrep or the
            // discounted cost is 0, the markup fields keep their incoming values.
            AplicarBonificacion(cosRep, strBon, ref porBon, ref valBon, ref subTot);
            valBon = Redondear(cosRep / 100m * porBon, 4);
            totIIn = Redondear((cosRep - totalBonificaciones) / 100m * impInt, 4);
            preLis = Redondear((total - totIIn) / (1m + porIva / 100m), 4);
            valIva = Redondear(preLis / 100m * porIva, 4);

            if (cosRep != 0m && cosRep - valBon != 0m)
            {
                porUti = Redondear(((preLis / (cosRep - valBon)) - 1m) * 100m, 6);
                strUti = Redondear(((preLis / (cosRep - valBon)) - 1m) * 100m, 4)
                    .ToString("0.####", CultureInfo.GetCultureInfo("es-AR"));
            }
        }

        total = Redondear(total, 4);
    }

    /// <summary>
    /// Each discount applies to the running subtotal, so "10+5" on 100 removes 10 and then 4.5, and
    /// unparsable parts are skipped. porBon becomes the combined share of Cosrep, 14.5 here. valBon
    /// is reset first, but empty text or a zero Cosrep leaves porBon and subTot as they were.
    /// </summary>
    private static void AplicarBonificacion(
        decimal cosRep,
        string strBon,
        ref decimal porBon,
        ref decimal valBon,
        ref decimal subTot)
    {
        valBon = 0m;
        if (string.IsNullOrEmpty(strBon) || cosRep == 0m)
            return;

        foreach (var parte in strBon.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryParseDecimal(parte, out var descuento))
                continue;

            var montoDescuento = Redondear(descuento * subTot / 100m, 4);
            subTot -= montoDescuento;
            valBon += montoDescuento;
        }

        porBon = cosRep != 0m ? Redondear(valBon * 100m / cosRep, 4) : 0m;
    }

    /// <summary>
    /// Compounds the markups: "10+10" multiplies by 1.1 twice, giving porUti 21. Empty text or a
    /// zero starting subtotal leaves porUti unchanged.
    /// </summary>
    private static void AplicarUtilidad(string strUti, ref decimal porUti, ref decimal subTot)
    {
        var subTotOriginal = subTot;
        if (string.IsNullOrEmpty(strUti))
            return;

        foreach (var parte in strUti.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryParseDecimal(parte, out var tasa))
                continue;
            subTot *= 1m + tasa / 100m;
        }

        if (subTotOriginal != 0m)
            porUti = Redondear(((subTot / subTotOriginal) - 1m) * 100m, 6);
    }

    /// <summary>
    /// Periods become commas so the chain texts match the es-AR parsing used later.
    /// </summary>
    private static void NormalizarSeparadores(ArticuloPrecioItemDTO item)
    {
        item.Strbon = item.Strbon?.Replace('.', ',');
        item.LStrbon = item.LStrbon?.Replace('.', ',');
        item.Otrbon = item.Otrbon?.Replace('.', ',');
        item.Struti = item.Struti?.Replace('.', ',');
        item.LStruti = item.LStruti?.Replace('.', ',');
        item.Otruti = item.Otruti?.Replace('.', ',');
    }

    /// <summary>
    /// es-AR uses a comma for decimals and a period for thousands, so periods are turned into
    /// commas first; otherwise "10.5" would be read as 105.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        text = text.Trim().Replace('.', ',');
        return decimal.TryParse(
            text,
            NumberStyles.Any,
            CultureInfo.GetCultureInfo("es-AR"),
            out value);
    }

    /// <summary>
    /// Midpoints round to even: 0.125 to 2 places gives 0.12.
    /// </summary>
    private static decimal Redondear(decimal valor, int decimales)
        => Math.Round(valor, decimales, MidpointRounding.ToEven);
}
