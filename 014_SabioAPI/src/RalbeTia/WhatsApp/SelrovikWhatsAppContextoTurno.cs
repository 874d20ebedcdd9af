using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Cuando el turno lo pidió un mensaje de WhatsApp (<see cref="SelrovikCanalTurno"/>), le dice al
/// agente por dónde va a leer la respuesta: sin portal, sin tarjetas ni figuras, y en texto corto.
/// </summary>
public sealed class SelrovikWhatsAppContextoTurno(SelrovikCanalTurno canal) : IAgentTurnContextProvider
{
    /// <summary>Nulo si el turno no vino por WhatsApp.</summary>
    public Task<string?> GetAsync(AgentPrincipal principal, IReadOnlyCollection<string> grantedCapabilities,
        CancellationToken cancellationToken)
    {
        if (!canal.WhatsApp)
        {
            return Task.FromResult<string?>(null);
        }

        return Task.FromResult<string?>("# Canal: WhatsApp\n\nEl usuario te escribe por WhatsApp y lee la respuesta " +
            "en el celular: no ve el portal, ni tarjetas, ni botones, ni figuras (los bloques sabio-view no llegan). " +
            "Contestá corto, en párrafos breves, sin tablas ni títulos; lo que en el portal sería una tarjeta, " +
            "contalo en una oración.");
    }
}
