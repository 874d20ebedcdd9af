using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using SabioAPI.Services.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lo que la agenda le dice al agente en cada turno: qué día y qué hora es en Argentina. El modelo
/// no sabe la fecha de hoy, y sin ella «mañana» o «el jueves» caen en cualquier día.
/// </summary>
public sealed class AgendaContextoTurno(IConfiguration configuration) : IAgentTurnContextProvider
{
    /// <summary>Sin la capacidad de la agenda, o con la agenda apagada para la empresa de la sesión,
    /// vuelve nulo.</summary>
    public Task<string?> GetAsync(AgentPrincipal principal, IReadOnlyCollection<string> grantedCapabilities,
        CancellationToken cancellationToken)
    {
        if (!grantedCapabilities.Contains("agent.agenda") || !AgendaService.Habilitada(configuration, principal.Alias))
        {
            return Task.FromResult<string?>(null);
        }

        return Task.FromResult<string?>("# Agenda\n\nAhora es " + AgendaToolComun.AhoraTexto()
            + " (hora de Argentina). Las fechas que dice el usuario («mañana», «el jueves», «el primero») "
            + "pasalas tal cual a las tools de la agenda: ellas las calculan contra hoy.");
    }
}
