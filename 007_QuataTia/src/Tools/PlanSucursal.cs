using System.Linq;
using System.Text.RegularExpressions;

namespace QuataTia.Tools;

/// <summary>
/// Reglas para leer el nombre de la sucursal desde el concepto del plan de cuentas:
/// "CLI SG.(3723) Sucursal Campana".
/// </summary>
public static class PlanSucursal
{
    /// <summary>
    /// Only the first parenthesised group is used, and it cannot contain ')' or be empty.
    /// </summary>
    private static readonly Regex EntreParentesis = new(@"\(([^)]+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Una cuenta es de sucursal cuando su código de artículo contiene "SUC".
    /// </summary>
    public static bool EsSucursal(string? codart) =>
        (codart ?? "").Contains("SUC", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El paréntesis del concepto contiene o bien el nombre, o bien el código de artículo o
    /// un segmento que empieza con "SG."; en esos dos casos el nombre es lo que va después
    /// del paréntesis.
    /// </summary>
    public static string NombreDe(string? concep, string? codart)
    {
        // Missing text or no parentheses give an empty name, never null.
        if (string.IsNullOrWhiteSpace(concep)) return "";
        var m = EntreParentesis.Match(concep);
        if (!m.Success) return "";

        var dentro = m.Groups[1].Value.Trim();
        // "CLI SG.(3723) Sucursal Campana" with codart "3723" matches, so the name comes from
        // after the parenthesis; "(Campana)" returns "Campana".
        if (!dentro.Equals((codart ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            && !dentro.StartsWith("SG.", StringComparison.OrdinalIgnoreCase))
        {
            return dentro;
        }

        // El nombre aparece después del cierre del paréntesis
        // ("SUC SG.(3723) Sucursal Campana"); si no hay nada, queda vacío.
        return concep[(m.Index + m.Length)..].Trim();
    }

    /// <summary>
    /// Normaliza un texto para comparar: lo pasa a mayúsculas y conserva sólo las letras.
    /// </summary>
    public static string Normalizar(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? "" : new string(texto.ToUpperInvariant().Where(char.IsLetter).ToArray());
}
