/*
 * Registers the CRM HTTP endpoints and must be called once at startup with the built application.
 * Every route except media is added to one "crm" route group, so each inherits the
 * "RequireInterno" authorization policy and the "CRM" tag. Handlers receive services and route,
 * query or body values as parameters, resolved per request. The media route is mapped on the
 * application itself, outside the group, so it carries neither the group's prefix nor its policy.
 */
using QuataTia.DTOs.CRM;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.MinimalControllers.CRM;

public partial class CRMMinimalController
{
    /// <summary>
    /// Mapea los handlers del CRM de las piezas de este controlador. Las rutas de tickets, opciones,
    /// recordatorios, alertas, plantillas, media y agente son las que cada handler anota en su log; todo
    /// pide sesión interna, salvo la media, que se abre por URL firmada.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // A single instance serves every request for the handlers mapped through it; handlers
        // referenced without it are static.
        var c = new CRMMinimalController();
        // Anything added to this group gets the "crm" prefix and the internal-session policy, so a
        // route that must skip the policy cannot go here.
        var crm = app.MapGroup("crm").RequireAuthorization("RequireInterno").WithTags("CRM");

        // Estados comerciales
        crm.MapGet("estados-comerciales", ObtenerEstadosComerciales);
        crm.MapGet("estados-comerciales/{id:int}", ObtenerEstadoComercialPorId);
        crm.MapPost("estados-comerciales", CrearEstadoComercial);
        // Two handlers share the name ModificarEstadoComercial, and a bare method group cannot
        // pick between them, so the cast selects the one taking an int id, the request DTO and the
        // commercial-states service.
        crm.MapPut("estados-comerciales/{id:int}", (Func<int, ModificarEstadoComercialRequestDTO, ICRMEstadosComercialesService, Task<IResult>>)ModificarEstadoComercial);
        crm.MapDelete("estados-comerciales/{id:int}", EliminarEstadoComercial);

        // Casos de uso
        crm.MapPut("usecases/parame", ModificarUsecaseParame);
        crm.MapPut("usecases/config", ModificarUsecaseConfig);

        // Empresas del hub, equipos, mapa y sucursales
        crm.MapGet("empresas-hub", ListarEmpresasHub);
        crm.MapGet("equipos", ObtenerEquipos);
        crm.MapPut("equipos", ModificarEquipos);
        crm.MapGet("geo", ListarGeo);
        crm.MapGet("sucursales/{cuenta:int}", ObtenerSucursalesPorCuenta);
        // A literal "plan" segment after the int-constrained account keeps this route apart from
        // the plain account lookup.
        crm.MapGet("sucursales/{cuenta:int}/plan", c.ObtenerSucursalesDelPlan);
        crm.MapPut("sucursales", c.ModificarSucursal);

        // Expediente
        crm.MapPut("expediente/estado-comercial", (Func<ModificarEstadoComercialExpedienteRequestDTO, ICRMExpedienteService, Task<IResult>>)c.ModificarEstadoComercial);

        // Tarjeta de Selrovik
        crm.MapGet("selrovik/tarjetas/{id}", c.ObtenerTarjetaSelrovikMail);
        // The card id is an unconstrained string, so any segment text reaches the service.
        crm.MapPost("selrovik/tarjetas/{id}/ticket", c.CrearTicketSelrovikMail);
        crm.MapDelete("selrovik/tarjetas/{id}", c.DescartarTarjetaSelrovikMail);

        // Eventos
        crm.MapGet("eventos", c.ObtenerEventos);
        crm.MapGet("eventos/{id:int}", c.ObtenerEventoPorId);

        // Tickets
        crm.MapGet("tickets", c.ObtenerTodosTickets);
        crm.MapGet("tickets/sin-responder", c.ObtenerTicketsSinResponder);
        crm.MapGet("tickets/seguimiento", c.ObtenerTicketsSeguimiento);
        crm.MapGet("tickets/stats", c.ObtenerStats);
        // This route sits beside the ticket routes but is served from "dashboard/overview", not
        // under "tickets".
        crm.MapGet("dashboard/overview", c.ObtenerDashboardOverview);
        crm.MapPost("tickets", c.CrearTicket);
        crm.MapGet("tickets/{id:int}", c.ObtenerTicketDetalle);
        crm.MapPut("tickets/{id:int}", c.ActualizarTicketInfo);
        crm.MapDelete("tickets/{id:int}", c.EliminarTicket);
        crm.MapGet("tickets/{id:int}/mensajes", c.ObtenerMensajesTicket);
        crm.MapPost("tickets/{id:int}/mensajes", c.EnviarMensajeTicket);
        // The handler binds an uploaded file from a form, which would otherwise require an
        // antiforgery token; disabling the check lets the multipart post through with the session
        // alone.
        crm.MapPost("tickets/{id:int}/mensajes-media", c.EnviarMensajeTicketConMedia).DisableAntiforgery();
        crm.MapPut("tickets/{id:int}/estado", c.CambiarEstado);
        crm.MapPost("tickets/{id:int}/asignarme", c.AsignarmeTicket);
        crm.MapPost("tickets/{id:int}/delegar", c.DelegarTicket);
        crm.MapPost("tickets/{id:int}/posponer", c.PosponerTicket);
        // This shares its route with the postpone call above: POST postpones the ticket and DELETE
        // resumes it.
        crm.MapDelete("tickets/{id:int}/posponer", c.RetomarTicket);

        // Opciones de los tickets
        crm.MapGet("opciones/estados", c.ObtenerEstados);
        crm.MapGet("opciones/motivos", c.ObtenerMotivos);
        crm.MapGet("opciones/tipos-relacion", c.ObtenerTiposRelacion);
        crm.MapGet("opciones/agentes", c.ObtenerAgentes);

        // Recordatorios, alertas y plantillas
        crm.MapGet("recordatorios", c.ObtenerRecordatorios);
        crm.MapGet("alertas", c.ObtenerAlertas);
        crm.MapPost("alertas", c.GuardarAlerta);
        crm.MapPut("alertas/{id:int}/completar", c.CompletarAlerta);
        crm.MapDelete("alertas/{id:int}", c.EliminarAlerta);
        crm.MapGet("plantillas", c.ObtenerPlantillas);
        crm.MapPut("plantillas", c.GuardarPlantillas);

        // Contactos y cuentas
        crm.MapGet("ficha-contacto", c.ObtenerFichaContacto);
        crm.MapGet("cuentas/buscar", c.BuscarCuentasAgenda);
        crm.MapGet("empresas/{empresa:int}/contactos", c.ObtenerContactosDeEmpresa);
        crm.MapPost("contactos/vincular", c.VincularContacto);
        // This checks whether the current session user counts as a CRM agent.
        crm.MapGet("agente/validar", c.ValidarAgenteActual);

        // La media se abre desde la URL firmada (CrmMediaUrlSigner): sin sesión.
        app.MapGet("crm/media/{detalleId:int}", c.ObtenerMedia).AllowAnonymous().WithTags("CRM");
    }
}
