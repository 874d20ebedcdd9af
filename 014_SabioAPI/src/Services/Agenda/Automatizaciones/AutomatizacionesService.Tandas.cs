using Comunes;
using SabioAPI.Services.Cubos;
using SabioAPI.Services.Mail;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Las automatizaciones (<see cref="IAutomatizacionesService"/>).
/// </summary>
public sealed partial class AutomatizacionesService
        : 
        ServiceErrorBase, IAutomatizacionesService
{
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
    private static readonly TimeSpan EsperaPrueba = TimeSpan.FromSeconds(150);
    internal static readonly string[] DatosDeLogs = ["NUMERO", "CASOUS", "USUARIO", "PKNUME", "PKTEXT", "OBSERV", "FECHA"];
    private static readonly ConcurrentDictionary<string, (DateTime, int)> SaltosRecientes =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan EntreIntentos = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan IntentoColgado = TimeSpan.FromHours(1);
    private static readonly TimeSpan VentanaTurno = TimeSpan.FromHours(12);

    /// <summary>Cuánto se manda de una tanda en cada vuelta antes de anotar y dejar el resto para la próxima.</summary>
    private static readonly TimeSpan PorTanda = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan TandaColgada = TimeSpan.FromMinutes(15);

    /// <summary>
    /// El creador cuando la automatización no tiene uno: sólo sirve para
    /// describir la acción.
    /// </summary>
    private static readonly AutomatizacionUsuario SinCreador =
        new()
        {
            Nombre = "quien la creó",
            EsRoot = true,
            Habilitado = true
        };

    internal static readonly TimeSpan CorridaColgada = TimeSpan.FromHours(2.5);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Candados =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>El texto listo para ir dentro de un HTML (nulo es vacío).</summary>
    internal static string Html(string t)
    {
        return WebUtility.HtmlEncode(t ?? string.Empty);
    }

    /// <summary>
    /// Pasa la parte de la tanda que le toca antes de que se acabe el tiempo,
    /// destinatario por destinatario.
    /// </summary>
    /// <returns>
    /// <c>true</c> si se acabó el tiempo y quedó para seguir en la próxima vuelta;
    /// <c>false</c> si ya quedó cerrado ese turno (se mandó todo, se cortó por un
    /// fallo repetido, o se apagó sola).
    /// </returns>
    private async Task<bool> ProcesarTandaAsync
        (
            string alias,
            Fila fila,
            DateTime turno,
            string clave,
            int intento,
            string reserva,
            CancellationToken ct
        )
    {
        AutomatizacionConfigDTO config = fila.Config;
        // Si la tanda de este turno quedó a medio mandar, se retoma.
        AutomatizacionTandaDTO? anterior = fila.Estado.Tanda;
        // A half-sent batch is resumed only when it is still marked in progress and belongs to
        // this same turn key. Otherwise a fresh batch starts with zeroed counters, so a batch left
        // over from an earlier turn is never continued.
        AutomatizacionTandaDTO tanda = anterior is { EnCurso: true } t && t.Turno == clave 
            ? t 
            : new AutomatizacionTandaDTO { Turno = clave, Inicio = DateTime.UtcNow };
        // This clears the pause mark left by the previous round. If this round pauses again,
        // AnotarTandaAsync sets it once more.
        tanda.Pausa = null;
        TurnoArmado hecho = new()
        {
            Fila = fila,
            Clave = clave,
            Intento = intento,
            Titulo = config.Nombre ?? fila.Codigo,
            Tanda = tanda
        };
        IReadOnlyList<AutomatizacionDestinatarioDTO> afuera = [];
        bool completa = false;
        try
        {
            IAutomatizacionPorDestinatario? porDestinatario =
                Accion(config.Plantilla) as IAutomatizacionPorDestinatario;
            IAutomatizacionAccion? accion = porDestinatario is null ? null : Accion(config.Plantilla);
            if (porDestinatario is null || accion is null)
            {
                hecho.Motivo = "es de una receta que no se manda a cada destinatario.";
                hecho.Apagar = true;
                await CerrarTurnoAsync(alias, hecho);
                return false;
            }
            AutomatizacionUsuario? creador =
                config.CreadoPor > 0
                    ? await UsuarioAsync(alias, (short)config.CreadoPor)
                    : null;
            AutomatizacionDescripcion descripcion =
                await accion.DescribirAsync(alias, config, creador ?? SinCreador);
            hecho.Titulo = descripcion.Titulo;
            string? motivo =
                descripcion.NoAplica ?? (creador is null ? null : ValidarCreador(creador, config));
            if (motivo is not null)
            {
                hecho.Motivo = motivo;
                hecho.Apagar = true;
                await CerrarTurnoAsync(alias, hecho);
                return false;
            }
            AutomatizacionAudienciaResuelta resuelta = await _audiencias.ResolverAsync(alias, config, ct);
            if (resuelta.Falla is not null)
            {
                hecho.Motivo = resuelta.Falla;
                await CerrarTurnoAsync(alias, hecho);
                return false;
            }
            afuera = resuelta.Afuera;
            // Los totales se calculan UNA vez, al empezar la tanda: al retomarla
            // quedan los de entonces.
            if (!ReferenceEquals(anterior, tanda))
            {
                tanda.Total = resuelta.Reciben.Count;
                tanda.SinMail = afuera.Count;
            }
            // This is where resuming happens: recipients with an Id at or below the last recorded
            // one are skipped. Progress is tracked by Id, so a recipient whose Id falls below
            // UltimoId after the batch started is never reached in this turn.
            List<AutomatizacionDestinatario> destinatarios =
                [.. resuelta.Reciben.Where(d => d.Id > tanda.UltimoId)];
            // Each round sends for at most PorTanda (3 minutes) from this point. The deadline is
            // checked before each recipient, so one slow send can run past it.
            DateTime hasta = DateTime.UtcNow + PorTanda;
            // Las fallas seguidas: si son muchas seguidas, el problema es del
            // sistema y se corta.
            List<(AutomatizacionDestinatario D, string Motivo)> seguidas = [];
            // Las fallas seguidas que ya no cortan pasan a la cuenta de la tanda (y a su lista, hasta MaxFallasListadas).
            void ResetearSeguidas()
            {
                foreach ((AutomatizacionDestinatario d, string m) in seguidas)
                {
                    tanda.Fallidos++;
                    if (tanda.Fallas.Count < MaxFallasListadas)
                        tanda.Fallas.Add($"{d.Nombre}: {m}");
                }
                seguidas.Clear();
            }
            int sinAnotar = 0;
            string? corte = null;
            completa = true;
            foreach (AutomatizacionDestinatario destinatario in destinatarios)
            {
                if (DateTime.UtcNow > hasta) 
                {
                    // se acabó el tiempo: retoma en la próxima vuelta
                    completa = false;
                    break;
                }
                (string? error, bool sinNovedades, bool apagar) =
                    await UnoDeLaTandaAsync(alias, config, porDestinatario, destinatario, turno, ct);
                if (apagar) 
                {
                    // la tanda entera sigue igual: se apaga sola, sin reintentar
                    hecho.Motivo = error;
                    hecho.Apagar = true;
                    completa = false;
                    break;
                }
                // A suppressed recipient counts as handled. UltimoId moves past it, so it is not
                // retried when the batch resumes.
                if (error is not null && FenriTecSupresion.EsSuprimido(error)) 
                {
                    // el destinatario está suprimido: no es un error del
                    // sistema, y la tanda sigue
                    seguidas.Add((destinatario, error));
                    ResetearSeguidas();
                    tanda.UltimoId = destinatario.Id;
                }
                else if (error is not null)
                {
                    seguidas.Add((destinatario, error));
                    if (seguidas.Count >= 5)
                    {
                        corte = error;
                        completa = false;
                        break;
                    }
                    // un fallo puntual: se sigue con los demás
                }
                else
                {
                    ResetearSeguidas();
                    if (sinNovedades)
                    {
                        tanda.SinNovedades++;
                    }
                    else
                    {
                        tanda.Enviados++;
                    }
                    tanda.UltimoId = destinatario.Id;
                }
                // Progress is written only every AnotarCada recipients. A crash between writes
                // repeats at most the recipients sent since the last write.
                if (++sinAnotar < AnotarCada)
                {
                    // se anota cada tanto: si la tarea corta acá, el próximo
                    // intento retoma desde donde quedó y no repite los envíos
                    // ya mandados.
                    continue;
                }
                sinAnotar = 0;
                // Each write is also an ownership check against the current reservation. Null
                // means another run took the turn or the row is gone, and this run must stop
                // without closing the turn.
                string? confirmada =
                    await AnotarTandaAsync(alias, fila, tanda, clave, intento, reserva, false, ct);
                if (confirmada is null)
                {
                    // ya no es el dueño: otra corrida levantó el turno
                    return false;
                }
                // The newly written reservation is what the next compare must match, so it has to
                // replace the old one.
                reserva = confirmada;
            }
            if (hecho.Apagar)
            {
                // la receta se apagó: el turno se cierra
                tanda.EnCurso = false;
                // EnCurso was set false just above, so a batch that switched itself off is never
                // resumed.
                await CerrarTurnoAsync(alias, hecho);
                return false;
            }
            if (corte is not null)
            {
                // muchas fallas seguidas: el próximo intento sigue desde ahí
                tanda.EnCurso = true;
                hecho.Motivo =
                    $"se cortó después de mandarle a {tanda.Enviados:N0} de {tanda.Total:N0} ({corte}). " +
                    "En el próximo intento sigue desde ahí";
                await CerrarTurnoAsync(alias, hecho);
                return false;
            }
            if (!completa)
            {
                // se acabó el tiempo: la próxima vuelta retoma desde el
                // último anotado (UltimoId) y suma lo que falta
                tanda.EnCurso = true;
                // This stores the pause reservation and the counters. The method returns true only
                // if this run still owned the turn, which tells the caller to come back for more.
                string? confirmada =
                    await AnotarTandaAsync(alias, fila, tanda, clave, intento, reserva, true, ct);
                return confirmada is not null;
            }
            // This resets the running failure tracking before closing, so the final counters in
            // the text are complete.
            ResetearSeguidas(); // lo que faltó anotar (los números del texto son completos)
            tanda.EnCurso = false;
            await CerrarTurnoAsync(alias, hecho);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) 
        {
            throw;
        }
        catch (Exception e) 
        {
            MyLogger.logger.Error
            (
                e,
                "Agenda · envío a cada destinatario {Codigo} «{Titulo}» (empresa {Alias}), turno {Turno}, intento {Intento}",
                fila.Codigo,
                hecho.Titulo,
                alias,
                clave,
                intento
            );
            // The batch stays in progress so the next attempt resumes from the last recorded Id.
            tanda.EnCurso = true;
            hecho.Motivo =
                "Hubo un error inesperado a mitad del envío; quedó registrado. En el próximo intento sigue desde donde quedó";
            await CerrarTurnoAsync(alias, hecho);
            return false;
        }
        // Al terminar la tanda completa se manda el resumen. Si no se puede
        // mandar, el turno igual ya quedó registrado en el Memo2.
        try 
        {
            await _envio.AvisarTandaAsync
            (
                alias,
                config,
                hecho.Titulo,
                tanda,
                afuera,
                CancellationToken.None
            );
        }
        catch (Exception e) 
        {
            MyLogger.logger.Warning
            (
                e,
                "Agenda · no se pudo mandar el resumen del envío a cada destinatario {Codigo} (empresa {Alias})",
                fila.Codigo,
                alias
            );
        }
        return false;
    }

    /// <summary>
    /// Le manda a UN destinatario: arma, personaliza y envía.
    /// </summary>
    /// <returns>
    /// El motivo (null si le salió), si era sin novedades (contar aparte), y si la
    /// receta se apagó (la tanda entera no corre). El llamador decide cuántas
    /// fallas seguidas son muchas y cuándo cortar.
    /// </returns>
    private async Task<(string? Error, bool SinNovedades, bool Apagar)> UnoDeLaTandaAsync
        (
            string alias,
            AutomatizacionConfigDTO config,
            IAutomatizacionPorDestinatario accion,
            AutomatizacionDestinatario destinatario,
            DateTime turno,
            CancellationToken ct
        )
    {
        try
        {
            // Se arma con la config personalizada para este destinatario.
            AutomatizacionConfigDTO personalizada =
                AutomatizacionVariables.Personalizar(config, destinatario, turno);
            AutomatizacionArmado armado =
                await accion.ArmarParaAsync(alias, personalizada, destinatario, turno, false, ct);
            if (armado.Motivo is not null)
            {
                // A build reason is returned as an error. Apagar is passed through so the caller
                // can switch off the whole batch instead of counting a failure.
                return (armado.Motivo, false, armado.Apagar);
            }
            // Data still loading counts as an ordinary failure for this recipient, so it adds to
            // the consecutive-failure count.
            if (armado.Progreso is not null)
            {
                // los datos todavía se están leyendo
                return ("los datos todavía se estaban leyendo", false, false);
            }
            // An empty result is skipped only when the config asks to send just when there is
            // something. Otherwise it is sent like any other.
            if (armado.SinNovedades && config.SoloSiHayAlgo)
            {
                return ((string?)null, true, false);
            }
            string? error = await _envio.EnviarADestinatarioAsync(alias, config, armado, destinatario, null, ct);
            return (error, false, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) 
        {
            throw;
        }
        catch (Exception e) 
        {
            MyLogger.logger.Error
            (
                e,
                "Agenda · envío a cada destinatario «{Nombre}» ({Id}) (empresa {Alias})",
                destinatario.Nombre,
                destinatario.Id,
                alias
            );
            return ("hubo un error inesperado al armarlo; quedó registrado", false, false);
        }
    }

    /// <summary>
    /// Anota en el Memo2 cómo va (contadores y terreno repasado) y confirma que
    /// esta corrida es la dueña.
    /// </summary>
    /// <returns>
    /// La reserva nueva, o <c>null</c> si otra corrida tomó el turno (o la fila
    /// ya no está).
    /// </returns>
    private async Task<string?> AnotarTandaAsync
        (
            string alias,
            Fila fila,
            AutomatizacionTandaDTO tanda,
            string clave,
            int intento,
            string reserva,
            bool pausa,
            CancellationToken ct
        )
    {
        DateTime ahoraUtc = DateTime.UtcNow;
        // The new reservation carries the current time. Rewriting it on every write serves as the
        // heartbeat that keeps this run from looking hung.
        string nueva = new AutomatizacionesService.Reserva(clave, intento, ahoraUtc).ToString();
        if (!await ReservarAsync(alias, fila.Empres, fila.Codigo, reserva, nueva, ct))
        {
            return null;
        }
        // The pause mark holds the reservation written by this round, so a later round can
        // recognise the pause it left.
        tanda.Pausa = pausa ? nueva : null;
        string audiencia = AutomatizacionReglas.NombreAudiencia(fila.Config.Audiencia, true);
        AutomatizacionEstadoDTO estado = new()
        {
            Turno = clave,
            Intentos = intento,
            UltimoIntento = ahoraUtc,
            UltimoEnvio = tanda.Enviados > 0 ? ahoraUtc : fila.Estado.UltimoEnvio,
            Ok = true,
            Resultado =
                $"Enviando: va por {tanda.Enviados + tanda.SinNovedades + tanda.Fallidos:N0} de {tanda.Total:N0} {audiencia}" +
                (tanda.Fallidos > 0 ? $" ({tanda.Fallidos:N0} no salieron)" : string.Empty) +
                ". Sigue sola.",
            Historial = fila.Estado.Historial,
            Tanda = tanda
        };
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Unlike CerrarTurnoAsync, this write takes no per-automation lock and keeps the history
        // read at the start of the run.
        SabioDbContext.ParametrosModel? dbFila =
            await db.Parametros.FirstOrDefaultAsync(p => p.Empres == fila.Empres && p.Codigo == fila.Codigo);
        if (dbFila is null)
        {
            return null;
        }
        dbFila.Memo2 = AutomatizacionJson.Escribir(estado);
        await db.SaveChangesAsync();
        return nueva;
    }

    /// <summary>
    /// Cierra el turno: anota el resultado y el historial en el Memo2, apaga la
    /// que era de una sola vez o se apagó, despierta a Selrovik si salió y, si ya
    /// no se reintenta, avisa que no salió.
    /// </summary>
    private async Task CerrarTurnoAsync(string alias, TurnoArmado hecho)
    {
        Fila fila = hecho.Fila;
        DateTime ahoraUtc = DateTime.UtcNow;
        DateTime ahora = CubosService.AhoraArgentina(ahoraUtc);
        bool ok = hecho.Motivo is null;
        string juntoCon = hecho.JuntoCon.Count == 0
            ? string.Empty
            : " Salió junto con " + string.Join(", ", hecho.JuntoCon.Select(t => "«" + t + "»")) + ".";
        // A one-off automation counts as finished when it succeeded, was switched off, or used its
        // third attempt. Before the third failed attempt it stays on so it can be retried.
        bool terminoUnaVez =
            fila.Config.Frecuencia == CuboEnvioFrecuencia.UnaVez
            && (ok || hecho.Apagar || hecho.Intento >= 3);
        // This note is added only when the one-off ended by itself. A switch-off already explains
        // itself in the result text.
        string apagada =
            terminoUnaVez && !hecho.Apagar
                ? " Era de una sola vez: quedó apagada."
                : string.Empty;
        bool esSelrovik = fila.Config.Plantilla == "SELROVIK";
        AutomatizacionTandaDTO? tanda = hecho.Tanda;
        string resultado;
        // A batch result takes precedence over every other text unless the automation was switched
        // off. In that case the switch-off reason is shown instead.
        if (tanda is not null && !hecho.Apagar)
        {
            resultado = TextoTanda(tanda, ahora, hecho, fila.Config);
        }
        else if (hecho.Repetido && esSelrovik)
        {
            resultado = $"El {ahora:dd/MM HH:mm} la condición trajo lo mismo que la vez anterior: Selrovik no corrió de nuevo.";
        }
        else if (hecho.Repetido)
        {
            resultado = $"El {ahora:dd/MM HH:mm} encontró lo mismo que la vez anterior: no se avisó de nuevo.";
        }
        else if (hecho.SinNovedades && esSelrovik)
        {
            resultado = $"El {ahora:dd/MM HH:mm} la condición no trajo nada: Selrovik no corrió.";
        }
        else if (hecho.SinNovedades && fila.Config.Plantilla == "VIGIA")
        {
            resultado = $"El {ahora:dd/MM HH:mm} el vigía no encontró nada.";
        }
        else if (hecho.SinNovedades)
        {
            resultado = $"El {ahora:dd/MM HH:mm} el período no tenía datos: no se mandó (sale sólo si hay algo).";
        }
        else if (ok && esSelrovik)
        {
            resultado = $"El {ahora:dd/MM HH:mm} arrancó la corrida: Selrovik la está trabajando.";
        }
        else if (ok)
        {
            string porWhatsApp =
                hecho.Envio?.PorWhatsApp == true ? ", también por WhatsApp" : string.Empty;
            string? fallaWhatsApp = hecho.Envio?.FallaWhatsApp;
            string porWhatsAppFallo =
                fallaWhatsApp is null ? string.Empty : " Por WhatsApp no salió: " + fallaWhatsApp + ".";
            resultado = $"Enviada el {ahora:dd/MM HH:mm}{porWhatsApp}.{juntoCon}{porWhatsAppFallo}";
        }
        else if (hecho.Apagar)
        {
            resultado = $"Se apagó el {ahora:dd/MM}: {hecho.Motivo}";
        }
        else
        {
            resultado = $"No salió ({hecho.Intento} de 3 intentos): {hecho.Motivo}";
        }
        resultado += apagada;
        AutomatizacionEstadoDTO estado = new()
        {
            Turno = hecho.Clave,
            Intentos = hecho.Intento,
            UltimoIntento = ahoraUtc,
            UltimoEnvio = ok && !hecho.SinNovedades && (tanda is null || tanda.Enviados != 0)
                ? ahoraUtc
                : fila.Estado.UltimoEnvio,
            Ok = ok,
            Resultado = resultado,
            Tanda = hecho.Tanda,
            Huella = ok && hecho.Huella is not null ? hecho.Huella : fila.Estado.Huella
        };
        // The lock is per company and code and is waited on without a token, so the history write
        // is never abandoned midway.
        SemaphoreSlim candado = AutomatizacionesService.Candado(alias, fila.Codigo);
        await candado.WaitAsync(CancellationToken.None);
        try
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            SabioDbContext.ParametrosModel? dbFila =
                await db.Parametros.FirstOrDefaultAsync(p => p.Empres == fila.Empres && p.Codigo == fila.Codigo);
            if (dbFila is not null)
            {
                // El historial: el resultado nuevo adelante y doce como mucho.
                // Si el turno viene de un chat que ya tiene su registro, queda
                // ése y el historial no cambia.
                List<AutomatizacionHistorialDTO> previos =
                    AutomatizacionJson.Leer<AutomatizacionEstadoDTO>(dbFila.Memo2)?.Historial
                    ?? fila.Estado.Historial;
                // When the turn comes from a chat that already has an entry, that entry's result
                // is copied to the state and no duplicate is added.
                if (hecho.ChatId is not null &&
                    previos.FirstOrDefault(h => h.ChatId == hecho.ChatId) is { } mismo)
                {
                    estado.Historial = previos;
                    estado.Ok = mismo.Ok;
                    estado.Resultado = mismo.Texto;
                }
                else
                {
                    estado.Historial =
                        [
                            new AutomatizacionHistorialDTO
                            {
                                Cuando = ahoraUtc,
                                Ok = ok,
                                Texto = resultado,
                                ChatId = hecho.ChatId,
                                EnCurso = ok && hecho.ChatId is not null
                            },
                            .. previos
                        ];
                    // Example: with 12 earlier entries plus the new one, the oldest is dropped and
                    // 12 remain, newest first.
                    estado.Historial = [.. estado.Historial.Take(12)];
                }
                dbFila.Memo2 = AutomatizacionJson.Escribir(estado);
                // Only the enabled flag is cleared; the row stays, so the automation remains
                // visible.
                if (hecho.Apagar || terminoUnaVez)
                {
                    // una sola vez (o apagada): queda apagada (queda visible)
                    dbFila.Boole1 = false;
                }
                await db.SaveChangesAsync();
            }
        }
        finally
        {
            candado.Release();
        }
        // Selrovik is woken only after the outcome has been saved.
        if (ok)
        {
            // A Selrovik se lo despierta recién con el resultado ya confirmado.
            await DespertarSelrovikAsync(alias, hecho);
            return;
        }
        if (hecho.Apagar)
        {
            MyLogger.logger.Warning
            (
                "Agenda · automatización {Codigo} «{Titulo}» (empresa {Alias}) se apagó en el turno {Turno}: {Motivo}",
                fila.Codigo, hecho.Titulo, alias, hecho.Clave, hecho.Motivo
            );
        }
        else
        {
            MyLogger.logger.Warning
            (
                "Agenda · automatización {Codigo} «{Titulo}» (empresa {Alias}) no salió, turno {Turno}, intento {Intento} de {Maximo}: {Motivo}",
                fila.Codigo, hecho.Titulo, alias, hecho.Clave, hecho.Intento,
                3, hecho.Motivo
            );
        }
        // The problem notice goes out only when the automation was switched off or the third
        // attempt failed. Earlier failures are just logged and retried.
        if (!hecho.Apagar && hecho.Intento < 3)
        {
            return;
        }
        try
        {
            // Con Selrovik se avisa a quienes se enteran; si no, a quien la creó.
            IEnumerable<int> avisados = esSelrovik
                ? QuienesSeEnteran(fila.Config)
                : [fila.Config.CreadoPor];
            foreach (int id in avisados)
            {
                await _envio.AvisarProblemaAsync(alias, fila.Codigo, id, hecho.Titulo, resultado, CancellationToken.None);
            }
        }
        catch (Exception e)
        {
            MyLogger.logger.Warning
            (
                e,
                "Agenda · no se pudo avisar a quien creó la automatización {Codigo} (empresa {Alias}) que no salió",
                fila.Codigo,
                alias
            );
        }
    }

    /// <summary>
    /// Despierta a Selrovik con el vigía que acaba de detectar algo (y ya está
    /// anotado), para que lo trabaje.
    /// </summary>
    private async Task DespertarSelrovikAsync(string alias, TurnoArmado hecho)
    {
        AutomatizacionSelrovikDTO? vigia = hecho.Fila.Config.Selrovik;
        string? contenido = hecho.Armado?.ParaSelrovik;
        // Nothing happens when there is no wake service, nothing new was found, there is no Selrovik
        // config or content, or no creator to act as.
        if (_selrovik is null || hecho.SinNovedades || vigia is null || contenido is null
            || hecho.Fila.Config.CreadoPor <= 0)
        {
            return;
        }
        try 
        {
            await _selrovik.DespertarAsync
            (
                alias,
                hecho.Fila.Config.CreadoPor,
                vigia,
                hecho.Titulo,
                contenido
            );
        }
        catch (Exception e)
        {
            MyLogger.logger.Warning
            (
                e,
                "Agenda · no se pudo despertar a Selrovik con el vigía {Codigo} (empresa {Alias})",
                hecho.Fila.Codigo,
                alias
            );
        }
    }

    /// <summary>El resultado que se anota (y se ve en la grilla) al cerrar una tanda.</summary>
    private static string TextoTanda
        (
            AutomatizacionTandaDTO tanda,
            DateTime ahora,
            TurnoArmado hecho,
            AutomatizacionConfigDTO config
        )
    {
        string audiencia =
            AutomatizacionReglas.NombreAudiencia(config.Audiencia, true);
        if (hecho.Motivo is not null)
        {
            return $"No terminó ({hecho.Intento} de 3 intentos): {hecho.Motivo}.";
        }
        // A total of zero means no recipient passed the filters with a valid mail. It is reported
        // as "nothing sent" rather than as "sent to 0 of 0".
        if (tanda.Total == 0)
        {
            return $"El {ahora:dd/MM HH:mm} ningún {AutomatizacionReglas.NombreAudiencia(config.Audiencia, false)} con mail válido cumplía los filtros: no salió nada" +
                   (tanda.SinMail > 0 ? $" ({tanda.SinMail:N0} sin mail válido)." : ".");
        }
        return $"Enviada el {ahora:dd/MM HH:mm} a {tanda.Enviados:N0} de {tanda.Total:N0} {audiencia}" +
               (tanda.SinNovedades > 0 ? $"; {tanda.SinNovedades:N0} no tenían nada en el período" : string.Empty) +
               (tanda.Fallidos > 0 ? $"; a {tanda.Fallidos:N0} no les salió" : string.Empty) +
               (tanda.SinMail > 0 ? $"; {tanda.SinMail:N0} quedaron afuera por el mail" : string.Empty) + ".";
    }

    /// <returns>
    /// <c>true</c> si la reserva seguía siendo <paramref name="leido"/> y en su
    /// lugar quedó <paramref name="nuevo"/>; <c>false</c> si otra corrida la tomó
    /// en el hueco.
    /// </returns>
    private async Task<bool> ReservarAsync
        (
            string alias,
            short empres,
            string codigo,
            string leido,
            string nuevo,
            CancellationToken ct
        )
    {
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        // Sólo si la reserva sigue siendo la leída (o no había ninguna).
        System.Linq.IQueryable<SabioDbContext.ParametrosModel> actual =
            db.Parametros.Where(p => p.Empres == empres && p.Codigo == codigo);
        // An empty expected reservation also matches a null column, so the first run can claim a
        // row that was never reserved.
        actual = string.IsNullOrEmpty(leido)
            ? actual.Where(p => p.Texto2 == null || p.Texto2 == string.Empty)
            : actual.Where(p => p.Texto2 == leido);
        // This is a single conditional update in the database. Two runs racing for the same
        // reservation cannot both match it.
        int afectadas = await actual.ExecuteUpdateAsync(u => u.SetProperty(p => p.Texto2, nuevo), ct);
        // Success requires exactly one row to change. Zero changed rows means the reservation
        // moved or the row no longer exists.
        return afectadas == 1;
    }

    /// <summary>
    /// Marca el último turno de una receta activa como ya saltado, sin
    /// mandarlo ni avisar, salvo que ese turno ya esté reservado.
    /// </summary>
    private void SaltearTurnoPasado
        (
            SabioDbContext.ParametrosModel fila,
            AutomatizacionConfigDTO config
        )
    {
        if (!config.Activo
            || CuboEnvioAgenda.UltimoTurno(config, Ahora()) is not { } turno)
        {
            return;
        }
        string clave = CuboEnvioAgenda.Clave(turno);
        // A reservation already on this turn key, from a live run or an earlier skip, is left as
        // is.
        if (AutomatizacionesService.Reserva.Leer(fila.Texto2)?.Turno == clave)
        {
            // ya está tomada esa clave de turno: no se toca
            return;
        }
        // Se marca con todos los intentos y una actividad más vieja que un
        // intento colgado: ya no se toma.
        fila.Texto2 =
            new AutomatizacionesService.Reserva(clave, 3, DateTime.UtcNow - IntentoColgado - TimeSpan.FromMinutes(1))
                .ToString();
    }

}
