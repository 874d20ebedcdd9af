namespace SabioAPI.RalbeTia;

/// <summary>
/// Lo que vale para un turno del agente (uno por scope): la empresa cuyos datos consulta, si no es la del token,
/// y el modelo de la central si el turno optó por él.
/// </summary>
public sealed class AgentTurnAliasScope
{
    /// <summary>Alias de la empresa que se consulta en este turno; vacío, la del token.</summary>
    public string? AliasConsulta { get; set; }

    /// <summary>El modelo de pago de la central; null, el de la empresa.</summary>
    public ModeloCentral? ModeloCentral { get; set; }
}
