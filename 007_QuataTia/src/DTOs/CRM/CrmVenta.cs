namespace QuataTia.DTOs.CRM;

/// <summary>
/// Una venta sobre un ticket, con su etapa del embudo y un monto.
/// La etapa es la suya y se mueve con el ticket.
/// </summary>
public static class CrmVenta
{
    /// <summary>
    /// The name the sales type is expected to have, for matching with EsTipoVentas.
    /// </summary>
    public const string NombreTipo = "Ventas";
    public const string NombreMotivo = "Consulta de venta";

    /// <summary>
    /// La que identifica al tipo de ventas, por el nombre y no por el número.
    /// Lleva "venta" y no lleva "post", así una "Ventas Post Venta" no se confunde.
    /// </summary>
    public static bool EsTipoVentas(string? nombre)
        => !string.IsNullOrWhiteSpace(nombre)
        && nombre.Contains("venta", StringComparison.OrdinalIgnoreCase)
        && !nombre.Contains("post", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order of the steps matters: Etapa walks forward from one step to the next with ++.
    /// </summary>
    public enum Paso { Cotizado, EsperandoPago, Pagado, Facturado }

    /// <summary>
    /// Returns the number of the first stage whose cleaned name starts with one of the step's
    /// synonyms, or null when none matches. Only Pagado searches past its own step: for Pagado it
    /// also tries Facturado.
    /// </summary>
    public static int? Etapa(IEnumerable<CrmEmbudoEtapaDTO> etapas, Paso paso)
    {
        // Materialised once because the loop can go over it twice.
        var lista = etapas.ToList();
        // Pagado: si el embudo no tiene esa etapa, 'Facturada' ya la dio por pagada.
        var hasta = paso == Paso.Pagado ? Paso.Facturado : paso;
        // For every step except Pagado, hasta equals paso, so this runs a single time.
        for (var p = paso; p <= hasta; p++)
        {
            var nombres = Nombres(p);
            var etapa = lista.FirstOrDefault(e => nombres.Any(n => Limpio(e.Nombre).StartsWith(n, StringComparison.OrdinalIgnoreCase)));
            if (etapa is not null)
                return etapa.Numero;
        }
        return null;
    }

    public static bool EsDelPaso(string? etapa, Paso paso)
    {
        var nombre = Limpio(etapa);
        return Nombres(paso).Any(n => nombre.StartsWith(n, StringComparison.OrdinalIgnoreCase));
    }

    // Cobrada: la etapa de pagado o la de facturado, porque una venta facturada ya está cobrada.
    public static bool Cobrada(string? etapa) => EsDelPaso(etapa, Paso.Pagado) || EsDelPaso(etapa, Paso.Facturado);

    // Sigue en curso lo que ni está en una etapa de cierre ni está cobrado.
    public static bool EnCurso(CrmEmbudoEtapaDTO etapa) => !etapa.Cierre && !Cobrada(etapa.Nombre);

    /// <summary>
    /// El embudo en el orden en que se avanza.
    /// </summary>
    public static readonly IReadOnlyList<string> EtapasPorDefecto = ["Nuevo", "Calificado", "Cotizado", "Esperando pago", "Pagado", "Facturado", "Perdido"];

    // El importe va con signo peso y punto cada tres dígitos; sin decimales si es redondo.
    public static string Plata(decimal importe)
        => "$ " + importe.ToString(importe == Math.Round(importe) ? "N0" : "N2", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));

    /// <summary>
    /// "Perdid" covers both "Perdido" and "Perdida".
    /// </summary>
    public static bool Perdida(string? etapa) => Limpio(etapa).StartsWith("Perdid", StringComparison.OrdinalIgnoreCase);

    public static bool Facturada(string? etapa) => EsDelPaso(etapa, Paso.Facturado);

    // "11- Pagado" cuenta como "Pagado": el número del principio ordena, no es parte del nombre.
    private static string Limpio(string? nombre)
    {
        // Skips leading digits, spaces, '-' and '.': "11- Pagado" becomes "Pagado".
        var v = (nombre ?? string.Empty).Trim();
        var i = 0;
        while (i < v.Length && (char.IsDigit(v[i]) || v[i] is ' ' or '-' or '.'))
            i++;
        // A name made up only of those characters (say "12") is returned as it was, not as an
        // empty string.
        return i > 0 && i < v.Length ? v[i..] : v;
    }

    // Sinónimos: un nombre renombrado no puede dejar a la venta fuera de la métrica.
    private static string[] Nombres(Paso paso) => paso switch
    {
        Paso.Cotizado => ["Cotizad", "Presupuestad"],
        Paso.EsperandoPago => ["Esperando pago", "Esperando el pago", "A cobrar"],
        Paso.Pagado => ["Pagad", "Cobrad"],
        _ => ["Facturad", "Vendid"]
    };
}
