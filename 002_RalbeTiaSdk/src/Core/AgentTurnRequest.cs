using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

public sealed class AgentTurnRequest
{
    /// <summary>
    /// Required members must be set at creation; the rest default to empty lists or null.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>Unique per logical turn.</summary>
    public required string TurnId { get; init; }

    /// <summary>Visible text of the turn.</summary>
    public required string Question { get; init; }

    /// <summary>Clave del botón que el usuario tocó en el turno anterior del perfil, si lo hubo.</summary>
    public string? BotonElegido { get; init; }

    /// <summary>Capability del principal inyectado por el host — inmutable durante el turno.</summary>
    public required AgentPrincipal Principal { get; init; }

    /// <summary>Optional snapshot of the screen context, NOT a source of truth.</summary>
    public AgentScreenContext? Screen { get; init; }

    /// <summary>Prior conversation (user/assistant alternation; tool rounds stay internal to the turn).</summary>
    public IReadOnlyList<ModelMessage> History { get; init; } = [];

    /// <summary>Aviso del host para este turno, si lo hay.</summary>
    public string? AvisoDelHost { get; init; }

    /// <summary>Attachments of the turn.</summary>
    public IReadOnlyList<AgentAttachment> Attachments { get; init; } = [];

    /// <summary>Bandeja de mensajes que el host asigna para este turno.</summary>
    public IBandejaDeMensajes? Bandeja { get; set; }

    /// <summary>MODO AUTÓNOMO (pulso): esta corrida NO es una conversación — no hay turno del usuario.</summary>
    public bool Autonomo { get; init; }

    /// <summary>Criterio de la corrida autónoma, si lo hay.</summary>
    public string? CriterioAutonomo { get; init; }
}
