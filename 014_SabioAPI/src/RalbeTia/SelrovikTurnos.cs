using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.Services.Versiones;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Arranca un turno de la inteligencia artificial de Selrovik, lo abra un
/// usuario o se dispare de fondo. El turno corre en una corrida
/// (<see cref="RalbeTiaRun"/>); si termina bien, se agrega a la sesión.
/// </summary>
public static class SelrovikTurnos
{
    /// <summary>
    /// El dueño de las sesiones: el tipo de usuario y el usuario.
    /// </summary>
    public static string Duenio(AgentPrincipal principal) =>
        $"{principal.TipoUsuario}:{principal.Usuario}";

    /// <summary>
    /// Starts a turn in a run of RalbeTiaRunStore. alTerminarTurno runs after the session is
    /// saved, inside the run scope, and gets the final text and whether it failed.
    /// </summary>
    public static RalbeTiaRun Iniciar(
        IServiceProvider servicios,
        AgentTurnRequest turno,
        OrigenDelTurno origen,
        HttpContext? contexto,
        Func<string?, bool, Task>? alTerminarTurno = null)
    {
        var store = servicios.GetRequiredService<RalbeTiaRunStore>();
        var sessions = servicios.GetRequiredService<RalbeTiaSessionStore>();
        var metricsStore = servicios.GetRequiredService<IAgentTurnMetricsStore>();
        var planes = servicios.GetRequiredService<PlanIAStore>();
        var principal = turno.Principal;
        string? respuestaFinal = null;
        var fallo = false;

        // Un turno que abre el usuario se lo avisa al despertador.
        if (origen.Disparo == "usuario")
        {
            // Only user turns; fondo and other triggers don't reset the despertador.
            servicios.GetService<SelrovikDespertador>()
                ?.UsuarioEscribio(principal.Alias, principal.Usuario, turno.SessionId);
        }

        // Se anota como turno en curso.
        var enCurso = servicios.GetService<TurnosEnCurso>();
        // Noted before the run starts so a turn cut by shutdown stays listed as in progress.
        enCurso?.Anotar(turno, origen);

        // Lo único que cuenta como un apagado: el que pide el host.
        var apagando = servicios.GetService<IHostApplicationLifetime>()
            ?.ApplicationStopping ?? CancellationToken.None;

        // La bandeja de este turno: los turnos de fondo no tienen.
        BandejaDeLaCorrida? bandeja = null;
        // Only fondo turns go without a bandeja; the same object goes to the turn and to the run.
        if (origen.Disparo != "fondo")
        {
            bandeja = new BandejaDeLaCorrida();
            turno.Bandeja = bandeja;
        }

        // The run's label is the user's question; for other triggers it is the motivo, falling
        // back to the question when that is null.
        return store.Iniciar(
            principal.Alias,
            principal.Usuario,
            turno.SessionId,
            turno.TurnId,
            origen.Disparo == "usuario" ? turno.Question : (origen.Motivo ?? turno.Question),
            contexto,
            [metricsStore.CreateSink(turno.SessionId, turno.TurnId), new PlanIAHiloSink(planes, principal.Alias, principal.AliasDatos, principal.Usuario)],
            async (alcance, emitter, ct) =>
            {
                var scope = alcance.GetRequiredService<AgentTurnAliasScope>();
                // Set on the scoped service before resolving the runner, so everything inside this
                // run sees the data alias and opt-in.
                scope.AliasConsulta = principal.AliasDatos;
                // El opt-in al modelo de pago de la central.
                scope.ModeloCentral = origen.ModeloCentral;
                var modelo = alcance.GetService<IAgentOptionsResolver>()?.Current.Modelos.Agente;
                // Lo que haga este turno se atribuye a Selrovik.
                using var conSelrovik = new OrigenDeLaAccion("SELROVIK", modelo, origen.ChatId,
                    origen.Disparo == "usuario" ? PedidoDeLaVersion(turno) : null).Abrir();

                // If RunAsync throws, nothing below runs: no session save, no alTerminarTurno.
                AgentTurnResult turnoEjecutado;
                try
                {
                    var runner = alcance.GetRequiredService<AgentTurnRunner>();
                    turnoEjecutado = await runner.RunAsync(turno, emitter, ct);
                }
                finally
                {
                    // El turno se cerró, salvo que lo haya cortado el apagado
                    // del host: ese lo deja anotado como en curso.
                    if (!apagando.IsCancellationRequested)
                    {
                        enCurso?.Cerrar(turno.TurnId);
                    }
                }

                respuestaFinal = turnoEjecutado.Answer?.RawText;
                fallo = !turnoEjecutado.Success;

                // Failed turns are not appended, so the next turn's history never includes their
                // messages.
                if (turnoEjecutado.Success)
                {
                    sessions.AppendTurn(principal.Alias, Duenio(principal), turno.SessionId, turnoEjecutado.Messages);
                }

                // Lo que siga al turno, en el mismo alcance.
                if (alTerminarTurno is not null)
                {
                    await alTerminarTurno(respuestaFinal, fallo);
                }
            },
            async (alcance, corrida) =>
            {
                // El push va solo si el turno no se canceló, nadie lo está
                // mirando, el usuario quiere que lo avisen y no es de fondo.
                if (corrida.Cancelado || corrida.Oyentes > 0 || origen.UsuarioPush <= 0
                    || origen.Disparo == "fondo")
                {
                    return;
                }

                await SelrovikAvisoPush.AvisarAsync(
                    alcance,
                    principal.Alias,
                    origen.UsuarioPush,
                    origen.ChatId,
                    origen.ChatTitulo,
                    respuestaFinal,
                    fallo);
            },
            origen,
            bandeja);
    }

    /// <summary>
    /// El pedido que hay que anotarle a una versión-ia. Los «sí» son
    /// confirmaciones: se anota el último pedido del usuario seguido de la
    /// confirmación.
    /// </summary>
    private static string? PedidoDeLaVersion(AgentTurnRequest turno)
    {
        // A plain question is recorded as is; only a «sí» needs the earlier request.
        if (!ConfirmacionHumana.EsUnSi(turno.Question))
        {
            return turno.Question;
        }

        // Las notas internas del sistema no son pedidos del usuario.
        var ultimo = turno.History
            .Where(m => m.Role == ModelRole.User)
            .Select(m => m.PlainText().Trim())
            .LastOrDefault(texto =>
                texto.Length > 0
                && !texto.StartsWith("[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la pregunta del usuario.]\n", StringComparison.Ordinal)
                && !ConfirmacionHumana.EsUnSi(texto));

        // With no earlier user request, only the confirmation is recorded.
        return ultimo is null ? turno.Question : $"{ultimo}\n→ {turno.Question}";
    }
}
