/*
 * Defines an exception that carries an HTTP status and a reason string beside its message, plus
 * immutable records whose only logic is the amount conversion in the limit record.
 */
using System.Net;

namespace SabioAPI.RalbeTia.Consumo;

public sealed class AnthropicAdminException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, and the status and reason are kept as read-only
    /// properties without any checks.
    /// </summary>
    public AnthropicAdminException(HttpStatusCode estado, string motivo, string mensaje) : base(mensaje)
    {
        Estado = estado;
        Motivo = motivo;
    }

    public HttpStatusCode Estado { get; }
    public string Motivo { get; }
}

public sealed record OrganizacionAnthropic(string Id, string Name);

public sealed record EspacioAnthropic(
    string Id,
    string Name,
    string? DisplayColor,
    DateTime CreatedAt,
    DateTime? ArchivedAt,
    Dictionary<string, string>? Tags);

public sealed record ClaveAnthropic(
    string Id,
    string Name,
    string PartialKeyHint,
    string Status,
    DateTime CreatedAt,
    ClaveAnthropic.Actor Principal,
    ClaveAnthropic.Alcance Scope)
{
    public sealed record Actor(string Type);
    public sealed record Alcance(string Type, string? WorkspaceId);
}

public sealed record LimiteAnthropic(
    string Id,
    string Amount,
    string Period,
    LimiteAnthropic.Alcance Scope)
{
    /// <summary>
    /// Parses Amount with invariant culture, so "1,250.5" reads as 1250.5, then divides by 100 to
    /// give 12.505. Text that fails to parse gives null rather than throwing.
    /// </summary>
    public decimal? Usd =>
        decimal.TryParse(Amount, System.Globalization.NumberStyles.Number,
                         System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v / 100m
            : null;

    public sealed record Alcance(string Type, string? WorkspaceId);
}
