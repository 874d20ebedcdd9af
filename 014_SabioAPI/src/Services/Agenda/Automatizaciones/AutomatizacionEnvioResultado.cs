namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Resultado del envío de una campaña.
/// <paramref name="Motivo"/> dice por qué no salió cuando <see cref="Destinatarios"/> está vacío;
/// <paramref name="PorWhatsApp"/> indica si además salió por WhatsApp y
/// <paramref name="FallaWhatsApp"/> por qué no salió por ese medio.
/// </summary>
public sealed record AutomatizacionEnvioResultado(string Motivo, IReadOnlyList<string> Destinatarios,
    bool PorWhatsApp = false, string? FallaWhatsApp = null);
