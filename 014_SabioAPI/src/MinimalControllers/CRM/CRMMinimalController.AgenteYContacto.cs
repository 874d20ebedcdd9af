/*
 * Two CRM endpoint handlers: one reports whether the current user is a registered CRM agent, the
 * other links a contact to an existing or newly named account. Both hand the work to the tickets
 * service and turn its outcome into an HTTP result. After linking, the chat is tied to the contact
 * under the user's alias and the WhatsApp inbox is told of the account change. Failures are logged
 * and answered with 400.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SabioAPI.MinimalControllers.CRM
{
    public partial class CRMMinimalController
    {
        /// <summary>
        /// Both outcomes are sent with status 200, and the valido flag tells the caller whether the
        /// user is an agent.
        /// </summary>
        public async Task<IResult> ValidarAgenteActual(
            ICRMTicketsService service,
            IHttpContextAccessor httpCtx)
        {
            try
            {
                var userId = httpCtx.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;
                var alias = httpCtx.HttpContext?.User?.GetAlias();
                var agente = await service.ValidarAgenteActualAsync();
                
                if (agente is null)
                {
                    return Results.Json(new { valido = false, mensaje = "No estás registrado como agente CRM." }, statusCode: 200);
                }

                return Results.Ok(new { valido = true, agenteNumero = agente.AgenteNumero, agenteNombre = agente.AgenteNombre });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[CRM-API] GET /crm/agente/validar");
                // Any failure gives 400 with the exception message appended.
                return Results.BadRequest("Error al validar agente: " + ex.Message);
            }
        }

        public async Task<IResult> VincularContacto(
            [FromBody] VincularContactoEmpresaRequestDTO dto,
            ICRMTicketsService service,
            IVinculoChatCuentaStore vinculos,
            IBandejaWhatsAppService bandeja,
            IHttpContextAccessor httpCtx)
        {
            if (dto is null)
                return Results.BadRequest(new { ok = false, error = "Falta el pedido de agendar." });
            // One of these is required: a positive existing account number or a non-blank new
            // account name. For example, EmpresaNumint 0 with a blank name is rejected before the
            // service is called.
            if (dto.EmpresaNumint <= 0 && string.IsNullOrWhiteSpace(dto.NombreNuevaCuenta))
                return Results.BadRequest(new { ok = false, error = "Elegí una cuenta existente o el nombre para crearla." });

            try
            {
                // Returns the linked contact's number, which the response and the chat link below
                // both use.
                var contactoNumint = await service.VincularContactoAEmpresaAsync(
                    dto.ContactoNumint, dto.EmpresaNumint, dto.Telefono, dto.NombreContacto,
                    dto.NombreNuevaCuenta, null);

                // El chat queda como cliente de la cuenta elegida.
                var alias = httpCtx.HttpContext?.User.GetAlias();
                // The link and the inbox notice need a chat id, an alias and a positive contact
                // number. Without them the response still reports success.
                if (!string.IsNullOrWhiteSpace(dto.ChatId) && !string.IsNullOrWhiteSpace(alias) && contactoNumint > 0)
                {
                    vinculos.Vincular(alias, dto.ChatId, contactoNumint);
                    bandeja.AvisarCambioDeCuenta(alias, contactoNumint);
                }

                return Results.Ok(new { ok = true, contactoNumint, empresaNumint = dto.EmpresaNumint });
            }
            catch (System.InvalidOperationException ex)
            {
                // InvalidOperationException messages go to the client unchanged and are logged as
                // warnings. Other exceptions are logged as errors and get a generic message.
                MyLogger.logger.Warning(ex, "[CRM-API] POST /crm/contactos/vincular");
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[CRM-API] POST /crm/contactos/vincular");
                return Results.BadRequest(new { ok = false, error = "No se pudo agendar el contacto. Probá de nuevo." });
            }
        }
    }
}
