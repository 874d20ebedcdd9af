using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El pie de la ficha CRM: la respuesta que Selrovik dejó en borrador (crm_borrador_respuesta) se
/// graba en el ticket a nombre del vendedor elegido, como agente humano del CRM.
/// </summary>
public static class CrmRespuestaSelrovikTools
{
    /// <summary>
    /// Manda el texto de la propuesta al ticket como el agente del CRM cuyo usuario de UserSecurity es
    /// el vendedor elegido. Las acciones sugeridas no se aplican: las toca el usuario.
    /// </summary>
    public static async Task<CrmEnvioMensajeResultado> ConfirmarAsync(CrmRespuestaPropuestaDTO propuesta, CancellationToken ct)
    {
        var contexto = new HttpContextAccessor().HttpContext
                       ?? throw new InvalidOperationException("La respuesta se confirma sólo desde un pedido del portal.");
        var alias = contexto.User.GetAlias();
        if (propuesta.TicketNumero <= 0)
            return new CrmEnvioMensajeResultado(false, "La propuesta no está anclada a un ticket.");

        using var db = contexto.RequestServices.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias);
        var agente = await db.Crm_Agentes.AsNoTracking()
            .Where(a => a.Usuario == (short)propuesta.CodigoVendedor)
            .Select(a => (int?)a.Numero)
            .FirstOrDefaultAsync(ct);
        if (agente is null)
            return new CrmEnvioMensajeResultado(false, "El vendedor elegido no es agente del CRM.");

        return await contexto.RequestServices.GetRequiredService<ICRMTicketsService>()
            .EnviarMensajeAgenteAsync(propuesta.TicketNumero, propuesta.Texto, agente.Value);
    }
}
