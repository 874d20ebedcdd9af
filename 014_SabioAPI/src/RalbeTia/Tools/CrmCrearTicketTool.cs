/*
 * Lets the agent turn a conversation into a CRM ticket, either left as a card in the portal chat
 * for the user to review or created at once. ExecuteAsync checks the caller's alias and reads the
 * arguments. It then resolves, in this order, the account, the motive and initial state, the
 * attending agent, the reporting contact and the attachments. Each lookup runs in a private helper
 * that opens its own database context for the alias. Everything ends up in a
 * SelrovikTicketRegistro saved through SelrovikTicketService, whose id ties the card to the later
 * creation. On WhatsApp, in MCP sessions and in background jobs that id goes straight to
 * CrearAsync; otherwise a frontend event paints the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Arma un ticket del CRM: en el portal queda en una tarjeta del chat para revisarlo y crearlo con
/// «Crear ticket»; en WhatsApp, en el MCP y en los trabajos de fondo se crea directamente.
/// </summary>
public sealed class CrmCrearTicketTool : IAgentTool
{
    public const string ToolName = "crm_crear_ticket";
    /// <summary>
    /// Configuration key holding the account number used for internal tickets; CuentaAsync only
    /// uses it when it is greater than zero and that account exists.
    /// </summary>
    private const string ClaveCuentaInterna = "Settings:SabioIA:WhatsApp:CuentaTicketsInternos";

    /// <summary>
    /// No database context is kept in a field: every helper creates one from dbFactory for the
    /// alias it is given and disposes it before returning.
    /// </summary>
    private readonly ICRMTicketsService crm;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly IHttpContextAccessor http;
    private readonly IConfiguration configuration;
    /// <summary>
    /// Only its WhatsApp flag is read, as one of the conditions that make ExecuteAsync create the
    /// ticket immediately instead of showing a card.
    /// </summary>
    private readonly SelrovikCanalTurno canal;
    /// <summary>
    /// Stores each card's registro under an id and later creates the real ticket from that id, both
    /// from a card and directly on channels without one.
    /// </summary>
    private readonly SelrovikTicketService tarjetas;

    public CrmCrearTicketTool(ICRMTicketsService tickets, ISabioDbContextFactory dbFactory,
        IHttpContextAccessor http, IConfiguration configuration, SelrovikCanalTurno canal,
        SelrovikTicketService tarjetas)
    {
        // The tickets service is kept as crm and is used only for the motive and initial-state
        // lookups.
        crm = tickets;
        this.dbFactory = dbFactory;
        this.http = http;
        this.configuration = configuration;
        this.canal = canal;
        this.tarjetas = tarjetas;
    }

    /// <summary>
    /// The description and schema are what the model sees when it decides to call the tool. Only
    /// titulo and descripcion are required by the schema; the other arguments are optional and each
    /// is trimmed in ExecuteAsync.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            $"Arma un ticket del CRM. SÓLO si el usuario lo pide explícitamente: \"creá / abrí / haceme un ticket\",\r\n" + $"\"anotalo como ticket\", \"ticket de mejora\". Nunca por iniciativa propia: que algo sea un problema, una idea o\r\n" + $"un pendiente NO es pedido de ticket (podés ofrecerlo en una línea). Única excepción: cuando las instrucciones\r\n" + $"de tu oficio mandan derivar al desarrollador algo que requiere programación (Playground: un cambio en una\r\n" + $"demo que no es configuración).\r\n\r\n" + $"En el portal queda en una tarjeta del chat: el usuario lo revisa, le suma fotos o archivos y lo crea con\r\n" + $"«Crear ticket». Las fotos o archivos que mandó en este mensaje van solos en la tarjeta.\r\n\r\n" + $"- titulo: corto, qué hay que hacer (\"Agenda: aviso también en el momento\").\r\n" + $"- descripcion: para el equipo, con TODO el detalle que sirva para resolverlo: lo que pidió, lo que\r\n  encontraste al investigar (tablas, procedimientos, comprobantes, números), la causa y el arreglo propuesto\r\n  si los tenés. Sin inventar.\r\n" + $"- mensaje: el primer mensaje del ticket, el que lee el equipo en el chat del CRM: escrito como lo mandaría\r\n  el cliente (primera persona, saludo corto), qué pasa y dónde, qué esperaba y los pasos si los dio. Claro y\r\n  prolijo, con párrafos cortos; sin inventar nada que no esté en la conversación.\r\n" + $"- tipo: como lo dijo (\"mejora\", \"error\", \"consulta\"…); se busca entre los motivos del CRM.\r\n" + $"- cliente: sólo si el ticket es de un cliente (\"mejora que pidió Vidriería Norte\"): nombre, nombre de fantasía, CUIT\r\n  o número de cuenta, con las palabras del usuario. Si estás mirando la base de otra empresa (el selector de\r\n  empresa), sin cliente va a esa empresa; si no, a la cuenta de la propia empresa. Si hay varios, preguntá\r\n  cuál con `elegir` y volvé a llamar con el número.\r\n" + $"- contacto: la persona del cliente que lo reporta, si se sabe (\"Marta Ruiz 3510000000\"): nombre y teléfono.\r\n  Al crearlo queda agendada en la empresa. En el chat del CRM, sin contacto, es la persona del ticket abierto.\r\n" + $"- asignar_a: sólo si pide que lo atienda otro agente (\"asignáselo a Lucía\"). Si no, lo atiende quien lo\r\n  pide (si es agente del CRM).",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "Título corto del ticket." },
                ["descripcion"] = new JsonObject { ["type"] = "string", ["description"] = "Para el equipo: todo el detalle (lo que pidió, lo que encontraste, causa y arreglo si los hay)." },
                ["mensaje"] = new JsonObject { ["type"] = "string", ["description"] = "Primer mensaje del ticket, redactado como lo mandaría el cliente." },
                ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "mejora, error, consulta… como lo dijo." },
                ["cliente"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre, nombre de fantasía, CUIT o número de cuenta del cliente, si el ticket es de uno." },
                ["contacto"] = new JsonObject { ["type"] = "string", ["description"] = "Persona del cliente que lo reporta: nombre y teléfono." },
                ["asignar_a"] = new JsonObject { ["type"] = "string", ["description"] = "Agente del CRM que lo atiende, si no es quien lo pide." },
            },
            ["required"] = new JsonArray("titulo", "descripcion")
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.crm.soporte",
        Grupo = GruposDeTools.Diagnostico,
        // El ticket siempre es de una empresa concreta.
        RequiereAlcanceEmpresa = true,
        // Se arma en cualquier canal atendido: también los tickets de WhatsApp que se crean al instante.
        Transversal = true,
        // Entradas/salidas acotadas y un tiempo máximo: defensivo ante una respuesta lenta o enorme.
        Limits = new ToolLimits(2000, 60),
    };

    /// <summary>
    /// Progress label for the call: a title that is non-blank after trimming is quoted, otherwise a
    /// generic label is shown.
    /// </summary>
    public string? DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "titulo")?.Trim() is { Length: > 0 } titulo
            ? $"Armando el ticket «{titulo}»"
            : "Armando el ticket";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The alias of the HTTP user selects the CRM database for every later lookup. When it is
        // blank or fails CrmWhatsAppCanal.EsAliasDelCanal, the tool stops and the error text
        // points the model to `ticket_a_sabio` instead.
        var alias = http.HttpContext?.User.GetAlias();
        if (string.IsNullOrWhiteSpace(alias) || !CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
        {
            return ToolResult.Error("Esta empresa no tiene una mesa de ayuda propia: acá no se abren tickets para sus clientes. Si lo que\r\nnecesita es que lo vea el equipo de Sabio, usá `ticket_a_sabio` (arma el pedido con lo que\r\nhablaron, para que lo revise y lo mande). Sin inventar teléfono, mail, web ni número de ticket.");
        }

        var titulo = ToolArguments.GetString(arguments, "titulo")?.Trim();
        var descripcion = ToolArguments.GetString(arguments, "descripcion")?.Trim();
        // The schema already requires both fields, but this check still rejects them when they are
        // missing or when they become empty after trimming whitespace.
        if (string.IsNullOrEmpty(titulo) || string.IsNullOrEmpty(descripcion))
        {
            return ToolResult.Error("Faltan el título y la descripción del ticket.");
        }

        var tipo = ToolArguments.GetString(arguments, "tipo")?.Trim();
        var cliente = ToolArguments.GetString(arguments, "cliente")?.Trim();
        var mensaje = ToolArguments.GetString(arguments, "mensaje")?.Trim();

        // Cuenta: el cliente como lo dijo; si miran otra empresa, la de ella (la búsqueda además acepta
        // CUIT, fantasía y número de cuenta). Sin uno ni otro, la cuenta interna propia.
        (int Numint, string Nombre, string? Error) cuenta;
        // The consulted company is read from the principal's AliasDatos database, not from alias,
        // and only while the principal is looking at another company.
        var consultada = context.Principal.ConsultaOtraEmpresa
            ? await EmpresaConsultadaAsync(context.Principal.AliasDatos, cancellationToken)
            : null;
        // A named cliente always wins. The consulted company's account is used only when cliente
        // is blank and a company was found. With neither, CuentaAsync gets a blank cliente and
        // falls back to the internal account.
        cuenta = string.IsNullOrWhiteSpace(cliente) && consultada is var c && c is not null
            ? await CuentaDeEmpresaAsync(alias, c.Value, cancellationToken)
            : await CuentaAsync(alias, cliente, cancellationToken);
        if (cuenta.Error is not null)
        {
            return ToolResult.Error(cuenta.Error);
        }

        // Motivo: el tipo como lo dijo; si no está entre los motivos, va delante del título.
        var (tipoRelacion, motivo, nombreMotivo, encontrado) = await CrmTicketComun.MotivoAsync(crm, alias, tipo);
        // An unmatched tipo is prefixed to the title with its first letter upper-cased, e.g. tipo
        // "mejora" and title "Aviso en agenda" give "Mejora: Aviso en agenda". The emptiness check
        // also keeps tipo[0] in range.
        if (!encontrado && !string.IsNullOrEmpty(tipo))
        {
            titulo = $"{char.ToUpper(tipo[0])}{tipo[1..]}: {titulo}";
        }

        // The initial state depends on the relation type returned with the motive, so it has to be
        // looked up after MotivoAsync.
        var estado = await CrmTicketComun.EstadoInicialAsync(crm, alias, tipoRelacion);

        // Agente: quien lo pide, o el agente que nombró en asignar_a.
        var (agenteQuePide, nombreQuienPide) = await AgenteAsync(alias, cancellationToken);
        var asignarA = ToolArguments.GetString(arguments, "asignar_a")?.Trim();
        (int Numero, string Nombre, string? Error) agente;
        // Without asignar_a the requester is the agent; a number of 0 from AgenteAsync means the
        // requester is not a CRM agent, which the summary reports.
        if (string.IsNullOrEmpty(asignarA))
        {
            agente = (agenteQuePide, nombreQuienPide, null);
        }
        else
        {
            // A named agent that cannot be resolved stops the whole call with that lookup's error,
            // so no card is saved.
            agente = await AgentePorNombreAsync(alias, asignarA, cancellationToken);
            if (agente.Error is not null)
            {
                return ToolResult.Error(agente.Error);
            }
        }

        // Contacto: nombre y teléfono de quien lo reporta; sin contacto, la persona del ticket en pantalla.
        var contacto = await ContactoAsync(alias, cuenta.Numint, ToolArguments.GetString(arguments, "contacto")?.Trim(),
            CrmAgentContexto.TicketDe(arguments, context.Screen), cancellationToken);

        // Archivos: los adjuntos de este mensaje, salvo los audios; se validan antes de armar la tarjeta.
        var archivos = context.Attachments
            .Where(a => a.Kind != AgentAttachmentKind.Audio && !string.IsNullOrEmpty(a.Base64Content))
            .Select(a => new SabioAPI.Services.CRM.SelrovikTicketArchivo
            {
                Id = Guid.NewGuid().ToString("N")[..8], Nombre = a.FileName, Tipo = a.MimeType,
                Base64 = a.Base64Content!, Bytes = SabioAPI.Services.CRM.SelrovikTicketService.Bytes(a.Base64Content!)
            })
            .ToList();
        // Audio attachments and ones without Base64 content are left out. Each kept file gets an
        // 8-character id from the first hex digits of a new Guid. All of them are validated before
        // anything is saved, so one invalid file stops the card.
        var error = SabioAPI.Services.CRM.SelrovikTicketService.ValidarArchivos(
            [.. archivos.Select(a => (a.Nombre, a.Tipo, a.Base64))]);
        if (error is not null)
        {
            return ToolResult.Error(error);
        }

        // Registro de la tarjeta: lo que se muestra en el chat y con lo que después se crea el ticket.
        var registro = new SabioAPI.Services.CRM.SelrovikTicketRegistro
        {
            Cuenta = cuenta.Numint,
            CuentaNombre = cuenta.Nombre,
            CuentaCuit = await CuitAsync(alias, cuenta.Numint, cancellationToken),
            Contacto = contacto,
            AgenteNumero = agente.Numero,
            AgenteNombre = agente.Nombre,
            ArmadoPor = nombreQuienPide ?? await NombreUsuarioAsync(alias, cancellationToken) ?? "Un usuario",
            Tiporelacion = tipoRelacion,
            Motivo = motivo,
            Tipo = encontrado ? nombreMotivo : null,
            EstadoInicial = estado,
            Titulo = titulo.Length > 200 ? titulo[..200] : titulo,
            Mensaje = mensaje ?? string.Empty,
            Descripcion = descripcion,
            EmpresaConsultada = consultada?.Nombre,
            Archivos = archivos,
        };
        // The registro saved here cuts the title to its first 200 characters (a 250-character
        // title keeps 200) and turns a missing mensaje into an empty string. ArmadoPor falls back
        // from the agent's name to the name of the UserId user, and then to a generic label. A
        // null id from Guardar ends the call with an error.
        var id = tarjetas.Guardar(registro);
        if (id is null)
        {
            return ToolResult.Error("No se pudo identificar la sesión para armar el ticket.");
        }

        // The summary is sent back to the model in both outcomes, so it only restates what was
        // resolved: account, motive, agent, contact and file names.
        var resumen = new System.Text.StringBuilder($"Para: {cuenta.Nombre}. Motivo: {nombreMotivo}.");
        resumen.Append(agente.Numero > 0 ? $" Lo atiende {agente.Nombre}." : " Sin una persona que lo atienda (quien lo pide no es agente del CRM).");
        if (contacto is not null)
        {
            // Agendado is false for a contact that is not yet among the account's contacts,
            // telling the model it will be added when the ticket is created.
            resumen.Append($" Lo reporta {contacto.Nombre}{(contacto.Agendado ? "" : " (se agenda en la empresa al crearlo)")}.");
        }
        if (archivos.Count > 0)
        {
            resumen.Append($" Archivos: {string.Join(", ", archivos.Select(a => a.Nombre))}.");
        }

        // En WhatsApp, en el MCP y en los trabajos de fondo no hay dónde mostrar la tarjeta: el ticket
        // se crea directamente y queda en el CRM.
        var sinTarjeta = canal.WhatsApp
            || context.Emitter.SessionId.StartsWith("mcp:", StringComparison.Ordinal)
            || TrabajoDeFondoTool.EsDeFondo(context);
        // The card is skipped when the channel is WhatsApp, when the session id starts with "mcp:"
        // (ordinal comparison), or when TrabajoDeFondoTool.EsDeFondo says the call runs in a
        // background job.
        if (sinTarjeta)
        {
            // Title, message and description are taken from the registro, so the direct creation
            // uses the same truncated title as a card would.
            var creado = await tarjetas.CrearAsync(id, new SelrovikTicketCrearRequestDTO
            {
                Titulo = registro.Titulo, Mensaje = registro.Mensaje, Descripcion = registro.Descripcion
            });
            // On success the ticket number and the service's Detalle are appended to the summary;
            // on failure the problem detail is returned, or a generic message when there is none.
            return creado.Success
                ? ToolResult.Ok($"Ticket #{creado.TicketNumero} creado: «{registro.Titulo}». {resumen} {creado.Detalle}")
                : ToolResult.Error(creado.Error?.Detail ?? "No se pudo crear el ticket.");
        }

        // Aviso a la pantalla: pinta la tarjeta para que el usuario la revise y la cree con «Crear ticket».
        await context.Emitter.EmitFactAsync(AgentEventType.CuentaPendiente, new Dictionary<string, object?>
        {
            ["tipo"] = "ticket",
            ["preparado"] = true,
            ["propuesta"] = id,
            ["cuentaDescripcion"] = registro.Titulo,
            ["cantidad"] = 1,
        }, cancellationToken, AgentEventAudience.Frontend);

        // The card id travels both in the CuentaPendiente event (as propuesta) and in the result
        // data under "tarjeta". The text tells the model the ticket is not created yet and how
        // short its reply should be.
        return ToolResult.Ok(
            $"Listo: el ticket «{registro.Titulo}» quedó en una tarjeta en el chat para que el usuario lo revise, le sume fotos o " +
            $"archivos, cambie el motivo si hace falta y lo cree con «Crear ticket». NO se creó todavía. {resumen}\n" +
            $"Tu respuesta: una línea que diga que lo tiene abajo para revisar y crear. No copies el texto: está en la tarjeta.",
            new Dictionary<string, object?> { ["tarjeta"] = id });
    }

    /// <summary>
    /// Cuenta del cliente: la búsqueda por nombre, nombre de fantasía, CUIT o número de cuenta; sin
    /// cliente, la cuenta interna configurada o la de la propia empresa.
    /// </summary>

    private async Task<(int Numint, string Nombre, string? Error)> CuentaAsync(string alias, string? cliente,
        CancellationToken ct)
    {
        // The search runs against the alias database and is passed true as its third argument.
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        if (!string.IsNullOrWhiteSpace(cliente))
        {
            var todos = await CrmCuentaBusqueda.BuscarAsync(db, cliente, true, ct);
            // Exact matches on normalized names beat partial ones. If a search for a name returns
            // three accounts and one normalized name equals the text, that single account is used
            // with no need to choose.
            var exactos = todos
                .Where(c => CrmTicketComun.Normalizar(c.Nombre) == CrmTicketComun.Normalizar(cliente)).ToList();
            var encontrados = exactos.Count > 0 ? exactos : todos;

            // Zero results and several results both end in an error text for the model. Several
            // results list at most 8 accounts with their numbers, so the model can ask with
            // `elegir` and call again with the number.
            return encontrados.Count switch
            {
                0 => (0, string.Empty, $"No encontré «{cliente}» por nombre, nombre de fantasía, CUIT ni número de cuenta. Preguntale cuál es (o creá el ticket sin cliente si lo pide)."),
                1 => (encontrados[0].Numint, encontrados[0].Nombre, null),
                _ => (0, string.Empty, $"Hay varios clientes para «{cliente}»: {string.Join("; ", encontrados.Take(8).Select(c => $"{c.Nombre} (cuenta {c.Numint})"))}. Preguntale cuál con `elegir` (id = número de cuenta) y volvé a llamar con ese número."),
            };
        }

        // A configured number that points to no existing account is ignored, and the lookup falls
        // through to the company-name match below.
        if (configuration.GetValue<int?>(ClaveCuentaInterna) is { } configurada && configurada > 0)
        {
            if (await db.Cuentas.AsNoTracking().Where(c => c.Numint == configurada).Select(c => c.Nombre)
                    .FirstOrDefaultAsync(ct) is { } nombreCfg)
            {
                return (configurada, nombreCfg, null);
            }
        }

        // Sin número configurado: la cuenta cuyo nombre es el de la propia empresa, sin la forma societaria.
        var propio = SinFormaSocietaria(await db.Empresas.AsNoTracking().Where(e => e.Numero == 1).Select(e => e.Nombre).FirstOrDefaultAsync(ct));
        // The own company is the Empresas row with Numero 1. Its name is upper-cased and stripped
        // of any legal-form suffix, then compared with each account name upper-cased; an empty
        // name skips the match.
        if (!string.IsNullOrEmpty(propio))
        {
            var cuentaPropia = await db.Cuentas.AsNoTracking()
                .Where(c => c.Nombre != null && c.Nombre.ToUpper() == propio)
                .Select(c => new { c.Numint, c.Nombre })
                .FirstOrDefaultAsync(ct);
            if (cuentaPropia is not null)
            {
                return (cuentaPropia.Numint, cuentaPropia.Nombre, null);
            }
        }

        // Reached when no cliente was given and neither the configured account nor the own-company
        // name produced an account.
        return (0, string.Empty, "No hay una cuenta de la propia empresa para los tickets internos (se configura en Settings:SabioIA:WhatsApp:CuentaTicketsInternos). Preguntale de qué cliente es.");
    }

    /// <summary>Empresa de la base con la que conversa el portal: nombre (y CUIT si la tiene).</summary>
    private async Task<(string Nombre, string? Cuit)?> EmpresaConsultadaAsync(string aliasDatos, CancellationToken ct)
    {
        // Opens the consulted company's own database, not the CRM alias, to read its identity.
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(aliasDatos);
        // The row with the lowest Numero is taken as that company.
        var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero)
            .Select(e => new { e.Nombre, e.Cuit })
            .FirstOrDefaultAsync(ct);
        // A company without a usable name yields null, which makes ExecuteAsync fall back to
        // CuentaAsync; the CUIT is trimmed and may stay null.
        return !string.IsNullOrWhiteSpace(empresa?.Nombre)
            ? (empresa.Nombre.Trim(), empresa.Cuit?.Trim())
            : null;
    }

    /// <summary>
    /// Cuenta de la empresa que se está mirando (modo consultivo): se busca primero por su CUIT y,
    /// si no aparece, por su nombre.
    /// </summary>
    private async Task<(int Numint, string Nombre, string? Error)> CuentaDeEmpresaAsync(
        string alias, (string Nombre, string? Cuit) empresa, CancellationToken ct)
    {
        // The CUIT goes through the same CuentaAsync search as a typed cliente and is only
        // accepted when it resolves to exactly one account.
        if (!string.IsNullOrWhiteSpace(empresa.Cuit))
        {
            var porCuit = await CuentaAsync(alias, empresa.Cuit, ct);
            if (porCuit.Error is null)
            {
                return porCuit;
            }
        }

        var porNombre = await CuentaAsync(alias, empresa.Nombre, ct);
        // If neither search resolves, the search's own message is replaced by one that names the
        // consulted company.
        return porNombre.Error is null
            ? porNombre
            : (0, string.Empty,
                $"No encontré en el CRM la cuenta de {empresa.Nombre} (la empresa que estás mirando). " +
                "Preguntale de qué cliente es.");
    }

    private async Task<string?> NombreUsuarioAsync(string alias, CancellationToken ct)
    {
        // A missing UserId claim, or one that does not fit in a short, gives null, and ArmadoPor
        // moves on to its generic label.
        if (!short.TryParse(http.HttpContext?.User.FindFirst("UserId")?.Value, out var usuario))
        {
            return null;
        }

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        var nombre = await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario).Select(u => u.Nombre)
            .FirstOrDefaultAsync(ct);
        // Blank names are treated as absent so the generic label can apply.
        return string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim();
    }

    /// <summary>CUIT de la cuenta, para mostrarlo en la tarjeta.</summary>
    private async Task<string?> CuitAsync(string alias, int cuenta, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // Used only for the card display; a blank CUIT becomes null.
        var cuit = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Cuit)
            .FirstOrDefaultAsync(ct);
        return string.IsNullOrWhiteSpace(cuit) ? null : cuit.Trim();
    }

    /// <summary>
    /// La persona del cliente que reporta el ticket, buscada entre los contactos de la cuenta por
    /// teléfono o por nombre; si no está, queda para agendarla al crear el ticket. Sin texto, la
    /// persona del ticket en pantalla (<paramref name="ticketEnPantalla"/>).
    /// </summary>
    private async Task<SelrovikTicketContactoDTO?> ContactoAsync(string alias, int cuenta,
        string? texto, int? ticketEnPantalla, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // Contacts are rows in Cuentas linked to the account through Crm_Contactos. Each is loaded
        // as (number, name, phone, mobile), and the mobile is preferred over the phone whenever
        // one is shown.
        var personas = await db.Crm_Contactos.AsNoTracking()
            .Where(k => k.Cuenta == cuenta)
            .Join(db.Cuentas.AsNoTracking(), k => k.Contacto, p => p.Numint, (k, p) => p)
            .Select(p => new ValueTuple<int, string?, string?, string?>(p.Numint, p.Nombre, p.Telefo, p.Movil))
            .ToListAsync(ct);
        // With no text, the account of the ticket on screen is looked up, if any. A match among
        // the account's contacts is marked as already added. Otherwise a placeholder contact is
        // returned that will be added when the ticket is created.
        if (texto is not { Length: > 0 })
        {
            // Sin contacto, la persona del ticket que está en pantalla.
            if (ticketEnPantalla is { } pantalla
                && await db.Crm_Relaciones.AsNoTracking().Where(t => t.Numero == pantalla)
                    .Select(t => new { Cliente = t.Cuenta })
                    .FirstOrDefaultAsync(ct) is { Cliente: { } cliente })
            {
                // FirstOrDefault on a value tuple returns a tuple whose number is 0 when nothing
                // matches, which is why a number greater than 0 is what marks a match here and
                // below.
                var persona = personas.FirstOrDefault(p => p.Item1 == cliente);
                return persona.Item1 > 0
                    ? new SelrovikTicketContactoDTO { Numint = persona.Item1, Nombre = persona.Item2 ?? "—", Telefono = persona.Item4 ?? persona.Item3, Agendado = true }
                    : new SelrovikTicketContactoDTO { Nombre = "Contacto del cliente", Telefono = null, Agendado = false };
            }
            return null;
        }

        // The text matches a contact when either its mobile or its phone is the same number
        // according to CrmTicketComun.MismoTelefono.
        bool MismoTelefono(ValueTuple<int, string?, string?, string?> c) =>
            CrmTicketComun.MismoTelefono(c.Item4, texto) || CrmTicketComun.MismoTelefono(c.Item3, texto);
        if (personas.FirstOrDefault(MismoTelefono) is { Item1: > 0 } porTelefono)
        {
            return new SelrovikTicketContactoDTO
            {
                Numint = porTelefono.Item1, Nombre = porTelefono.Item2 ?? "—", Telefono = porTelefono.Item4 ?? porTelefono.Item3, Agendado = true
            };
        }

        // Por nombre, entre los contactos de la cuenta.
        var telefono = new string(texto.Where(char.IsAsciiDigit).ToArray());
        // Only text carrying at least 8 ASCII digits goes on. For example, "Ana 0123456789" yields
        // the digits "0123456789" (10 digits). Shorter text that matched no phone returns null.
        if (telefono.Length >= 8)
        {
            var buscado = CrmTicketComun.Normalizar(texto);
            // The whole normalized text must be contained in a contact's normalized name for that
            // contact to be reused.
            if (personas.FirstOrDefault(c => CrmTicketComun.Normalizar(c.Item2).Contains(buscado))
                is { Item1: > 0 } porNombre)
            {
                return new SelrovikTicketContactoDTO
                {
                    Numint = porNombre.Item1, Nombre = porNombre.Item2 ?? "—", Telefono = porNombre.Item4 ?? porNombre.Item3, Agendado = true
                };
            }

            // An unmatched contact keeps the full text as its name and only the extracted digits
            // as its phone, and is marked to be added when the ticket is created.
            return new SelrovikTicketContactoDTO { Nombre = texto, Telefono = telefono, Agendado = false };
        }

        return null;
    }

    /// <summary>Persona del CRM por nombre, para cuando el ticket se lo asigna a otra.</summary>

    private async Task<(int Numero, string Nombre, string? Error)> AgentePorNombreAsync(string alias, string nombre,
        CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // The context is disposed when this method returns, so the shared lookup has to finish
        // inside it.
        return await CrmTicketComun.AgentePorNombreAsync(db, nombre, ct);
    }

    private async Task<(int Numero, string? Nombre)> AgenteAsync(string alias, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // The requester is resolved from the current HTTP context; the resulting number is 0 when
        // the requester is not a CRM agent.
        return await CrmTicketComun.AgenteDeQuienPideAsync(db, http.HttpContext, ct);
    }

    /// <summary>«EJEMPLO S.R.L.» → «EJEMPLO»; si no termina en forma societaria, el nombre tal cual.</summary>
    private static string? SinFormaSocietaria(string? nombre)
    {
        // Null becomes an empty string, and the result is always trimmed and upper-cased with
        // invariant rules, which is why CuentaAsync compares it with upper-cased account names.
        var n = (nombre ?? string.Empty).Trim().ToUpperInvariant();
        // Only the first suffix that matches is removed. For example, "ACME SAS" becomes "ACME",
        // and a name ending in two forms keeps the earlier one.
        foreach (var forma in new[] { " S.R.L.", " SRL", " S.A.S.", " SAS", " S.A.", " SA" })
        {
            if (n.EndsWith(forma, StringComparison.Ordinal))
            {
                return n[..^forma.Length].Trim();
            }
        }

        // A name with no listed suffix is returned upper-cased but otherwise unchanged.
        return n;
    }
}
