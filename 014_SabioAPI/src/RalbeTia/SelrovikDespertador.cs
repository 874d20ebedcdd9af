using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SabioAPI.RalbeTia.Consumo;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Vuelve a usar una charla, estés en ella o no, cuando algo termina.
/// </summary>
/// <remarks>
/// La charla es una fila de la base, no un navegador abierto. Que alguien la
/// mire es un detalle: el trabajo corre igual. Cuando termina, arma un turno
/// nuevo en el servidor y avisa en vivo a la app, sin que nadie toque el teclado.
/// </remarks>
public sealed class SelrovikDespertador
{
    /// <summary>Un turno que el usuario dejó detenido esperando un trabajo en el servidor y que hay que retomar.</summary>
    /// <param name="Motivo">Una línea corta para la tira lateral: "informe del 5 de julio".</param>
    /// <param name="Aviso">Lo que la herramienta le dijo a Selrovik, tal cual.</param>
    /// <param name="SigueHaciendoFalta">
    /// Si el turno ya no busca lo que esperaba —el usuario pidió otra cosa— se deja
    /// salir sin despertarlo. Así no le habla de algo viejo cuando no tiene nada que ver.
    /// </param>
    private sealed record Pendiente(string Motivo, string Aviso, Func<bool>? SigueHaciendoFalta);

    /// <summary>Si el turno anterior sigue vivo se espera a que termine; no hay dos respuestas de Selrovik al mismo tiempo.</summary>
    private static readonly TimeSpan EsperaTurnoVivo = TimeSpan.FromMinutes(30);

    /// <summary>Si el usuario llegó al tope de cupo, se reintenta más tarde.</summary>
    private static readonly TimeSpan EsperaCupo = TimeSpan.FromSeconds(30);

    private readonly IServiceProvider _servicios;
    private readonly RalbeTiaRunStore _runs;
    private readonly RalbeTiaSessionStore _sessions;
    private readonly SelrovikEnVivo _enVivo;
    private readonly CupoIa _cupo;
    /// <summary>
    /// One queue per user and session key; notices that arrive while a wake-up is waiting all ride
    /// on that single wake-up.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<Pendiente>> _pendientes
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the keys with a wake-up already scheduled; TryAdd decides which caller starts the
    /// background task.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _despachando = new(StringComparer.Ordinal);

    /// <summary>Chats en que Selrovik se despertó y nadie le contestó. No puede haber un bucle.</summary>
    private readonly ConcurrentDictionary<string, int> _seguidosSinUsuario = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts attempts, not time: 20 waits of 30 seconds add up to at most ten minutes.
    /// </summary>
    private const int IntentosCupo = 20;     // 20 × 30 s: hasta diez minutos esperando un hueco de cupo
    private const int MaxDespertaresSinUsuario = 3;

    public SelrovikDespertador(IServiceProvider servicios, RalbeTiaRunStore runs, RalbeTiaSessionStore sessions,
        SelrovikEnVivo enVivo, CupoIa cupo)
    {
        _servicios = servicios;
        _runs = runs;
        _sessions = sessions;
        _enVivo = enVivo;
        _cupo = cupo;
    }

    /// <summary>El origen del turno que está ejecutando el agente, para guardarlo en el contexto de la herramienta.</summary>
    public OrigenDelTurno? Capturar(ToolExecutionContext contexto) => _runs.PorTurno(contexto.Emitter.TurnId)?.Origen;

    /// <summary>
    /// Arma un nuevo turno cuando el anterior terminó. Si el usuario todavía está
    /// mirando el chat, lo oye al llegar la primera respuesta.
    /// </summary>
    public void Despertar(OrigenDelTurno origen, string sessionId, string motivo, string aviso,
        Func<bool>? sigueHaciendoFalta = null, IReadOnlyList<ModelMessage>? historial = null)
    {
        // The key joins alias, user and session with '|', matching UsuarioEscribio so both reach
        // the same counter.
        var clave = Clave(origen.Principal.Alias, origen.Principal.Usuario, sessionId);

        // Si el turno todavía está vivo, el aviso se da luego por hecho en su propia bandeja.
        // Quien avisó no debe escuchar este aviso también por la cola, aunque termine antes.
        var bandeja = _runs.VivoDeSesion(origen.Principal.Alias, origen.Principal.Usuario, sessionId)?.Bandeja;
        if (bandeja is not null)
        {
            var id = "aviso-" + Guid.NewGuid().ToString("N");
            // Only when the live turn accepted the notice is the condition wrapped, so it is
            // dropped once that turn has read it.
            if (bandeja.SumarAviso(id, aviso))
            {
                var previo = sigueHaciendoFalta;
                // The earlier condition is captured in previo first; calling sigueHaciendoFalta
                // inside the lambda would call itself.
                sigueHaciendoFalta = () => !bandeja.AvisoLeido(id) && (previo is null || previo());
            }
        }

        // The notice is queued before the dispatch check, so a caller that loses the TryAdd race
        // still has it picked up.
        _pendientes.GetOrAdd(clave, _ => new ConcurrentQueue<Pendiente>())
            .Enqueue(new Pendiente(motivo, aviso, sigueHaciendoFalta));

        if (!_despachando.TryAdd(clave, 0))
        {
            // Ya hay un despertar en camino; se sube a él y le contesta a todos en una sola respuesta.
            return;
        }

        // El turno no debe quedar colgado de la petición que lo inició.
        using (System.Threading.ExecutionContext.SuppressFlow())
        {
            // Fire and forget: any exception must be caught inside, because nobody awaits this
            // task.
            _ = Task.Run(async () =>
            {
                try
                {
                    var principal = origen.Principal;
                    var anterior = _runs.VivoDeSesion(principal.Alias, principal.Usuario, sessionId);
                    if (anterior is not null)
                    {
                        // WaitAsync throws TimeoutException after thirty minutes; the catch then
                        // logs it and the queued notices stay until the next Despertar.
                        await anterior.Finalizado.WaitAsync(EsperaTurnoVivo).ConfigureAwait(false);
                    }

                    // Mientras el usuario esté en el tope de cupo, un turno nuevo no llegaría a nada:
                    // se espera y se reintenta unas cuantas veces antes de seguir.
                    for (var intento = 0; intento < IntentosCupo && _runs.LlegoAlTope(principal.Alias, principal.Usuario); intento++)
                    {
                        await Task.Delay(EsperaCupo).ConfigureAwait(false);
                    }

                    // The flag is cleared before draining, so a notice queued after this point
                    // starts a new wake-up instead of being lost.
                    _despachando.TryRemove(clave, out _);

                    var juntos = new List<Pendiente>();
                    if (_pendientes.TryGetValue(clave, out var cola))
                    {
                        while (cola.TryDequeue(out var p))
                        {
                            // Conditions are checked only now, after the waits, so a notice
                            // already read or no longer needed is dropped.
                            if (p.SigueHaciendoFalta is not null && !p.SigueHaciendoFalta())
                            {
                                continue;
                            }

                            juntos.Add(p);
                        }
                    }

                    // Every notice was dropped or was taken by another wake-up; no turn is
                    // started.
                    if (juntos.Count == 0)
                    {
                        return;
                    }

                    // Si el cupo corta el turno, no se despierta. Y sin que el usuario vuelva a escribir,
                    // solo se despierta unas pocas veces seguidas, para no quedar corriendo en un bucle.
                    var entrando = await _cupo.MotivoDeCorteAsync(principal, origen.UsuarioPush).ConfigureAwait(false);
                    if (entrando is not null)
                    {
                        return;
                    }

                    // The counter goes up before the check, so the fourth wake-up in a row without
                    // a user message is the first one refused; only UsuarioEscribio resets it.
                    var seguidos = _seguidosSinUsuario.AddOrUpdate(clave, 1, static (_, n) => n + 1);
                    if (seguidos > MaxDespertaresSinUsuario)
                    {
                        return;
                    }

                    var pregunta = new AgentTurnRequest
                    {
                        SessionId = sessionId,
                        TurnId = Guid.NewGuid().ToString("N"),
                        Question = "[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, " +
                                   "sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la " +
                                   "pregunta del usuario.]\n" + Juntar(juntos),
                        Principal = principal,
                        // Se usa el historial guardado de la sesión; si está vacío, el que trajo quien avisó.
                        History = _sessions.GetHistory(principal.Alias, SelrovikTurnos.Duenio(principal), sessionId)
                                  is { Count: > 0 } viva ? viva : historial ?? [],
                    };

                    // With one notice its own reason is shown; with three it reads "terminaron 3
                    // cosas que dejaste corriendo".
                    var motivoFinal = juntos.Count == 1 ? juntos[0].Motivo : $"terminaron {juntos.Count} cosas que dejaste corriendo";
                    // The origin is copied with the server as trigger, leaving the original
                    // caller's record unchanged.
                    var origenFinal = origen with { Disparo = "servidor", Motivo = motivoFinal };
                    var run = SelrovikTurnos.Iniciar(_servicios, pregunta, origenFinal, origen.Contexto);

                    _enVivo.Avisar(principal.Alias, principal.Usuario, new SelrovikEnVivoDTO
                    {
                        Tipo = "turno",
                        RunId = run.RunId,
                        SessionId = sessionId,
                        ChatId = origen.ChatId,
                        ChatTitulo = origen.ChatTitulo,
                        Motivo = motivoFinal,
                    });
                }
                catch (Exception ex)
                {
                    // Sin el despertar el chat se queda congelado: se deja rastro en vez de perderlo en silencio.
                    _despachando.TryRemove(clave, out _);
                    // The log reason is the first caller's; with merged notices the others do not
                    // appear in it.
                    Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo retomar la charla {Sesion} ({Motivo})", sessionId, motivo);
                }
            });
        }
    }

    /// <summary>El usuario volvió a escribir: los despertares seguidos sin respuesta dejan de contar.</summary>
    public void UsuarioEscribio(string alias, string usuario, string sessionId)
        => _seguidosSinUsuario.TryRemove(Clave(alias, usuario, sessionId), out _);

    private static string Juntar(IReadOnlyList<Pendiente> juntos)
    {
        if (juntos.Count == 1)
        {
            return juntos[0].Aviso;
        }

        // With several notices each one gets a numbered heading with its reason, so the model
        // answers all of them in one reply.
        var sb = new StringBuilder($"Terminaron {juntos.Count} cosas que quedaron corriendo en esta charla. Revisalas juntas y " +
                                   "contale al usuario en una sola respuesta:\n");
        for (var i = 0; i < juntos.Count; i++)
        {
            sb.Append("\n## ").Append(i + 1).Append(". ").Append(juntos[i].Motivo).Append('\n').Append(juntos[i].Aviso)
                .Append('\n');
        }

        return sb.ToString();
    }

    private static string Clave(string alias, string usuario, string sessionId) => $"{alias}|{usuario}|{sessionId}";
}
