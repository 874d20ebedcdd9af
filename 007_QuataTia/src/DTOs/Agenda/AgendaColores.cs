namespace QuataTia.DTOs.Agenda;

/// <summary>
/// Los colores de un evento de Agenda. Paleta y Nombres van en el mismo orden: el agente
/// traduce «ámbar» a su índice y de ahí al hex.
/// </summary>
public static class AgendaColores
{
    public static readonly string[] Paleta =
    {
        "#4f46e5", "#0284c7", "#059669", "#c79100", "#db2777",
        "#7c3aed", "#ea580c", "#0d9488", "#dc2626", "#475569"
    };

    public static readonly string[] Nombres =
    {
        "Índigo", "Cielo", "Esmeralda", "Ámbar", "Rosa",
        "Violeta", "Naranja", "Turquesa", "Rojo", "Pizarra"
    };

    /// <summary>El color de la paleta que trae el texto (con o sin #), o null si no es uno de ellos.</summary>
    public static string? Valido(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        var hex = color.Trim();
        if (!hex.StartsWith('#')) hex = "#" + hex;
        return Array.Find(Paleta, c => string.Equals(c, hex, StringComparison.OrdinalIgnoreCase));
    }

    public static string AlAzar() => Paleta[Random.Shared.Next(Paleta.Length)];

    /// <summary>El color del evento; sin uno válido, uno fijo según su número.</summary>
    public static string DelEvento(AgendaItemDTO item) =>
        Valido(item.Color) ?? Paleta[Math.Abs(item.Numero % Paleta.Length)];
}
