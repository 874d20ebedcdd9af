using RalbeTia.Sdk.Permissions;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Qué tickets ve quien pregunta (las tools del agente): el alcance se arma una vez y se
/// reusa en cada control de visibilidad. Usa el tenant de la sesión.
/// </summary>
public partial interface ICRMTicketsService
{
    /// <summary>
    /// El alcance de tickets del usuario según el alcance de datos de su identidad. Vacío = ve
    /// todos los tickets.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> AlcanceDel(string usuario, AgentDataScope alcanceDatos, CancellationToken ct = default);

    /// <summary>Si el ticket existe y cae en el alcance.</summary>
    Task<bool> TicketEnAlcance(IReadOnlyDictionary<string, string>? alcance, int numero, CancellationToken ct = default);

    /// <summary>Las notas internas de los tickets pedidos que caen en el alcance, de la más nueva a la más vieja.</summary>
    Task<List<(int Ticket, string Texto)>> NotasAsync(IReadOnlyDictionary<string, string>? alcance, IReadOnlyCollection<int> numeros, CancellationToken ct = default);
}
