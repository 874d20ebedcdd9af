namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Las variantes de los artículos del ERP: cómo se ordenan sus códigos, qué comparten sus
/// descripciones y cómo se limpian los nombres y valores que se comparan.
/// </summary>
public static class TiendanubeVariantes
{
    /// <summary>El código tal como se ordenan las variantes: sin los espacios con que lo rellena el ERP.</summary>
    public static string Orden(string codigo) => codigo?.Trim() ?? string.Empty;

    /// <summary>
    /// Cuántas palabras del comienzo comparten todas las descripciones, sin distinguir mayúsculas:
    /// "Café Molido" y "Café Grano" comparten una.
    /// </summary>
    public static int PalabrasComunes(List<string[]> palabras)
    {
        int comunes = 0;
        while (palabras.Count > 0 && palabras.All(p => p.Length > comunes
                   && string.Equals(p[comunes], palabras[0][comunes], StringComparison.OrdinalIgnoreCase)))
        {
            comunes++;
        }
        return comunes;
    }

    /// <summary>Recorta un texto: vacío o solo espacios cuenta como ningún texto (<c>null</c>).</summary>
    public static string? Limpio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
