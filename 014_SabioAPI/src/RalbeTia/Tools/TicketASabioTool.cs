/*
 * Builds a support request for the Sabio team out of the current agent conversation: the chat
 * transcript, the log of what the agent checked, the screen it is on, and the attached files.
 * ExecuteAsync first rules out Sabio's own company, companies switched off in configuration, demo
 * databases, and companies without an 11-digit CUIT. It then reads the company and user from that
 * company's database, validates the attachments, and stores a ticket record through the ticket
 * service. On WhatsApp, MCP, or background sessions the stored card is sent right away. Otherwise
 * an ActionPrepared event puts the card in the chat, where the user reviews it and sends it.
 * Charla and Revision are static helpers that flatten the history and tool log into length-capped
 * text.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.RalbeTia.WhatsApp;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Providers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Avisos al equipo de Sabio desde Selrovik: la charla completa, lo que se revisó, la pantalla y las fotos. Para
    /// cuando algo lo tiene que ver Sabio (una configuración, un error del sistema, una función que falta): el
    /// pedido sale con todo eso armado, cada vez. En el chat llega como un ticket para revisar y mandar; por el
    /// puente (WhatsApp o MCP), directo.
    /// </summary>
    public sealed class TicketASabioTool : IAgentTool
    {
        private readonly ISabioDbContextFactory _dbFactory; private readonly IHttpContextAccessor _http; private readonly IConfiguration _configuration;
        private readonly SelrovikCanalTurno _canal; private readonly SelrovikTicketService _tarjetas; private readonly SoporteSabioService _soporte;

        public const string ToolName = "ticket_a_sabio";
        /// <summary>
        /// Character cap for the transcript. Charla keeps only the newest part when the text is
        /// longer, so the most recent exchange always survives.
        /// </summary>
        private const int MaxCharla = 24000;
        private const int MaxRevision = 12000;
        /// <summary>
        /// Revision searches each history message for this exact text, ordinal and case-sensitive.
        /// Everything after the line that contains it is taken as the log of earlier turns.
        /// </summary>
        private const string MarcaBitacora = "Lo que hiciste en los turnos anteriores de esta charla";

        public TicketASabioTool(ISabioDbContextFactory dbFactory, IHttpContextAccessor http, IConfiguration configuration,
            SelrovikCanalTurno canal, SelrovikTicketService tarjetas, SoporteSabioService soporte)
        {
            _dbFactory = dbFactory; _http = http; _configuration = configuration; _canal = canal; _tarjetas = tarjetas; _soporte = soporte;
        }

        /// <summary>
        /// The description and schema are what the model reads to decide when and how to call the
        /// tool. All three arguments are required strings, and results are capped at 2000
        /// characters with a 120-second timeout.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = ToolName,
            Description =
                "Arma un pedido para el equipo de Sabio (el proveedor del sistema) con todo lo que hablaron: la charla, lo que\r\n" +
                "revisaste, la pantalla y las fotos que mandó. Llega a Sabio como un ticket.\r\n\r\n" +
                "Cuándo: cuando te cruzás con algo que el usuario no puede resolver solo y lo tiene que ver Sabio: una\r\n" +
                "configuración que sólo cambia Sabio, algo que parece un error del sistema, una función que todavía no existe.\r\n" +
                "Primero OFRECELO en una línea (\"Esto lo tiene que ver el equipo de Sabio. ¿Querés que se lo mande con todo\r\n" +
                "lo que vimos?\") y llamala sólo cuando diga que sí, o cuando él mismo pida reclamarle o escribirle a Sabio. Con\r\n" +
                "tacto: no digas \"error del sistema\" si no está confirmado (\"parece que\", \"lo tiene que revisar Sabio\"). No lo\r\n" +
                "ofrezcas por algo que el usuario resuelve en el sistema: ahí, decile cómo.\r\n\r\n" +
                "- titulo: corto, qué pasa (\"Factura A: no toma la percepción de IIBB\").\r\n" +
                "- mensaje: como lo escribiría el usuario a Sabio, en primera persona y con un saludo corto: qué pasa, dónde, qué\r\n" +
                "  esperaba y desde cuándo, si lo dijo. Claro y prolijo, en párrafos cortos.\r\n" +
                "- descripcion: para el equipo de Sabio, con todo lo que sirve para resolverlo: lo que revisaste (tablas,\r\n" +
                "  comprobantes, configuración, números), lo que encontraste, la causa probable y qué haría falta. Sin inventar.\r\n" +
                "La charla y lo que revisaste ya van solos: no los copies en la descripción. Las fotos que mandó en este mensaje\r\n" +
                "van solas en la tarjeta.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "Título corto: qué pasa." },
                    ["mensaje"] = new JsonObject { ["type"] = "string", ["description"] = "El pedido como lo escribiría el usuario a Sabio." },
                    ["descripcion"] = new JsonObject { ["type"] = "string", ["description"] = "Para el equipo de Sabio: lo revisado, lo encontrado, la causa probable." }
                },
                ["required"] = new JsonArray { "titulo", "mensaje", "descripcion" }
            },
            Category = ToolCategory.Write,
            RequiereAlcanceEmpresa = true,
            Transversal = true, 
            Limits = new ToolLimits(MaxResultChars: 2000, TimeoutSeconds: 120)
        };

        public string DescribeCall(JsonElement arguments) => "Armando el pedido para Sabio";

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            string alias = context.Principal.Alias;
            // The company whose alias matches the CRM alias, compared case-insensitively, is Sabio
            // itself, so it is sent to the CRM ticket tool instead.
            if (string.Equals(alias, _soporte.AliasCrm, StringComparison.OrdinalIgnoreCase))
                return ToolResult.Error("Esta es la empresa de Sabio: para abrir un ticket usá `crm_crear_ticket`.");
            // The per-company flag defaults to true when the key is missing, so only an explicit
            // false blocks the request.
            if (!_configuration.GetValue($"Settings:SabioIA:Empresas:{alias}:TicketsASabio", true))
                return ToolResult.Error("Esta empresa no le manda pedidos a Sabio desde Selrovik: decile que escriba al soporte de Sabio por WhatsApp o por mail, con lo que vieron.");

            var titulo = arguments.GetString("titulo")?.Trim();
            var mensaje = arguments.GetString("mensaje")?.Trim();
            var descripcion = arguments.GetString("descripcion")?.Trim();
            // A title is mandatory, plus at least one of the two texts. For example, an empty
            // mensaje with a non-empty descripcion still passes.
            if (string.IsNullOrEmpty(titulo) || (string.IsNullOrEmpty(mensaje) && string.IsNullOrEmpty(descripcion)))
                return ToolResult.Error("Faltan el título y de qué se trata.");

            await using var db = _dbFactory.CreateDbContext(alias);
            if (SabioAPI.Services.Playground.BasesDemo.EsDemo(db)) return ToolResult.Error("Es una demo: desde acá no se le mandan pedidos a Sabio.");
            // When there are several company rows, the one with the lowest Numero is used.
            var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => new { e.Nombre, e.Cuit }).FirstOrDefaultAsync(cancellationToken);
            // Only the digits are kept for the length check, so "30-12345678-9" becomes
            // "30123456789", which has 11 digits and passes. The request itself carries the stored
            // CUIT, only trimmed.
            var cuit = new string((empresa?.Cuit ?? string.Empty).Where(char.IsDigit).ToArray());
            if (empresa == null || cuit.Length != 11)
                return ToolResult.Error("La empresa no tiene el CUIT cargado y sin él Sabio no la reconoce: decile que escriba al soporte de Sabio por WhatsApp o por mail, con lo que vieron.");

            // If the claim is missing or does not parse, numeroUsuario stays 0. The lookup then
            // usually finds nothing, and the name falls back to the principal's user below.
            short.TryParse(_http.HttpContext?.User.FindFirst("UserId")?.Value, out var numeroUsuario);
            var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Numero == numeroUsuario)
                .Select(u => new { u.Nombre, u.Login, u.Email }).FirstOrDefaultAsync(cancellationToken);
            // Links and attachments without base64 content are dropped. Each remaining file gets
            // an 8-character id taken from the hex form of a new GUID.
            var archivos = context.Attachments
                .Where(a => a.Kind != global::RalbeTia.Sdk.Multimodal.AgentAttachmentKind.Enlace && !string.IsNullOrEmpty(a.Base64Content))
                .Select(a => new SelrovikTicketArchivo { Id = Guid.NewGuid().ToString("N")[..8], Nombre = a.FileName, Tipo = a.MimeType, Base64 = a.Base64Content, Bytes = SelrovikTicketService.Bytes(a.Base64Content) })
                .ToList();
            // ValidarArchivos returns an error message, or null when the files are acceptable. Any
            // message ends the call before anything is stored.
            var ticket = SelrovikTicketService.ValidarArchivos([.. archivos.Select(a => (a.Nombre, a.Tipo, a.Base64))]);
            if (ticket != null) return ToolResult.Error(ticket);

            // The title is cut to its first 200 characters.
            var registro = new SelrovikTicketRegistro
            {
                CuentaNombre = "Sabio · soporte",
                Titulo = titulo.Length > 200 ? titulo[..200] : titulo,
                Mensaje = mensaje ?? string.Empty,
                Descripcion = descripcion ?? string.Empty,
                Archivos = archivos,
                Sabio = new QuataTia.DTOs.CRM.SoporteSabioPedidoDTO
                {
                    Cuit = empresa.Cuit.Trim(),
                    Empresa = (empresa.Nombre ?? alias).Trim(),
                    Alias = alias,
                    UsuarioNombre = (usuario?.Nombre ?? context.Principal.Usuario).Trim(),
                    UsuarioLogin = usuario?.Login?.Trim(),
                    UsuarioMail = string.IsNullOrWhiteSpace(usuario?.Email) ? null : usuario!.Email.Trim(),
                    Charla = Charla(context),
                    Revision = Revision(context),
                    Pantalla = context.Screen is { } pantalla ? string.Join(" · ", new[] { pantalla.Label, pantalla.Codigo }.Where(t => !string.IsNullOrWhiteSpace(t))) : null
                }
            };
         
            // The record is stored first in every case, because both the direct send and the chat
            // card work from the returned card. A null result is reported as an unidentified
            // session.
            var tarjeta = _tarjetas.Guardar(registro);
            if (tarjeta == null) return ToolResult.Error("No se pudo identificar la sesión para armar el pedido.");

            // Fuera de un usuario a la vista no hay tarjeta que confirmar: el pedido sale derecho, como lo hace el
            // puente.
            var porFondo = _canal.WhatsApp || context.Emitter.SessionId.StartsWith("mcp:", StringComparison.Ordinal)
                || TrabajoDeFondoTool.EsDeFondo(context);
            // No user is watching in these sessions, so the request is created immediately with
            // the same title, message and description as the record.
            if (porFondo)
            {
                var creado = await _tarjetas.CrearAsync(tarjeta, new QuataTia.DTOs.CRM.SelrovikTicketCrearRequestDTO
                {
                    Titulo = registro.Titulo, Mensaje = registro.Mensaje, Descripcion = registro.Descripcion
                });
                // On failure the service's error detail is passed back when it has one, and
                // otherwise a generic message.
                return creado.Success ? ToolResult.Ok($"Mandado: {creado.Detalle}")
                    : ToolResult.Error(creado.Error?.Detail ?? "No se pudo mandar el pedido a Sabio.");
            }
            // The event carries the stored card as the proposal, with the title as its caption and
            // a count of one.
            await context.Emitter.EmitFactAsync(global::RalbeTia.Sdk.Events.AgentEventType.ActionPrepared,
                new Dictionary<string, object?> { ["tipo"] = "ticket", ["preparado"] = true, ["propuesta"] = tarjeta, ["cuentaDescripcion"] = registro.Titulo, ["cantidad"] = 1 },
                cancellationToken: cancellationToken);
            // The text tells the model the request has not been sent yet and how to answer. The
            // card also goes back in the result data.
            return ToolResult.Ok($"Listo: el pedido para Sabio («{registro.Titulo}») quedó en una tarjeta en el chat, con la charla y lo que revisaste; el usuario lo revisa, le suma fotos si quiere y lo manda con «Mandar a Sabio». NO se mandó todavía.\nTu respuesta: una línea que diga que lo tiene abajo para revisar y mandar. No copies el texto: está en la tarjeta.",
                new Dictionary<string, object?> { ["tarjeta"] = tarjeta });
        }

        /// <summary>La charla entera, como la conversó con el agente: el pedido tiene que llegar a Sabio con todo el contexto.</summary>
        private static string? Charla(ToolExecutionContext context)
        {
            // Every history message is written as a labeled paragraph: user messages as "Usuario:"
            // and all other roles as "Selrovik:".
            var transcripto = new StringBuilder();
            foreach (var mensaje in context.Historial)
            {
                var texto = mensaje.PlainText().Trim();
                // Empty messages and internal system notes are skipped. The note prefix is trimmed
                // before matching because the message text is trimmed too, so a prefix ending in a
                // newline could never match.
                if (texto.Length == 0 || texto.StartsWith("[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la pregunta del usuario.]\n".Trim(), StringComparison.Ordinal)) continue;
                transcripto.Append(mensaje.Role == ModelRole.User ? "Usuario: " : "Selrovik: ").Append(texto).Append("\n\n");
            }
            // The current user message, when present, is added as the last line.
            if (!string.IsNullOrWhiteSpace(context.MensajeUsuario))
                transcripto.Append("Usuario: ").Append(context.MensajeUsuario.Trim()).Append('\n');
            var charla = transcripto.ToString().Trim();
            if (charla.Length == 0) return null;
            // Text over MaxCharla is cut from the front. For example, 30000 characters become "…"
            // followed by the last 24000.
            return charla.Length > MaxCharla ? "…" + charla[^MaxCharla..] : charla;
        }

        /// <summary>
        /// Lo que el agente revisó: las bitácoras de los turnos anteriores más el registro tal cual queda al final
        /// del turno, que incluye las corridas de este.
        /// </summary>
        private static string? Revision(ToolExecutionContext context)
        {
            var revision = new StringBuilder();
            foreach (var mensaje in context.Historial)
            {
                var texto = mensaje.PlainText();
                var ancla = texto.IndexOf(MarcaBitacora, StringComparison.Ordinal);
                if (ancla < 0) continue;
                // Only the text after the marker's line is kept. If the marker sits on the last
                // line with no newline after it, that message adds nothing.
                var fin = texto.IndexOf('\n', ancla);
                if (fin > 0) revision.Append(texto[(fin + 1)..].Trim()).Append('\n');
            }
            // A missing log is treated as empty, so only the history part counts.
            foreach (var entrada in context.Registro?.Snapshot() ?? Array.Empty<ToolLogEntry>())
            {
                // Entries from this tool itself are skipped, so earlier ticket calls do not end up
                // inside the request.
                if (entrada.Tool == ToolName) continue;
                // Each result is cut to 600 characters plus an ellipsis, and its newlines become
                // spaces so every log entry stays on one line.
                var resultado = entrada.Result.Length > 600 ? entrada.Result[..600] + "…" : entrada.Result;
                revision.Append("\n- ").Append(entrada.Tool).Append(entrada.IsError ? " (error)" : string.Empty)
                        .Append(": ").Append(resultado.Replace('\n', ' '));
            }
            var trabajo = revision.ToString().Trim();
            // Same front truncation as the transcript, capped at 12000 characters. Null means
            // neither the history nor the log had anything to report.
            return trabajo.Length == 0 ? null : (trabajo.Length > MaxRevision ? "…" + trabajo[^MaxRevision..] : trabajo);
        }
    }
}
