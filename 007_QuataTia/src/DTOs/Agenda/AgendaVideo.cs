/*
 * Resolves free text naming a video platform to one of three known platforms, each with a key,
 * display name and new-meeting URL; input is trimmed and lowercased, then matched by key, name
 * substring or alias.
 */
namespace QuataTia.DTOs.Agenda;


public sealed record AgendaPlataformaVideo(string Clave, string Nombre, string Nueva);


public static class AgendaVideo
{
    public static readonly IReadOnlyList<AgendaPlataformaVideo> Plataformas =
    [
        new("meet", "Google Meet", "https://meet.google.com/new"),
        new("teams", "Microsoft Teams", "https://teams.microsoft.com/l/meeting/new"),
        new("zoom", "Zoom", "https://zoom.us/meeting/schedule"),
    ];

    // El mail guarda "Google Meet"; el cliente manda Meet. Sin esto no hay link.
    public static AgendaPlataformaVideo? Plataforma(string? texto)
    {
        var t = (texto ?? string.Empty).Trim().ToLowerInvariant();
        // Needed because every name contains the empty string, so blank input would otherwise
        // match Meet.
        if (t.Length == 0)
        {
            return null;
        }

        // The first match in list order wins: "Google Meet" becomes "google meet", a substring of
        // Meet's name.
        return Plataformas.FirstOrDefault(p =>
            p.Clave == t ||
            p.Nombre.Contains(t, StringComparison.OrdinalIgnoreCase) ||
            (t == "google" && p.Clave == "meet") ||
            ((t is "microsoft" or "ms teams") && p.Clave == "teams"));
    }
}
