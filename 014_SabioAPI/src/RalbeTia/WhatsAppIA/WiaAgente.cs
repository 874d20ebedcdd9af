#nullable disable
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Conversacional;
using SabioAPI.Services;
using SabioAPI.Services.WhatsAppIA;
using SabioAPI.SabioIA.Services.Empresas;
using QuataTia.DTOs.WhatsAppIA;
using SabioDbContext;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// El agente de atención por WhatsApp: identifica quién escribe (un cliente por su teléfono o, si no lo hay,
/// el primer superusuario habilitado de la empresa), arma la sesión, el prompt y las herramientas de la línea
/// y corre el turno conversational con <see cref="TurnoConversacional"/>. Devuelve el texto, los envíos y las
/// trazas que dejó el turno.
/// </summary>
public sealed class WiaAgente
{
    public const string ClaveEspecialista = "whatsapp-ia";
    public const string PrefijoSesion = "linea-";

    private readonly IServiceScopeFactory scopes;
    private readonly IHttpContextAccessor http;
    private readonly IWiaConfig config;
    private readonly WiaContactos contactos;
    private readonly IAgentTurnMetricsStore metricas;
    private readonly IOptions<RalbeTiaOptions> opciones;
    private readonly IaEmpresaConfig iaEmpresas;
    private readonly IConfiguration configuracion;

    /// <summary>Tope de vueltas de herramientas por turno.</summary>
    private const int MaxVueltas = 10;

    public WiaAgente(IServiceScopeFactory scopes, IHttpContextAccessor http, IWiaConfig config, WiaContactos contactos,
        IAgentTurnMetricsStore metricas, IOptions<RalbeTiaOptions> opciones, IaEmpresaConfig iaEmpresas, IConfiguration configuracion)
    {
        this.scopes = scopes;
        this.http = http;
        this.config = config;
        this.contactos = contactos;
        this.metricas = metricas;
        this.opciones = opciones;
        this.iaEmpresas = iaEmpresas;
        this.configuracion = configuracion;
    }

    /// <summary>
    /// Resuelve la sesión (la del cliente o la del operador), corre el turno en un ámbito propio y devuelve
    /// la respuesta con los segundos que tardó.
    /// </summary>
    public async Task<WiaRespuestaDTO> ResponderAsync(WiaPedidoTurno pedido, CancellationToken ct)
    {
        var reloj = Stopwatch.StartNew();
        var cfg = this.iaEmpresas.Agents(pedido.Alias, this.opciones.Value);
        // With AI switched off or no API key, the turn ends here with an empty Texto; the reason
        // travels in Contacto, and no contact lookup or scope is created.
        if (!cfg.Enabled || !cfg.HasConfiguredApiKey())
        {
            return new WiaRespuestaDTO { Texto = string.Empty, Contacto = "La empresa no tiene IA configurada: el asistente no contesta." };
        }

        WiaCliente cliente;
        if (pedido.Prueba)
        {
            // In test mode the phone is ignored; a missing or non-positive CuentaPrueba leaves
            // cliente null, so the test runs as an unknown sender.
            cliente = pedido.CuentaPrueba is > 0 ? await this.contactos.PorCuentaAsync(pedido.Alias, pedido.CuentaPrueba.Value, ct) : null;
        }
        else
        {
            cliente = await this.contactos.BuscarAsync(pedido.Alias, pedido.Telefono, ct);
        }

        HttpContext sesion;
        if (cliente is not null)
        {
            sesion = WiaSesion.DeCliente(pedido.Alias, cliente);
        }
        else
        {
            // An unknown sender is served under the first enabled superuser's session; without one
            // there is no session to run the turn, so the reply is empty.
            var operador = await this.OperadorAsync(pedido.Alias, ct);
            if (operador is null)
            {
                return new WiaRespuestaDTO
                {
                    Texto = string.Empty,
                    Contacto = "La empresa no tiene un supervisor habilitado para atender a los desconocidos.",
                };
            }

            sesion = WiaSesion.DeOperador(pedido.Alias, operador.Value.Login, operador.Value.Numero);
        }

        // el turno corre sin el contexto de ejecución de quien llama, con la sesión armada y un ámbito propio
        Task<WiaRespuestaDTO> backWaiter;
        // SuppressFlow keeps the caller's AsyncLocal state, including the current HttpContext,
        // from reaching Task.Run, so setting http.HttpContext inside affects only this turn. The
        // using block ends before the await, which restores the flow on the same thread.
        using (var _ = ExecutionContext.SuppressFlow()) backWaiter = Task.Run(async () =>
        {
            // This must be set before the scope and services are resolved, so services that read
            // the accessor see the client or operator session.
            this.http.HttpContext = sesion;
            await using var scope = this.scopes.CreateAsyncScope();
            // RequestServices points at the turn's own scope, which is disposed when the lambda
            // returns.
            sesion.RequestServices = scope.ServiceProvider;
            var sp = scope.ServiceProvider.UsarEmpresaIA(pedido.Alias);
            return await CorrerAsync(sp, pedido, cliente, ct);
        }, ct);
        var dto = await backWaiter;
        // Elapsed covers the lookups and the whole turn, rounded to one decimal: 3.46 s becomes
        // 3.5.
        dto.Segundos = Math.Round(reloj.Elapsed.TotalSeconds, 1);
        return dto;
    }

    private async Task<WiaRespuestaDTO> CorrerAsync(IServiceProvider sp, WiaPedidoTurno pedido, WiaCliente cliente, CancellationToken ct)
    {
        var politica = this.config.Politica(pedido.Alias, pedido.Linea.Id);

        var turno = sp.GetRequiredService<WiaTurno>();
        turno.Alias = pedido.Alias;
        turno.Linea = pedido.Linea;
        turno.Politica = politica;
        turno.Cliente = cliente;
        turno.Prueba = pedido.Prueba;
        turno.MensajeDelContacto = pedido.Mensaje;

        var tienda = await WiaTienda.ResolverAsync(sp.GetRequiredService<ISistemaConfigService>(), cliente, politica);
        turno.Tienda = tienda;

        var contacto = cliente is null
            ? "Desconocido · " + (turno.Tienda.Lista is { } lista ? $"lista {lista}" : "sin precios")
            : $"{cliente.Nombre} · cuenta {cliente.Numero} · lista {turno.Tienda.Lista}";

        // Only tools whose key the line's policy switches on are offered to the model.
        var herramientas = sp.GetServices<IWiaHerramienta>()
            .Where(h => politica.Prendida(h.Clave))
            .Cast<IAgentTool>()
            .ToList();

        // The principal carries the line id and the role; an unknown sender gets an indeterminate
        // data scope, and a client is scoped to its Numint.
        var surco = new AgentPrincipal(pedido.Alias, "linea:" + pedido.Linea.Id, cliente is null ? WiaPermisos.EsDesconocido.ToString() : WiaPermisos.EsCliente.ToString())
        {
            Alcance = cliente is null ? AgentDataScope.Indeterminado : AgentDataScope.DeCuenta(cliente.Numint),
        };

        // el tope de vueltas y el modelo salen de la configuración del especialista
        var opciones = sp.GetRequiredService<IAgentOptionsResolver>().Current;
        var especialista = opciones.Specialists.GetValueOrDefault(ClaveEspecialista);
        // The specialist's model applies only when it is enabled and non-blank; otherwise the
        // general agent model is used.
        var modelo = string.IsNullOrWhiteSpace(especialista?.Modelo) || especialista.Habilitado != true
            ? opciones.Modelos.Agente
            : especialista.Modelo;
        // The specialist can lower the tool-round limit but never raise it above 10:
        // MaxIteraciones 25 gives 10, 4 gives 4, and 0 or less gives 10.
        var maxVueltas = especialista is { MaxIteraciones: > 0 } ? Math.Min(especialista.MaxIteraciones, MaxVueltas) : MaxVueltas;

        var instrucciones = WiaPrompt.Armar(this.EmpresaNombre(pedido.Alias), pedido.Linea, politica, cliente, turno.Tienda, pedido.Historial.Count == 0);

        var resp = await TurnoConversacional.CorrerAsync(sp, new PedidoConversacional(
            Sesion: pedido.Sesion,
            Principal: surco,
            Modelo: modelo,
            MaxVueltas: maxVueltas,
            System: instrucciones,
            Historial: pedido.Historial,
            Mensaje: pedido.Mensaje,
            Adjuntos: pedido.Adjuntos,
            Herramientas: herramientas,
            Capacidades: new HashSet<string>(StringComparer.Ordinal) { "agent.whatsapp-ia", "agent.usar" },
            Etiqueta: $"la línea {pedido.Linea.Id} ({pedido.Alias})",
            TextoSiFalla: "Perdón, se me complicó responder recién. ¿Me lo escribís de nuevo en un ratito?"), this.metricas, ct);

        // Envios and Trazas are copied from the WiaTurno the tools filled during the run, after
        // the turn has finished.
        return new WiaRespuestaDTO { Texto = resp.Texto, Envios = [.. turno.Envios], Trazas = [.. turno.Trazas], Contacto = contacto, Usd = resp.Usd };
    }

    private string EmpresaNombre(string alias)
    {
        // El nombre que ve el modelo: el configurado, sin el prefijo de las empresas de demostración.
        var nombre = (this.configuracion[$"Settings:Empresas:{alias}:Nombre"] ?? alias).Trim();
        // Ordinal match: "Demo · Acme" becomes "Acme"; a name without the prefix is returned as
        // is.
        return nombre.StartsWith("Demo · ", StringComparison.Ordinal) ? nombre["Demo · ".Length..] : nombre;
    }

    /// <summary>
    /// El primer superusuario habilitado de la empresa, por número de usuario.
    /// </summary>
    private async Task<(string Login, int Numero)?> OperadorAsync(string alias, CancellationToken ct)
    {
        await using var scope = this.scopes.CreateAsyncScope();
        await using var context = scope.ServiceProvider.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias);
        // Habili != false also admits null values as enabled; ordering by Numero makes the choice
        // stable when there are several superusers.
        var primero = await context.Usuarios.AsNoTracking().Where(x => x.Habili != false && x.Esroot == true).OrderBy(x => x.Numero)
            .Select(x => new { x.Login, x.Numero }).FirstOrDefaultAsync(ct);
        // Login is trimmed; Numero is cast to int.
        return primero is null ? null : (primero.Login.Trim(), (int)primero.Numero);
    }
}
