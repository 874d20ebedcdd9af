/*
 * Helpers for the agent endpoints of this partial controller, in four groups that share no state
 * beyond constants. Conversation history is folded into a one-line-per-message summary before it
 * reaches the model. The screen the user has open and the files they attach are trimmed and mapped
 * into agent types, and Excel attachments are stored per alias, user and session. Permission
 * checks combine capability codes resolved by name, per-alias configuration and the supervisor
 * role. Dashboard card helpers decide whether a card runs as the caller or as sysamos inside a
 * playground demo, and GrabarCargaFacturaAsync takes an invoice draft through validation, order
 * building and saving, returning an Estado of "grabado", "confirmar", "revisar" or "error".
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Security.Claims;
using Comunes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Multimodal;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
    // El historial armado del RAG: cuántos mensajes entran enteros (los más
    // recientes), cuántos se resumen en un solo bloque, y el techo de
    // caracteres del resumen anterior.
    private const int MensajesEnteros = 24;
    /// <summary>
    /// Folding happens only in whole blocks of this size, so the split point moves in steps of 16
    /// and stays put until the history grows by another full block.
    /// </summary>
    private const int BloqueDeResumen = 16;
    /// <summary>
    /// Cap on the summary text, counting one separator per line; the newest summary lines are kept
    /// first and older ones are dropped once the cap would be reached.
    /// </summary>
    private const int MaxResumenAnterior = 6000;
    // Cuando lo vigente supera MensajesEnteros, los mensajes más viejos se
    // pliegan, en bloques enteros de BloqueDeResumen, a un resumen de una
    // línea por mensaje.
    private static List<ModelMessage> Compactar(List<ModelMessage> mensajes)
    {
        // Integer division rounds down to whole blocks: 60 messages give (60-24)/16 = 2, so 32 are
        // folded; 39 give 15/16 = 0 and the list comes back untouched. Any count below 24 also
        // gives zero or a negative value and returns the list unchanged.
        int plegable = (mensajes.Count - MensajesEnteros) / BloqueDeResumen * BloqueDeResumen;
        if (plegable <= 0)
        {
            return mensajes;
        }

        List<ModelMessage> viejos = mensajes.Take(plegable).ToList();
        List<string> lineas = new();
        // Tool results con JSON enorme (tablas, tableros) llegaban de a miles
        // y desplazaban el resumen de lo que se habló: se reescriben como líneas.
        foreach (ModelMessage m in viejos)
        {
            // Each old message is flattened to one line: blank lines, Markdown heading lines and
            // code-fence lines are dropped and the rest joined with spaces. Messages left empty by
            // this produce no line.
            string plano = string.Join(' ', m.PlainText().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith("```", StringComparison.Ordinal)));
            if (plano.Length == 0)
            {
                continue;
            }
            // User text keeps up to 260 characters and every other role 200, with an ellipsis
            // marking the cut; all non-user roles are labelled as Selrovik.
            int max = m.Role == ModelRole.User ? 260 : 200;
            lineas.Add((m.Role == ModelRole.User ? "- Usuario: " : "- Selrovik: ") + (plano.Length > max ? plano[..max] + "…" : plano));
        }
        List<string> cola = new();
        int tam = 0;
        // Walks backwards from the newest line and stops at the first line that would bring the
        // running size to 6000 or more, so the oldest lines are the ones lost. Inserting at index
        // 0 rebuilds cola in chronological order. The count in the notice is still viejos.Count,
        // which includes skipped and dropped lines.
        for (int i = lineas.Count - 1; i >= 0 && tam + lineas[i].Length < MaxResumenAnterior; i--)
        {
            tam += lineas[i].Length + 1;
            cola.Insert(0, lineas[i]);
        }
        List<ModelMessage> reemplazo = new()
        {
            ModelMessage.AvisoInterno(
                $"Lo que se habló antes en esta charla ({viejos.Count} mensajes, una línea cada uno; lo decidido sigue valiendo " +
                "salvo que el usuario lo cambie):\n" +
                string.Join('\n', cola)),
        };
        // The kept tail starts at the first user message after the split, so assistant or tool
        // messages between the split and that message are neither summarised nor kept. If the tail
        // has no user message at all, only the summary remains.
        reemplazo.AddRange(mensajes.Skip(plegable).SkipWhile(m => m.Role != ModelRole.User));
        return reemplazo;
    }

    // La planilla que el usuario tiene delante: el nombre de la cuadrícula
    // viva es lo que dice «esta columna», «ordenala» u «omití la primera
    // fila» — sin él el modelo preguntaba por el nombre del archivo.
    private static string? AvisoDeArchivoEnPantalla(string? nombre)
    {
        // A null or blank name gives null, so no notice is added.
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return null;
        }
        // Capped at 120 characters with line breaks turned into spaces. The « and » marks are
        // removed so the name cannot close the quotation around it in the notice.
        string limpio = Recortar(nombre, 120).Replace("«", string.Empty).Replace("»", string.Empty);
        return "El usuario tiene abierta en pantalla, al lado del chat, la planilla «" + limpio + "» y la ve cambiar en vivo. " +
               "Si pide un cambio sin nombrar un archivo (sacá esta columna, dejá sólo…, ordenalo, agregá…), es sobre esa planilla: " +
               "`editar_planilla` con `archivo` = ese nombre (o `generar_archivo` con `reemplaza` si hacen falta datos nuevos de la base). " +
               "No armes otro archivo ni le pidas que lo baje.";
    }

    private static AgentScreenContext? MapearPantalla(AgentPantallaActivaDTO? pantalla)
    {
        // A screen without a code is treated as no screen at all, whatever else it carries.
        if (pantalla is null || string.IsNullOrWhiteSpace(pantalla.Codigo))
        {
            return null;
        }
        // Parame is cut to 2000 characters plus an ellipsis, and Seleccion to 200 without one.
        // Unlike the other fields, these two only go through Trim, so their line breaks stay.
        string? parame = pantalla.Parame?.Trim();
        if (parame is { Length: > 2000 })
        {
            parame = parame[..2000] + "…";
        }
        string? seleccion = pantalla.Seleccion?.Trim();
        if (seleccion is { Length: > 200 })
        {
            seleccion = seleccion[..200];
        }
        // Code, label and form name go through Recortar at 40, 120 and 80 characters; blank
        // optional fields become null rather than empty strings.
        return new AgentScreenContext(
            Recortar(pantalla.Codigo, 40),
            string.IsNullOrWhiteSpace(pantalla.Label) ? null : Recortar(pantalla.Label, 120),
            string.IsNullOrWhiteSpace(pantalla.Formul) ? null : Recortar(pantalla.Formul, 80),
            string.IsNullOrWhiteSpace(parame) ? null : parame,
            string.IsNullOrWhiteSpace(seleccion) ? null : seleccion,
            PantallaFotoTexto.Armar(pantalla.Foto));
    }

    /// <summary>
    /// Trims and turns each line ending into a space before measuring, so max applies to the
    /// cleaned text: " ab\ncd " with max 3 becomes "ab cd" and then "ab ".
    /// </summary>
    private static string Recortar(string valor, int max)
    {
        string limpio = valor.Trim().ReplaceLineEndings(" ");
        return limpio.Length <= max ? limpio : limpio[..max];
    }

    /// <summary>
    /// Returns only the attachments the agent can interpret, in request order, up to the configured
    /// maximum; everything else is skipped without error.
    /// </summary>
    private static List<AgentAttachment> MapearAdjuntos(List<AgentAdjuntoDTO>? adjuntos, MultimodalOptions multimodal, Func<string, byte[]?> subido)
    {
        List<AgentAttachment> interpretables = new();
        // With multimodal support disabled, every attachment is ignored and an empty list is
        // returned.
        if (adjuntos is null || adjuntos.Count == 0 || !multimodal.Habilitado)
        {
            return interpretables;
        }

        // A MaxAdjuntos of zero or less still allows one attachment. The cap counts accepted
        // attachments only, so skipped entries do not use it up.
        int maximo = Math.Max(1, multimodal.MaxAdjuntos);
        foreach (AgentAdjuntoDTO adjunto in adjuntos)
        {
            if (interpretables.Count >= maximo)
            {
                break;
            }
            // An attachment needs either inline base64 content or an upload id; null entries and
            // entries with neither are skipped.
            if (adjunto is null || (string.IsNullOrWhiteSpace(adjunto.Base64Content) && string.IsNullOrWhiteSpace(adjunto.SubidaId)))
            {
                continue;
            }
            // Kinds that the interpreter cannot classify from the MIME type and file name are
            // dropped here.
            AgentAttachmentKind? kind = RalbeTiaAttachmentInterpreter.Clasificar(adjunto.MimeType, adjunto.FileName);
            if (kind is null)
            {
                continue;
            }
            // Missing names and MIME types get neutral defaults, so AgentAttachment always
            // receives non-blank values.
            string nombre = string.IsNullOrWhiteSpace(adjunto.FileName) ? "adjunto" : adjunto.FileName!.Trim();
            string mime = string.IsNullOrWhiteSpace(adjunto.MimeType) ? "application/octet-stream" : adjunto.MimeType!.Trim();
            // When both an upload id and inline content are present, the upload id wins. The
            // inline content is not used even if the upload is not found.
            if (!string.IsNullOrWhiteSpace(adjunto.SubidaId))
            {
                // Va por otra puerta porque puede pesar hasta el techo de una
                // subida grande: en el cuerpo se mandaría dos veces (el JSON
                // y el base64) y tropezaba con el límite de la puerta de este
                // endpoint.
                byte[]? datos = subido(adjunto.SubidaId.Trim());
                // The uploaded bytes are re-encoded as base64 so both sources yield the same
                // attachment shape; Subido records which path the attachment came from.
                if (datos is not null)
                {
                    interpretables.Add(new AgentAttachment(kind.Value, nombre, mime, Convert.ToBase64String(datos))
                    {
                        Subido = true,
                    });
                }
                // No está (caducó o es de otra charla): en silencio, como los
                // adjuntos que no dan para interpretar — la conversación de
                // texto no se cae por un adjunto perdido.
                continue;
            }
            // Reaching here means the upload id is blank, so the check above guarantees that
            // Base64Content is not blank.
            interpretables.Add(new AgentAttachment(kind.Value, nombre, mime, adjunto.Base64Content!));
        }
        return interpretables;
    }

    private static List<AgentAttachment> ConExcelRecordado(List<AgentAdjuntoDTO>? adjuntos, MultimodalOptions multimodal, ImportacionesExcelStore store, string alias, string usuario, string? sessionId, Func<string, byte[]?> subido)
    {
        // Only attachments that survived mapping, and therefore the cap, are stored. Each Excel
        // one is saved under alias, user and session id before the full list is returned.
        List<AgentAttachment> mapeados = MapearAdjuntos(adjuntos ?? new List<AgentAdjuntoDTO>(), multimodal, subido);
        foreach (AgentAttachment excel in mapeados.Where(a => a.Kind == AgentAttachmentKind.Excel))
        {
            store.Guardar(alias, usuario, sessionId, excel);
        }
        return mapeados;
    }

    private static bool PuedeAdministrar(HttpContext context, string alias)
    {
        // The decision depends on per-alias configuration and on whether the caller is a
        // supervisor; the rule itself lives in AdministracionPermitida.
        IConfiguration config = context.RequestServices.GetRequiredService<IConfiguration>();
        return RalbeTiaCapabilityCodes.AdministracionPermitida(config, alias, EsSupervisor(context));
    }

    private static bool EsSupervisor(HttpContext context)
    {
        // Supervisor means the InternoRoot role in the caller's claims.
        return context.User.IsInRole("InternoRoot");
    }

    // El supervisor pasa siempre, sin verificar el permiso.
    private static async Task<bool> PuedeUsuariosIAAsync(ISistemaConfigService sistemaConfig, string alias, HttpContext context)
    {
        // Mirar el padrón y sus permisos es del supervisor o de alguien a quien él se la dio.
        RalbeTiaCapabilityCodes.CodigoCapacidad? permiso = RalbeTiaCapabilityCodes.Resolver("agent.usuarios");
        // All three conditions must hold: the capability code resolves, administration is allowed
        // for the alias, and the caller is either a supervisor or holds the permission. Because ||
        // short-circuits, the permission store is queried only for non-supervisors.
        return permiso is not null && PuedeAdministrar(context, alias)
               && (EsSupervisor(context) || await sistemaConfig.TienePermisoAsync(alias, permiso.Codigo));
    }

    // Quién puede gestionar los comprobantes que grabó Selrovik.
    private static async Task<bool> PuedeComprobantesIAAsync(ISistemaConfigService sistemaConfig, string alias, HttpContext context)
    {
        // Same three-step check as PuedeUsuariosIAAsync, here for managing stored vouchers.
        RalbeTiaCapabilityCodes.CodigoCapacidad? permiso = RalbeTiaCapabilityCodes.Resolver("agent.comprobantes.gestion");
        return permiso is not null && PuedeAdministrar(context, alias)
               && (EsSupervisor(context) || await sistemaConfig.TienePermisoAsync(alias, permiso.Codigo));
    }

    private static async Task<bool> PuedeConfiguracionIAAsync(ISistemaConfigService sistemaConfig, string alias, HttpContext context)
    {
        // Same pattern again, for the agent configuration capability.
        RalbeTiaCapabilityCodes.CodigoCapacidad? permiso = RalbeTiaCapabilityCodes.Resolver("agent.configuracion");
        return permiso is not null && PuedeAdministrar(context, alias)
               && (EsSupervisor(context) || await sistemaConfig.TienePermisoAsync(alias, permiso.Codigo));
    }

    // El maestro de cuentas o el de vendedores: con cualquiera alcanza.
    private static async Task<bool> PuedeMaestrosIAAsync(ISistemaConfigService sistemaConfig, string alias)
    {
        // Unlike the checks above, there is no administration gate and no supervisor bypass. Codes
        // are tried in order, the first granted one returns true, and a code that does not resolve
        // is skipped.
        foreach (string codigo in new[] { "agent.cuentas", "agent.vendedores" })
        {
            RalbeTiaCapabilityCodes.CodigoCapacidad? permiso = RalbeTiaCapabilityCodes.Resolver(codigo);
            if (permiso is not null && await sistemaConfig.TienePermisoAsync(alias, permiso.Codigo))
            {
                return true;
            }
        }
        return false;
    }

    // Una tarjeta sin alias de destino queda en esta casa; una con alias de
    // destino se graba con el acceso cruzado (EscrituraCruzada).
    private static async Task<(string Codigo, string? AliasDestino, EscrituraCruzada.Prestamo? Prestamo, IResult? Error)> TarjetaTableroAsync(
        DuenoTarjeta d, RalbeTiaPropuestaStore propuestas, string id, CancellationToken ct)
    {
        // The stored proposal supplies the real code and the target alias. Without one, the id
        // itself is used as the code and the card stays local.
        TablerosSelrovik.Guardada? guardada = propuestas.Recuperar<TablerosSelrovik.Guardada>(d.Alias, d.Usuario, "tablero", id);
        string codigo = guardada?.Codigo ?? id;
        // Inside a playground demo the target alias is ignored, so demo cards always take the
        // local path below.
        string? aliasDestino = d.EnDemo ? null : guardada?.AliasDestino;
        if (string.IsNullOrWhiteSpace(aliasDestino))
        {
            return (codigo, null, null, null);
        }
        (EscrituraCruzada.Prestamo? prestamo, string? error) =
            await EscrituraCruzada.ParaGrabarAsync(d.Alias, aliasDestino, ct);
        // On error the caller gets a BadRequest with the message and no loan; on success the loan
        // is returned together with the code and target alias.
        return error is not null ? (codigo, aliasDestino, null, Results.BadRequest(new MensajeRespuestaGenericoDTO<string>(error))) : (codigo, aliasDestino, prestamo, null);
    }

    private static async Task<(TableroQuien? Quien, IResult? Error)> QuienDeLaTarjetaAsync(DuenoTarjeta d, string? aliasDestino)
    {
        ISistemaConfigService sistema = d.Servicios.GetRequiredService<ISistemaConfigService>();
        // For a local card the owner's own context is read. For a cross-company card the current
        // context from IHttpContextAccessor is used, falling back to the owner's context when
        // there is none.
        HttpContext? cabecera = aliasDestino is null ? d.Contexto : d.Servicios.GetRequiredService<IHttpContextAccessor>().HttpContext ?? d.Contexto;
        // If no identity can be built from the context, the result is Unauthorized before any
        // other check.
        TableroQuien? quien = await TableroQuien.DesdeHttpAsync(cabecera, sistema);

        if (quien is null)
        {
            return (null, Results.Unauthorized());
        }
        // The Tableros feature must be enabled in configuration for the alias resolved in quien.
        if (!FuncionesEmpresaHelper.Habilitada(d.Servicios.GetRequiredService<IConfiguration>(), "Tableros", quien.Alias))
        {
            return (null, Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Los tableros no están habilitados para esta empresa.")));
        }
        // Diseñar un tablero: del supervisor o de quien tiene la capacidad.
        if (!quien.PuedeDisenar)
        {
            // A user without design rights is upgraded through a with-copy when the agent.tableros
            // permission is granted; the original record is left unchanged.
            if (await sistema.TienePermisoAsync(quien.Alias, RalbeTiaCapabilityCodes.Resolver("agent.tableros")!.Codigo))
            {
                quien = quien with { PuedeDisenar = true };
            }
        }
        // A user who still cannot design gets a BadRequest, not a Forbid.
        return quien.PuedeDisenar ? (quien, null) : (null,
            Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Publicar un tablero es de quien los diseña (supervisor o «Diseñar tableros»).")));
    }

    // Sin demo, la tarjeta se maneja con el usuario que llama; armada en una
    // demo del playground, se maneja ahí como sysamos.
    private static async Task<IResult> ConTarjetaAsync(
        HttpContext context, string tipo, string id,
        Func<DuenoTarjeta, Task<IResult>> cuerpo)
    {
        // Alias comes from the claims and the user from the claim named User; if either is
        // missing, the request ends with Unauthorized.
        string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context)!;
        string? usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
        {
            return Results.Unauthorized();
        }

        // DemoDe tells whether this card was drafted inside a playground demo. Null means the card
        // belongs to the caller, and the body runs directly with EnDemo false.
        string? demo = context.RequestServices.GetRequiredService<RalbeTiaPropuestaStore>()
            .DemoDe(alias, usuario, tipo, id);
        if (demo is null)
        {
            return await cuerpo(new DuenoTarjeta(alias, usuario, context, context.RequestServices, false));
        }
        // Playground access is checked before the demo session is looked up.
        if (!await PuedePlaygroundAsync(context, alias))
        {
            return Results.Forbid();
        }
        IPlaygroundService sesiones = context.RequestServices.GetRequiredService<IPlaygroundService>();
        // A demo that is gone from the playground sessions gives NotFound with the demo's name.
        if (sesiones.Obtener(demo).Demo is null)
        {
            return Results.NotFound(new MensajeRespuestaGenericoDTO<string>("La demo «" + demo + "» ya no está: el borrador se armó ahí."));
        }
        PlaygroundOperador operador = context.RequestServices.GetRequiredService<PlaygroundOperador>();
        // Only the presence of the sysamos context is checked here. The body later gets its
        // HttpContext from the scoped services that ComoSeldetiaAsync provides.
        DefaultHttpContext? sysamos = await operador.ContextoAsync(demo, context.RequestAborted);
        if (sysamos is null)
        {
            return Results.NotFound(new MensajeRespuestaGenericoDTO<string>("La demo «" + demo + "» no tiene el usuario sysamos: no hay con quién abrir el borrador."));
        }
        // The body runs as user sysamos, with the demo name as alias and EnDemo true, so
        // TarjetaTableroAsync ignores any target alias. The request's abort token is passed
        // through.
        return await operador.ComoSeldetiaAsync(demo, sp =>
            cuerpo(new DuenoTarjeta(demo, "sysamos", sp.GetRequiredService<IHttpContextAccessor>().HttpContext, sp, true)),
            context.RequestAborted);
    }

    private static async Task<bool> PuedePlaygroundAsync(HttpContext context, string alias)
    {
        IConfiguration config = context.RequestServices.GetRequiredService<IConfiguration>();
        RalbeTiaCapabilityCodes.CodigoCapacidad? codigo = RalbeTiaCapabilityCodes.Resolver("agent.playground");
        // All three must hold: the capability code resolves, playground access is enabled for the
        // alias in configuration, and the alias holds the permission; there is no supervisor
        // bypass.
        return codigo is not null
               && PlaygroundAcceso.Habilitado(config, alias)
               && await context.RequestServices.GetRequiredService<ISistemaConfigService>()
                   .TienePermisoAsync(alias, codigo.Codigo);
    }

    private static async Task<bool> PuedeImportacionesIAAsync(ISistemaConfigService sistemaConfig, string alias)
    {
        RalbeTiaCapabilityCodes.CodigoCapacidad? permiso = RalbeTiaCapabilityCodes.Resolver("agent.importaciones");
        // A plain permission check, with no administration gate and no supervisor bypass.
        return permiso is not null && await sistemaConfig.TienePermisoAsync(alias, permiso.Codigo);
    }


    // Graba la factura por su clave; sin clave, sólo sirve si el borrador
    // trae una única factura (los remitos no cuentan).
    private static async Task<CargaFacturaGrabarResponse> GrabarCargaFacturaAsync(
        string id, CargaFacturaPreviewDTO propuesta, CargaFacturaGrabarRequest pedido,
        IPedidoDesdeBorradorVenComService armador, IGrabacionVenComPantallaService grabacion,
        Action guardarPropuesta)
    {
        // The main draft comes first, followed by any extra vouchers in Otras, so a key search
        // finds the main one first when keys repeat.
        List<CargaFacturaPreviewDTO> comprobantes = new() { propuesta };
        comprobantes.AddRange(propuesta.Otras ?? new List<CargaFacturaPreviewDTO>());

        string clavePedida = (pedido.Clave ?? string.Empty).Trim();
        CargaFacturaPreviewDTO? factura;
        if (clavePedida.Length == 0)
        {
            // Without a key, delivery notes are set aside. A single voucher is taken as it is, and
            // several are accepted only if exactly one invoice is among them. For example, an
            // invoice plus one delivery note picks the invoice, while two invoices ask the user to
            // choose.
            List<CargaFacturaPreviewDTO> facturas = comprobantes.Where(p => !EsRemitoDeCarga(p)).ToList();
            if (comprobantes.Count > 1 && facturas.Count != 1)
            {
                return RevisarCargaFactura("El borrador trae varios comprobantes: indicá cuál querés grabar.");
            }
            // If the only voucher is a delivery note, facturas is empty and propuesta is kept; the
            // delivery-note check below then rejects it.
            factura = facturas.Count == 1 ? facturas[0] : propuesta;
        }
        else
        {
            // Keys are matched against ClaveDeCargaFactura of each voucher, ignoring case.
            factura = comprobantes.FirstOrDefault(p => string.Equals(ClaveDeCargaFactura(p), clavePedida, StringComparison.OrdinalIgnoreCase));
            if (factura is null)
            {
                return RevisarCargaFactura("Esa factura no está en el borrador. Pedile a Selrovik que lo arme de nuevo.");
            }
        }
        // An invoice already saved returns its stored result again without calling the save
        // service.
        if (factura.Grabada)
        {
            return new CargaFacturaGrabarResponse
            {
                Estado = "grabado",
                Nrocom = factura.NrocomGrabado,
                NumeroAsiento = factura.AsientoGrabado,
                Total = factura.TotalGrabado,
            };
        }
        // The checks run in this order: failed reading, delivery note, already loaded, empty
        // draft. Each one returns "revisar" with a message for the user.
        if (!factura.Success)
        {
            return RevisarCargaFactura(string.IsNullOrWhiteSpace(factura.Error)
                ? "Este borrador no se pudo armar. Pedile a Selrovik que lo arme de nuevo."
                : "Este borrador no se pudo armar: " + factura.Error.Trim());
        }
        if (EsRemitoDeCarga(factura))
        {
            return RevisarCargaFactura("Este borrador es un remito, y los remitos todavía no se graban desde acá.");
        }
        if (factura.Lectura?.YaCargado ?? false)
        {
            return RevisarCargaFactura(factura.Lectura.AsientoExistente is > 0
                ? $"Esta factura ya está cargada (asiento {factura.Lectura.AsientoExistente})."
                : "Esta factura ya está cargada.");
        }
        if (factura.Draft is null)
        {
            return RevisarCargaFactura("El borrador llegó vacío. Pedile a Selrovik que lo arme de nuevo.");
        }

        PedidoDesdeBorradorVenCom armado;
        try
        {
            // ArmarAsync may ask for a confirmation instead of an order, or return neither with a
            // reason; both cases stop here before any save is attempted.
            armado = await armador.ArmarAsync(factura.Draft, factura.Lectura?.NombreProveedor, pedido.ClavesAutorizacion);
            if (armado.Confirmacion is not null)
            {
                return new CargaFacturaGrabarResponse { Estado = "confirmar", Confirmacion = armado.Confirmacion };
            }
            if (armado.Pedido is null)
            {
                return RevisarCargaFactura(string.IsNullOrWhiteSpace(armado.Motivo)
                    ? "El borrador no se pudo preparar para grabar. Pedile a Selrovik que lo revise."
                    : armado.Motivo);
            }
        }
        catch (Exception e)
        {
            // Un fallo al armar el pedido se avisa como lo que es, con el
            // detalle del error de la base.
            MyLogger.logger.Error(e, $"No se pudo armar el pedido de la factura del borrador {{Id}}", id);
            // Unlike a failed save below, a failure while building the order is not marked
            // uncertain, because the save service has not been called yet.
            return new CargaFacturaGrabarResponse
            {
                Estado = "error",
                Detalle = "No se pudo preparar la factura para grabar: " + ErrorBaseDatos.Describir(e),
            };
        }

        // The idempotency key is derived from the draft id and the invoice key, so repeated
        // attempts for the same invoice of the same draft carry the same key. The user's confirmed
        // warnings and authorization keys are copied onto the order.
        armado.Pedido.IdempotencyKey = ClaveIdempotenciaCargaFactura(id, ClaveDeCargaFactura(factura));
        armado.Pedido.AvisosConfirmados = pedido.AvisosConfirmados;
        armado.Pedido.ClavesAutorizacion = pedido.ClavesAutorizacion;

        GrabarVenComResponse grabado;
        try
        {
            grabado = await grabacion.GrabarAsync(armado.Pedido);
        }
        catch (Exception e)
        {
            MyLogger.logger.Error(e, $"No se pudo grabar la factura del borrador {{Id}}", id);
            return new CargaFacturaGrabarResponse
            {
                Estado = "error",
                Detalle = "No se pudo grabar: " + ErrorBaseDatos.Describir(e),
                // Pudo quedar algo armado: el usuario no repite a la ciega.
                ResultadoIncierto = true,
            };
        }

        // On success the invoice is marked saved, with its number, entry and total, inside the
        // proposal tree, and then guardarPropuesta persists it. If that persistence fails it is
        // only logged, and the response still reports "grabado".
        if (grabado.Success)
        {
            factura.Grabada = true;
            factura.NrocomGrabado = grabado.Nrocom;
            factura.AsientoGrabado = grabado.NumeroAsiento;
            factura.TotalGrabado = grabado.Total;
            try
            {
                guardarPropuesta();
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, $"La factura del borrador {{Id}} se grabó pero no se pudo anotar en la vista previa", id);
            }
            return new CargaFacturaGrabarResponse
            {
                Estado = "grabado",
                Nrocom = grabado.Nrocom,
                NumeroAsiento = grabado.NumeroAsiento,
                Total = grabado.Total,
                ContraComprobante = grabado.ContraComprobante,
            };
        }
        // A confirmation request from the save service goes back to the user as "confirmar".
        if (grabado.Confirmacion is not null)
        {
            return new CargaFacturaGrabarResponse { Estado = "confirmar", Confirmacion = grabado.Confirmacion };
        }
        // Any other rejection is an error. It is flagged uncertain when either ResultadoIncierto
        // or CaeAutorizadoSinGrabar is set on the save response.
        return new CargaFacturaGrabarResponse
        {
            Estado = "error",
            Detalle = DetalleDelRechazoDeGrabacion(grabado),
            ResultadoIncierto = grabado.ResultadoIncierto || grabado.CaeAutorizadoSinGrabar,
        };
    }

    /// <summary>
    /// Builds the "revisar" response; every caller of this method returns before the save service
    /// is called.
    /// </summary>
    private static CargaFacturaGrabarResponse RevisarCargaFactura(string motivo) =>
        new() { Estado = "revisar", Motivo = motivo };
}
