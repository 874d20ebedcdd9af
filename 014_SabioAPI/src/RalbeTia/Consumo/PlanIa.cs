using System.Globalization;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Las modalidades del plan de IA y las etiquetas donde se guardan.
/// </summary>
public static class PlanIa
{
    /// <summary>Sin cupo fijo.</summary>
    public const string Libre = "libre";

    /// <summary>Cupo por mes.</summary>
    public const string Fijo = "fijo";

    /// <summary>Cupo por recarga.</summary>
    public const string Prepago = "prepago";

    public const string EtiquetaPlan = "sabio_plan";

    /// <summary>La etiqueta con el tope en dólares tal como se guardaba antes.</summary>
    public const string EtiquetaTopeDeAntes = "sabio_tope_usd";

    /// <summary>
    /// La modalidad grabada en las etiquetas, sin espacios; nula si no hay o si el valor no es
    /// una modalidad.
    /// </summary>
    public static string? Grabada(IReadOnlyDictionary<string, string>? etiquetas)
    {
        // The value is trimmed before comparing, so " fijo " is accepted. The match is
        // case-sensitive, so "Fijo" gives null.
        if (etiquetas is null
            || !etiquetas.TryGetValue(EtiquetaPlan, out string? raiz)
            || !EsModalidad(raiz.Trim()))
        {
            return null;
        }

        return raiz.Trim();
    }

    public static bool EsModalidad(string? modalidad) =>
        modalidad is Libre or Fijo or Prepago;

    /// <summary>
    /// El tope en dólares de la etiqueta de antes, si se lee y es positivo.
    /// </summary>
    public static decimal? TopeDeAntes(IReadOnlyDictionary<string, string>? etiquetas) =>
        etiquetas is not null
        && etiquetas.TryGetValue(EtiquetaTopeDeAntes, out string? texto)
        && decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal tope)
        && tope > 0
            ? tope
            : null;
}
