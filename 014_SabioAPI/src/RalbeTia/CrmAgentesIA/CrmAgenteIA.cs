using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.RalbeTia.Conversacional;
using SabioAPI.SabioIA.Services.Empresas;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsAppIA;
using SabioDbContext;

namespace SabioAPI.RalbeTia.CrmAgentesIA;

/// <summary>El resultado de un turno del agente, para llevarlo a la nota que deja en el chat.</summary>
/// <param name="Texto">lo que responde, con todas las vueltas ya hechas.</param>
/// <param name="Fallo">el agente no corrió o el turno falló.</param>
/// <param name="Usd">lo que costó el turno.</param>
/// <param name="Herramientas">qué tocó, para que se vea qué hizo.</param>
/// <param name="PasoAPersona">el agente pasó el caso a una persona; el que toma el siguiente
/// mensaje es otro.</param>
/// <param name="AtendidoHasta">hasta qué mensaje del cliente el agente ya atendió.</param>
/// <param name="Fallas">cosas incompletas o sospechosas que encontró mientras trabajaba.</param>
/// <param name="PresupuestosDia">los presupuestos del agente en el día en la empresa.</param>
/// <param name="LinksDia">los links de MercadoPago del agente en el día en la empresa.</param>
public sealed record CrmAgenteIARespuesta(
    string Texto,
    bool Fallo,
    decimal Usd,
    IReadOnlyList<string> Herramientas,
    bool PasoAPersona,
    DateTime? AtendidoHasta,
    IReadOnlyList<string> Fallas,
    int PresupuestosDia,
    int LinksDia)
{
    /// <summary>El agente no corre en esta empresa. El que atiende sigue siendo el de siempre.</summary>
    public static CrmAgenteIARespuesta NoCorre() =>
        new(string.Empty, true, 0m, Array.Empty<string>(), false, null, Array.Empty<string>(), 0, 0);
}

/// <summary>
/// El agente del CRM: corre el turno conversacional desde la bandeja del CRM con el usuario del agente
/// y responde el chat.
/// </summary>
public sealed class CrmAgenteIA
{
    private readonly MercadoLibreOperador _operador;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IaEmpresaConfig _iaEmpresas;
    private readonly IOptions<RalbeTiaOptions> _opciones;
    private readonly IAgentTurnMetricsStore _metricas;
    private readonly IConfiguration _configuracion;
    private readonly CupoIa _cupo;

    public CrmAgenteIA(
        MercadoLibreOperador operador,
        ISabioDbContextFactory dbFactory,
        IaEmpresaConfig iaEmpresas,
        IOptions<RalbeTiaOptions> opciones,
        IAgentTurnMetricsStore metricas,
        IConfiguration configuracion,
        CupoIa cupo)
    {
        _operador = operador;
        _dbFactory = dbFactory;
        _iaEmpresas = iaEmpresas;
        _opciones = opciones;
        _metricas = metricas;
        _configuracion = configuracion;
        _cupo = cupo;
    }

    /// <summary>
    /// Si el agente del CRM de esta empresa puede responder solo: la IA de agentes está prendida y hay
    /// con qué correrla, y el usuario del agente pasa el filtro de usuarios y no es supervisor.
    /// </summary>
    public async Task<bool> PuedeAtenderAsync(string alias, CrmAgenteIADTO agente, CancellationToken ct)
    {
        // Sin con qué correrlo, no responde solo aunque el interruptor esté prendido.
        if (ModeloDe(alias, agente) is null) return false;

        // Each call opens and disposes its own context for the company's alias.
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        Boolean apto = await db.Usuarios.AsNoTracking()
            .AnyAsync(u => u.Numero == agente.Usuario && u.Habili != true && u.Esroot != true, ct);

        // Un agente automático con un usuario que no pasa el filtro no hace nada.
        if (!apto)
            MyLogger.logger.Warning(
                "Agentes del CRM: el usuario {Usuario} del agente {Agente} de {Alias} no está habilitado o es supervisor",
                agente.Usuario, agente.Nombre, alias);
        return apto;
    }

    /// <summary>
    /// Con qué modelo corre: el que el agente eligió si esta empresa tiene clave para él; si no, el
    /// primero de los baratos para el que tenga clave.
    /// </summary>
    private String? ModeloDe(String alias, CrmAgenteIADTO agente)
    {
        var opciones = this._iaEmpresas.Agents(alias, this._opciones.Value);

        // If the agents AI is off or has no API key, there is no model at all, whatever the agent
        // chose.
        if (!opciones.Enabled || !opciones.HasConfiguredApiKey()) return null;
        // A model the agent chose is used only when this company has a key for it. Otherwise the
        // first entry of ModelosBaratos with a key wins, so the order of that array sets the
        // preference. The result is null when no model qualifies.
        return !string.IsNullOrWhiteSpace(agente.Modelo) && opciones.TieneClavePara(agente.Modelo)
            ? agente.Modelo
            : ModelosBaratos.FirstOrDefault(opciones.TieneClavePara);
    }

    /// <summary>
    /// Atiende un turno: arma el principal con el usuario del agente, le pasa la conversación y corre
    /// el turno con las herramientas de ese propósito. Va dentro del usuario del agente, así lo que
    /// haga queda hecho por él.
    /// </summary>
    /// <remarks>
    /// <paramref name="atendidoHasta"/> recuerda hasta qué mensaje del cliente el agente ya atendió.
    /// Si no hay nada nuevo que atender, no devuelve respuesta.
    /// </remarks>
    public async Task<CrmAgenteIARespuesta> AtenderAsync(
        String alias,
        CrmAgenteIADTO agente,
        ChatBandejaDTO chat,
        Int32 ticket,
        DateTime? atendidoHasta,
        Int32 presupuestosDia,
        Int32 linksDia,
        CancellationToken ct)
    {
        // PuedeAtenderAsync already checks that there is a model. Calling ModeloDe again here
        // binds the model name that the turn uses.
        if (!await PuedeAtenderAsync(alias, agente, ct) || ModeloDe(alias, agente) is not { } modelo)
            return CrmAgenteIARespuesta.NoCorre();

        // Everything inside runs as the agent's user, so whatever the tools do is recorded under
        // that user.
        return await _operador.ComoUsuarioAsync(alias, agente.Usuario, async alcance =>
        {
            IServiceProvider sp = alcance.UsarEmpresaIA(alias);
            List<MensajeChatDTO> mensajes = await sp.GetRequiredService<ICRMTicketsService>()
                .ObtenerMensajesAsync(ticket);

            (List<WiaMensajeDTO> historial, String nuevo, DateTime? hasta) =
                Conversacion(mensajes, atendidoHasta);
            if (String.IsNullOrWhiteSpace(nuevo))
                return null;   // no hay nada nuevo que atender

            var turno = sp.GetRequiredService<CrmAgenteIATurno>();
            turno.Alias = alias;
            turno.Agente = agente;
            turno.Ticket = ticket;
            turno.Cuenta = chat.CuentaNumint;
            turno.Agendado = chat.ContactoAgendado;
            turno.PresupuestosDia = presupuestosDia;
            turno.LinksDia = linksDia;

            // Both filters apply together: a tool has to belong to the agent's purpose, must not
            // be switched off, and in "sugiere" mode must not be in the Mit category.
            var herramientas = sp.GetServices<ICrmAgenteIAHerramienta>()
                // Solo las del menú de este propósito y que el agente tenga prendidas.
                .Where(h => h.Propositos.Contains(agente.Proposito)
                    && !agente.HerramientasApagadas.Contains(h.Clave))
                // En modo "sugiere" quedan fuera las de esa categoría.
                .Where(h => agente.Modo != "sugiere"
                    || h.Descriptor.Category != ToolCategory.Mit)
                .ToList();

            // Without a positive account the scope is Indeterminado, so the turn is not tied to
            // any one account.
            var principal = new AgentPrincipal(alias, "agente:" + agente.Clave,
                0.ToString(), null)
            {
                Alcance = chat.CuentaNumint > 0
                    ? AgentDataScope.DeCuenta(chat.CuentaNumint)
                    : AgentDataScope.Indeterminado
            };

            // Si el usuario no puede usar el agente se corta antes del modelo.
            if ((await _cupo.MotivoDeCorteAsync(principal, agente.Usuario, ct)) is not null)
                return CrmAgenteIARespuesta.NoCorre();

            String empresa = this.EmpresaNombre(alias);
            CrmAgenteIADTO agenteActual = agente;
            ChatBandejaDTO chatActual = chat;
            // With an empty history the prompt treats the new text as the opening of the
            // conversation. Empty messages that were dropped also count toward this.
            Boolean primerMensaje = historial.Count == 0;
            // The contact's company is only looked up for contacts that are agendado. Even then it
            // can come back null.
            String? empresaDelContacto = await EmpresaDelContactoAsync(sp, alias, chat, ct);
            String prompt = CrmAgenteIAPrompt.Armar(empresa, agenteActual, chatActual, primerMensaje,
                empresaDelContacto);
            // The request id joins the agent key and the chat id, so every agent and chat pair has
            // its own id.
            RespuestaConversacional resultado = await TurnoConversacional.CorrerAsync(sp,
                new PedidoConversacional("crm-agente-" + agente.Clave + "-" + chat.ChatId, principal,
                    modelo, MaxVueltas, prompt, historial, nuevo,
                    Array.Empty<global::RalbeTia.Sdk.Multimodal.AgentAttachment>(),
                    herramientas, new HashSet<String>(StringComparer.Ordinal)
                    {
                        "agent.crm-agente",
                        "agent.usar"
                    }, "el agente " + agente.Nombre + " (" + alias + ")", null),
                this._metricas, ct);
            // The daily counts returned are the ones in the turn after it ran. The caller carries
            // them into the next turn.
            return new CrmAgenteIARespuesta(resultado.Texto, resultado.Fallo, resultado.Usd,
                [.. turno.Trazas],
                turno.PasoAPersona, hasta, [.. turno.Fallas],
                turno.PresupuestosDia, turno.LinksDia);
        }, ct);
    }

    /// <summary>
    /// La conversación hasta donde la ve el agente, sin notas internas. Lo nuevo son los mensajes del
    /// cliente después de la última respuesta nuestra, más los de antes que sean posteriores a
    /// <c>atendidoHasta</c>. El resto va como historial: los últimos mensajes, cada uno recortado.
    /// </summary>
    private static (List<WiaMensajeDTO> Historial, String Nuevo, DateTime? Hasta) Conversacion(
        List<MensajeChatDTO> mensajes, DateTime? atendidoHasta)
    {
        List<MensajeChatDTO> reales = mensajes.Where(m => !m.EsNotaInterna).ToList();
        int ultimoNuestro = reales.FindLastIndex(m => m.OrigenTipo != "cliente");
        // A client message counts as new if it comes after the last message that is not from the
        // client, or if it is later than atendidoHasta. With client messages at 10:00, 10:05 and
        // 10:07, a reply of ours at 10:06, and atendidoHasta at 10:02, the new ones are 10:05 and
        // 10:07. The 10:00 message goes to the history.
        List<MensajeChatDTO> nuevos = reales.Where((m, i) => m.OrigenTipo == "cliente"
            && (i > ultimoNuestro
                || (atendidoHasta.HasValue && m.FechaHora > atendidoHasta.Value))).ToList();

        // Except takes out the new messages so they are not repeated in the history. TakeLast runs
        // before empty texts are filtered out, so the history can hold fewer than
        // MensajesDeHistorial entries.
        List<WiaMensajeDTO> historial = reales.Except(nuevos).TakeLast(MensajesDeHistorial)
            .Select(m => new WiaMensajeDTO
            {
                De = m.OrigenTipo == "cliente" ? "contacto" : "asistente",
                Texto = Recortar(Texto(m), MaxCaracteresPorMensaje)
            })
            .Where(m => m.Texto.Length > 0)
            .ToList();
        // The new messages are joined with line breaks, empty ones are skipped, and the whole text
        // is cut to MaxCaracteresNuevos. Hasta is the latest FechaHora among the new messages. The
        // caller returns it as AtendidoHasta and passes it back in the next call.
        return (historial, Recortar(string.Join("\n", nuevos.Select(Texto).Where(t => t.Length > 0)),
            MaxCaracteresNuevos), nuevos.Max(m => m.FechaHora));
    }

    /// <summary>
    /// The cut counts UTF-16 characters, so it can split a pair of surrogates.
    /// </summary>
    private static String Recortar(String texto, Int32 tope) =>
        texto.Length <= tope ? texto : texto.Substring(0, tope);

    /// <summary>
    /// Lo que entra a la conversación del agente: el texto del mensaje y, si trae un medio, una marca de
    /// qué mandó (con el nombre del archivo cuando es un archivo).
    /// </summary>
    private static String Texto(MensajeChatDTO m)
    {
        String texto = (m.Texto ?? String.Empty).Trim();
        if (m.TipomediaNombre is null or "texto") return texto;
        String tipo = m.TipomediaNombre switch
        {
            "imagen" => "[mandó una imagen]",
            "audio" => "[mandó un audio]",
            "video" => "[mandó un video]",
            _ => $"[mandó un archivo{(String.IsNullOrWhiteSpace(m.NombreArchivo) ? "" : ": " + m.NombreArchivo)}]"
        };
        // When the text is empty, or is just the file name, only the marker is used. This keeps
        // the name from showing twice.
        return texto.Length == 0 || texto == m.NombreArchivo ? tipo : $"{tipo} {texto}";
    }
    public static readonly String[] ModelosBaratos = { "claude-haiku-5-5", "gpt-6-luna" };
    /// <summary>
    /// MaxVueltas limits how many rounds one turn can take.
    /// </summary>
    private const Int32 MaxVueltas = 6;
    /// <summary>
    /// This caps how many earlier messages are sent as history.
    /// </summary>
    private const Int32 MensajesDeHistorial = 30;
    private const Int32 MaxCaracteresPorMensaje = 2000;
    private const Int32 MaxCaracteresNuevos = 4000;

    /// <summary>
    /// La empresa con la que habla el contacto, para que el agente la tenga en cuenta. Solo cuando hay
    /// un único candidato: si el contacto está en varias empresas, no se pasa ninguna.
    /// </summary>
    private static async Task<String?> EmpresaDelContactoAsync(
        IServiceProvider sp, String alias, ChatBandejaDTO chat, CancellationToken ct)
    {
        // A contact that is not agendado has no companies to look up, so this returns without
        // opening a context.
        if (!chat.ContactoAgendado) return null;
        await using SabioDbContext.SabioDbContext db = sp.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias);
        List<Int32> empresas = await CrmEmbudoService.EmpresasDelContactoAsync(db, chat.CuentaNumint, ct);
        // Zero matches and several matches both give null, so the agent never gets a company that
        // might be the wrong one.
        if (empresas.Count != 1) return null;
        String? nombre = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == empresas[0])
            .Select(c => c.Nombre)
            .FirstOrDefaultAsync(ct);
        // The account may be missing or have a null name; either way this returns null.
        return nombre?.Trim();
    }

    /// <summary>
    /// El nombre de la empresa, para que el agente no deje un mensaje anónimo. Sale de la configuración
    /// y, si empieza con "Demo · ", se le quita ese prefijo.
    /// </summary>
    private String EmpresaNombre(String alias)
    {
        // If there is no configured name, the alias is used in its place.
        String nombre = (this._configuracion[$"Settings:Empresas:{alias}:Nombre"] ?? alias).Trim();
        // "Demo · " is seven characters long, so [7..] removes exactly that prefix.
        return nombre.StartsWith("Demo · ", StringComparison.Ordinal)
            ? nombre[7..] : nombre;
    }
}
