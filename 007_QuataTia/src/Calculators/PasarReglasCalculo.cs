using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.Calculators;

public static class PasarReglasCalculo
{
    /// <summary>
    /// Filtro de pantalla. Sin <paramref name="pasaCero"/>: se recortan todas las líneas en cero.
    /// Con <paramref name="pasaCero"/>: se conservan además las líneas en cero que comparten comprobante-origen
    /// con una ya aplicada o marcada (trazabilidad).
    /// </summary>
    public static List<ReglaLineaDTO> FiltrarAplicadas(IEnumerable<ReglaLineaDTO> lineas, bool pasaCero = false)
    {
        // A null sequence is treated as empty, so the method always returns a list and never
        // throws on a null input.
        List<ReglaLineaDTO> r = (lineas ?? Array.Empty<ReglaLineaDTO>()).ToList();
        if (!pasaCero)
        {
            // Recorte: nada en cero.
            return r.Where(l => l.Aplica != 0).ToList();
        }

        // Origenes marcados como aplicados (para mostrar aun las lineas en cero del mismo origen).
        var origenes = r
            .Where(l => CantidadAplicada(l) != 0 || l.OrigenMarcado)
            .Select(ClaveOrigen)
            .ToHashSet();
        // Without any applied or marked line sharing its origin, a zero line is still dropped even
        // when pasaCero is true.
        return r.Where(l => l.Aplica != 0 || origenes.Contains(ClaveOrigen(l))).ToList();
    }

    /// <summary>
    /// The origin key ignores case and surrounding spaces in Compro, so " pw2" and "PW2" count as
    /// the same origin.
    /// </summary>
    private static (string Compro, int Numero, int Asient) ClaveOrigen(ReglaLineaDTO l) =>
        ((l.Compro ?? string.Empty).Trim().ToUpperInvariant(), l.Numero, l.Asient);

    /// <summary>
    /// Cantidad a aplicar: viene precalculada desde la recon (<c>menoraplicar</c>),
    /// redondeada a 4 decimales.
    /// </summary>
    public static decimal CantidadAplicada(ReglaLineaDTO r) =>
        Math.Round(r.Aplica, 4, MidpointRounding.AwayFromZero);

    public static LineaCarritoConArticuloDTO CrearLinea(ReglaLineaDTO r, NoConCalculoOptions opts, LineaArticuloDTO? articuloSet = null)
    {
        // Rounded to 4 decimals away from zero: 2.00005 becomes 2.0001 and -2.00005 becomes
        // -2.0001.
        decimal cant = CantidadAplicada(r);

        // A catalog article passed in is overlaid in place and keeps any fields the rule leaves at
        // zero or blank.
        LineaArticuloDTO articulo = articuloSet != null
            ? OverlayArticulo(articuloSet, r, opts.DiscriminaIVA)
            : CrearArticuloDesdeRegla(r, opts.DiscriminaIVA);

        LineaCarritoConArticuloDTO linea = new()
        {
            Articulo = articulo,
            Cantidad = cant,
            CantidadMovStock = cant,
            Fecha = r.Fecent ?? DateTime.Now,
            NumintOrigen = r.Numint,
            CtrAsiOrigen = r.Numint == 0 && r.Reglon > 0 ? r.Asient : 0,
            CtrRegOrigen = r.Numint == 0 && r.Reglon > 0 ? r.Reglon : (short)0,
        };
        // Presentation must be set before the subtotal is calculated, so that the subtotal sees
        // the final units per pack and Presen.
        PresentacionLineaCalculo.DesdeRegla(linea, r, opts.UnidadColumnaPresentacion);

        NoConCalculoMotor.CalcSubTot(linea, opts);
        return linea;
    }

    public static List<LineaCarritoConArticuloDTO> Pasar(IEnumerable<ReglaLineaDTO> aplicadas, NoConCalculoOptions opts) =>
        aplicadas.Select(r => CrearLinea(r, opts)).ToList();

    /// <summary>
    /// Prefijo para obsolmedornes del comprobante destino.
    /// Por defecto concatena una linea por comprobante+numero de la recon: "PW2-001387 (A) / PW2-001512 (B)".
    /// Con <paramref name="noPasarObserva"/> devuelve el bloque "COMPRO-NUMERO" por comprobante origen sin repetidos.
    /// </summary>
    public static string ArmarObsolmedornPrefijo(IEnumerable<ReglaLineaDTO> aplicadas, bool noPasarObserva)
    {
        var partes = new List<string>();
        foreach (ReglaLineaDTO r in aplicadas)
        {
            var nro = (r.Nrocom ?? string.Empty).Trim();
            // With noPasarObserva the observation is never appended, so lines from the same
            // receipt collapse into one "COMPRO-NUMERO" entry.
            var parte = noPasarObserva
                ? $"{r.Compro}-{nro}"
                : string.IsNullOrWhiteSpace(r.Observ)
                    ? $"{r.Compro}-{nro}"
                    : $"{r.Compro}-{nro} ({r.Observ.Trim()})";
            // Duplicates are compared ignoring case, and the first spelling seen is kept;
            // insertion order is preserved.
            if (!string.IsNullOrWhiteSpace(parte) && !partes.Contains(parte, StringComparer.OrdinalIgnoreCase))
            {
                partes.Add(parte);
            }
        }
        return partes.Count > 0 ? string.Join(" / ", partes) : string.Empty;
    }

    /// <summary>
    /// Cabecera PW2 desde la primera línea de la recon: depósito, vendedor, nro. despacho y descuento
    /// general (<c>pordes</c>, o el <c>strdes</c> de cabecera si es numérico y <c>pordes</c> vino en cero).
    /// </summary>
    public static void CompletarCabecera(AplicarReglasResponse res, ReglaLineaDTO primera)
    {
        res.Deposito = primera.Deposi;
        res.Vendedor = primera.Vended;
        res.NroDespacho = string.IsNullOrWhiteSpace(primera.Nrodes) ? null : primera.Nrodes.Trim();
        res.Fecven = primera.Fecven;
        res.DescuentoGeneralPorcentaje = primera.PordesCab;
        res.StrdesGeneral = string.IsNullOrWhiteSpace(primera.StrdesCab) ? null : primera.StrdesCab.Trim();

        // The text discount is used only when the header percentage is 0 and the text parses as a
        // nonzero invariant number, for example "10.5" gives 10.5.
        if (res.DescuentoGeneralPorcentaje == 0 &&
            decimal.TryParse(primera.StrdesCab,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal descPorc) &&
            descPorc != 0)
        {
            res.DescuentoGeneralPorcentaje = descPorc;
        }
    }

    public static LineaArticuloDTO CrearArticuloDesdeRegla(ReglaLineaDTO r, bool discrimina)
    {
        LineaArticuloDTO art = new()
        {
            CodigoArticulo = (r.Codart ?? string.Empty).Trim(),
            DiscriminaIVA = discrimina,
        };
        return OverlayArticulo(art, r, discrimina);
    }

    /// <summary>
    /// Sobreescribe en el artículo los campos que trae la regla de la recon.
    /// </summary>
    public static LineaArticuloDTO OverlayArticulo(LineaArticuloDTO art, ReglaLineaDTO r, bool discrimina)
    {
        // Price is rounded to 6 decimals away from zero before it is stored and before the final
        // price is derived from it.
        decimal preuni = Math.Round(r.Preuni, 6, MidpointRounding.AwayFromZero);
        decimal iva = r.Iva;

        art.CodigoArticulo = string.IsNullOrWhiteSpace(art.CodigoArticulo)
            ? (r.Codart ?? string.Empty).Trim()
            : art.CodigoArticulo;
        art.Descripcion = string.IsNullOrWhiteSpace(r.Descri) ? art.Descripcion : r.Descri;
        art.PrecioUnitario = preuni;
        art.PorcentajeIVA = iva;
        art.Descuento = Math.Round(r.Descue, 6, MidpointRounding.AwayFromZero);
        art.StringDescuentos = string.IsNullOrWhiteSpace(r.Strdes) ? art.StringDescuentos : r.Strdes;
        art.DiscriminaIVA = discrimina;

        // Con neto (discrimina): PrecioUnitario sin IVA => PrecioFinal con IVA. Sin neto PrecioFinal = PrecioUnitario.
        art.PrecioFinal = discrimina
            ? Math.Round(preuni * (1 + iva / 100m), 6, MidpointRounding.AwayFromZero)
            : preuni;

        // A zero in the rule means "not provided", so the article keeps its own value instead of
        // being cleared.
        if (r.Cosrep != 0)
            art.CostoReposicion = r.Cosrep;

        if (r.Impint != 0)
            art.MontoImpInt = r.Impint;

        if (r.Lispre != 0)
            art.ListaPreciosUsada = r.Lispre;

        if (r.Comisi != 0)
            art.Comision = r.Comisi;

        if (r.Ubicar != 0)
            art.Ubicacion = r.Ubicar;

        // Unidad de venta: la de la regla (recon) si el articulo no trae una.
        if (art.Unidad == 0 && r.Unidad is > 0)
            art.Unidad = r.Unidad.Value;

        // Unidades de la presentacion: cantidad * unipre = cantventas de la linea.
        if (art.UnidadesPresentacion == 0 && r.Unipre is > 0m)
            art.UnidadesPresentacion = r.Unipre.Value;

        if (r.Stkdis != 0)
            art.StockDisponible = r.Stkdis;

        if (r.Stkfis != 0)
            art.StockFisico = r.Stkfis;

        return art;
    }
}
