using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Las recetas por dentro: prenderlas, apagarlas, borrarlas y mandar la prueba.
/// Prender mira si se puede; <b>no manda nada</b>. La corrida la hace el scheduler.
/// </summary>
public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
{
    // ---------------- Prender o apagar ----------------

    public async Task<AutomatizacionRespuestaDTO> ActivarAsync(AutomatizacionActivarRequestDTO request)
    {
        // Every failure path returns this same instance through Fallar, so the caller always gets
        // a response object and never an exception.
        AutomatizacionRespuestaDTO dto = new();

        try
        {
            var (alias, idUsuario) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
            }

            AutomatizacionUsuario usuario = await UsuarioAsync(alias, idUsuario);

            using var db = _dbFactory.CreateDbContext(alias);

            // A missing request or code becomes an empty code, which finds no row and takes the
            // not-found reply.
            string codigo = request?.Codigo?.Trim() ?? string.Empty;
            ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
            AutomatizacionesService.Fila? leida = fila == null ? null : LeerFila(fila);
            if (leida == null)
            {
                return Fallar(dto, CreateNotFoundError("Esa automatización ya no existe: puede que la hayan borrado. Recargá la agenda."));
            }

            if (!PuedeUsar(usuario, leida.Config))
            {
                return Fallar(dto, CreateUnauthorizedError(
                    "La puede prender o apagar quien la creó, su responsable o un usuario root."));
            }

            // Prender las recetas de la Agenda exige que la empresa tenga la Agenda. Apagar o borrar
            // no: podés querer sacar de circulación una automatización de una empresa a la que le
            // quitaron la Agenda.
            if (request!.Activo
                && leida.Config.Plantilla != "SELROVIK"
                && ConAgenda(alias) == false)
            {
                return Fallar(dto, CreateParameterError(MsgSinAgendaSoloApagar));
            }

            // It starts with the current user so that mapping can name the creator without another
            // lookup when it is the same person.
            Dictionary<int, AutomatizacionUsuario> creadores = new()
            {
                [usuario.Numero] = usuario,
            };

            if (request.Activo)
            {
                // The flag is set on the copy that was read before the checks run, so
                // UnaVezQuePaso and MapearAsync judge it as it would be once switched on. Only
                // fila.Boole1 below is what gets saved.
                leida.Config.Activo = true;

                string? faltan = UnaVezQuePaso(leida.Config);
                if (faltan != null)
                {
                    return Fallar(dto, CreateParameterError(faltan));
                }

                AutomatizacionDTO predefinida = await MapearAsync(alias, leida, usuario, creadores);
                string? motivo = predefinida.NoAplica;
                if (motivo != null)
                {
                    return Fallar(dto, CreateParameterError("No se puede prender: " + motivo));
                }
            }

            // fila cannot be null here, because leida is only non-null when a row was read.
            fila!.Boole1 = request.Activo;

            // Al prender, lo de antes del encendido no tiene por qué mandarse después: se salta el
            // turno anterior al de ahora.
            if (request.Activo)
            {
                // This has to run before SaveChangesAsync so the skipped turn is saved together
                // with the on flag. Otherwise the scheduler, once woken, could fire the turn that
                // came due before it was switched on.
                SaltearTurnoPasado(fila, leida.Config);
            }

            await db.SaveChangesAsync();
            // The worker is only woken after the save, so it picks up the new state.
            AgendaWorker.DespertarAutomatizaciones(alias); // que mire ya si le toca disparar

            // The row is read again because SaltearTurnoPasado may have changed it, and the reply
            // and the audit have to show what was saved.
            leida = LeerFila(fila)!;
            dto.Automatizacion = await MapearAsync(alias, leida, usuario, creadores);
            await AuditarAsync(alias, usuario.Numero,
                $"Agenda: {(request.Activo ? "prendió" : "apagó")} la automatización «{dto.Automatizacion.Titulo}».",
                leida.Codigo);

            dto.Mensaje = request.Activo ? MensajeGuardado(leida.Config) : "Apagada: queda guardada pero no sale hasta que la prendas.";
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "prender o apagar una automatización", $"código {request?.Codigo}, activa {request?.Activo}");
            return Fallar(dto, CreateGenericError("No se pudo cambiar la automatización. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex));
        }
    }

    // ---------------- Borrarla ----------------

    public async Task<AutomatizacionRespuestaDTO> EliminarAsync(string? codigo)
    {
        AutomatizacionRespuestaDTO dto = new();

        try
        {
            var (alias, idUsuario) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
            }

            AutomatizacionUsuario usuario = await UsuarioAsync(alias, idUsuario);

            using var db = _dbFactory.CreateDbContext(alias);

            string cod = codigo?.Trim() ?? string.Empty;
            ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == cod);
            AutomatizacionesService.Fila? leida = fila == null ? null : LeerFila(fila);
            if (leida == null)
            {
                // Deleting is idempotent: a code that is already gone returns a reply with no
                // error and no message.
                return dto; // ya no estaba: ya está borrada
            }

            if (!PuedeBorrar(usuario, leida.Config))
            {
                return Fallar(dto, CreateUnauthorizedError(
                    leida.Config.Responsable > 0
                        ? "Está asignada a alguien: la borra Seguridad (o un usuario root). Mientras, la podés pausar."
                        : "La puede borrar quien la creó (o un usuario root)."));
            }

            db.Parametros.Remove(fila!);
            await db.SaveChangesAsync();

            // Si la tenía en un lugar del menú, se va con ella: no quedan entradas que no llevan a ninguna parte.
            if (leida.Config.Menu)
            {
                // The row is already deleted and saved at this point. A failure while removing the
                // menu entry is only logged, so the delete still reports success.
                try
                {
                    await OcultarDelMenuAsync(alias, leida.Codigo);
                }
                catch (Exception limpiarEx)
                {
                    Registrar(limpiarEx, "sacar del menú una automatización borrada", $"código {leida.Codigo}");
                }
            }

            AgendaWorker.DespertarAutomatizaciones(alias); // que deje de contar con ella si estaba en fila
            await AuditarAsync(alias, usuario.Numero,
                $"Agenda: borró la automatización {leida.Codigo} ({leida.Config.Plantilla}, {leida.Config.Nombre ?? "sin nombre"}).",
                leida.Codigo);

            dto.Mensaje = leida.DeCubos ? "Borrada: el envío del diseño ya no sale (tampoco aparece en Cubos OLAP)." : "Automatización borrada.";
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "borrar una automatización", $"código {codigo}");
            return Fallar(dto, CreateGenericError("No se pudo borrar la automatización. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex));
        }
    }

    // ---------------- Mandar la prueba ----------------

    public async Task<AutomatizacionRespuestaDTO> ProbarAsync(AutomatizacionGuardarRequestDTO request, CancellationToken ct)
    {
        AutomatizacionRespuestaDTO dto = new();

        string? consultaMal = null;

        try
        {
            var (alias, idUsuario) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
            }

            AutomatizacionConfigDTO config = Normalizar(request?.Config);

            string? malo = AutomatizacionReglas.Validar(config);
            if (malo != null)
            {
                return Fallar(dto, CreateParameterError(malo));
            }

            IAutomatizacionAccion? accion = Accion(config.Plantilla);
            if (accion == null)
            {
                return Fallar(dto, CreateParameterError("Esa plantilla no existe."));
            }

            // Recetas de la Agenda sin la Agenda montada. Se rechaza antes de tocar el cubo o el
            // motor: lo que importa es por qué, no el error que aparecería después.
            if (config.Plantilla != "SELROVIK" && ConAgenda(alias) == false)
            {
                return Fallar(dto, CreateParameterError(MsgSoloEncargos));
            }

            AutomatizacionUsuario usuario = await UsuarioAsync(alias, idUsuario);

            var describir = await accion.DescribirAsync(alias, config, usuario);
            // The first non-null reason wins, in this order: the action's own description, then
            // the query, then the recipients.
            string? noAplica = describir.NoAplica ?? ValidarConsulta(usuario, config) ?? ValidarDestinatarios(usuario, config);
            if (noAplica != null)
            {
                return Fallar(dto, CreateUnauthorizedError(noAplica));
            }

            // The creator is set only after every check has passed, and it is always the person
            // running the test, whatever the config carried.
            config.CreadoPor = (int)usuario.Numero;
            config.CreadoPorNombre = usuario.Nombre;

            // Una automatización que escucha el sistema: la prueba es tocarlo y ver qué llega.
            if (config.Evento != null)
            {
                string? noLoEscucho = ValidarEscucha(usuario, config.Evento);
                if (noLoEscucho != null)
                {
                    return Fallar(dto, CreateUnauthorizedError(noLoEscucho));
                }

                string? casoMal = await ValidarCasosAsync(alias, config.Evento);
                if (casoMal != null)
                {
                    return Fallar(dto, CreateParameterError(casoMal));
                }

                // consultaMal is only assigned when there is a query. It is declared outside the
                // try but only read inside it.
                if (!string.IsNullOrWhiteSpace(config.Consulta)
                    && (consultaMal = await ProbarConsultaDeEventoAsync(alias, config)) != null)
                {
                    return Fallar(dto, CreateParameterError(consultaMal));
                }

                dto.Mensaje = await ProbarEventoAsync(alias, config, ct);
                return dto;
            }

            // Selrovik es distinto en todo: no manda nada, le abre un encargo a él.
            if (config.Plantilla == "SELROVIK")
            {
                // SELROVIK runs without ConTope, with the plain token, so the time limit from Plazo
                // does not apply to it.
                return await CorrerEncargoAsync(alias, request?.Codigo, config, accion, usuario, ct);
            }

            // Recetas por destinatario («mandale a cada cajero sus ventas de ayer», o al creador
            // de la tarea): no se puede mandar el mismo mail a todos, porque el contenido es suyo.
            if (AutomatizacionReglas.EsMasiva(config))
            {
                return await ProbarADestinatarioAsync(alias, config, accion, usuario,
                    request?.ProbarCon ?? 0,
                    tope => ConTope(config.Plazo, ct, tope), ct);
            }

            AutomatizacionArmado armado = await ConTope(config.Plazo, ct,
                tope => accion.ArmarAsync(alias, config, Ahora(), true, tope));
            // Progreso means the data is still being read within the time limit. The test is
            // refused rather than sending something incomplete.
            if (armado.Progreso != null)
            {
                return Fallar(dto, CreateParameterError(MsgSigueLeyendo));
            }
            if (armado.Motivo != null)
            {
                return Fallar(dto, CreateParameterError(armado.Motivo));
            }

            // The true flag marks this as a test send, the same as in ArmarAsync.
            AutomatizacionEnvioResultado envio = await _envio.EnviarAsync(alias, config, armado, true, ct);
            if (envio.Motivo != null)
            {
                return Fallar(dto, CreateParameterError("No salió la prueba: " + envio.Motivo));
            }

            dto.Mensaje = $"Prueba enviada a {string.Join(", ", envio.Destinatarios)}"
                + (envio.PorWhatsApp ? " y por WhatsApp" : string.Empty) + "."
                + (envio.FallaWhatsApp != null ? $" Por WhatsApp no salió: {envio.FallaWhatsApp}." : string.Empty)
                + (armado.SinNovedades && config.SoloSiHayAlgo
                    ? " Ojo: el período no tiene datos, así que con «sólo si hay algo» hoy no saldría."
                    : string.Empty);
            return dto;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fallar(dto, CreateParameterError("Se canceló la prueba."));
        }
        catch (Exception ex)
        {
            Registrar(ex, "probar una automatización",
                $"código {request?.Codigo ?? "(sin guardar)"}, plantilla {request?.Config?.Plantilla}");
            return Fallar(dto, CreateGenericError("No se pudo mandar la prueba. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex));
        }
    }

    // ---------------- Encargos a Selrovik ----------------

    /// <summary>
    /// Prueba del encargo: arma el encargo como lo haría un turno programado, le abre a Selrovik
    /// una charla nueva con la corrida y devuelve el identificador de esa charla para que el
    /// cliente la abra.
    /// </summary>
    private async Task<AutomatizacionRespuestaDTO> CorrerEncargoAsync(string alias, string? codigo,
        AutomatizacionConfigDTO config, IAutomatizacionAccion accion, AutomatizacionUsuario usuario, CancellationToken ct)
    {
        AutomatizacionRespuestaDTO dto = new();

        // The plain token is passed here, where the other templates get the one limited by
        // ConTope.
        AutomatizacionArmado armado = await accion.ArmarAsync(alias, config, Ahora(), true, ct);
        if (armado.Motivo != null)
        {
            return Fallar(dto, CreateParameterError(armado.Motivo));
        }

        // Si hoy la condición no trajo nada, se le avisa a Selrovik que es una corrida a mano.
        string? pendiente = armado.SinNovedades
            ? "La condición hoy no trajo nada: en un turno programado no habrías corrido. " +
              "Es una corrida a mano: trabajá el encargo igual y decilo en tu respuesta."
            : armado.ParaSelrovik;

        // Una receta guardada de Selrovik, que corre quien la prueba, queda anotada en su historial.
        // La prueba de una receta sin guardar no se anota en ningún historial.
        string? guardada = null;
        if (!string.IsNullOrWhiteSpace(codigo))
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            string cod = codigo.Trim();
            // This is a read-only lookup, so it is not tracked and nothing here is saved.
            ParametrosModel? fila = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == cod, ct);
            AutomatizacionesService.Fila? leida = fila == null ? null : LeerFila(fila);
            // The run is only recorded against the saved recipe when that recipe is a SELROVIK one
            // and the person testing it is its runner. In any other case the run goes ahead with
            // no code attached.
            if (leida != null
                && leida.Config.Plantilla == "SELROVIK"
                && Corredor(leida.Config) == usuario.Numero)
            {
                guardada = leida.Codigo;
            }
        }

        string titulo = AccionEncargoSelrovik.Titulo(config);
        AutomatizacionCorridaInicio inicio = await _encargos.IniciarAsync(alias,
            new AutomatizacionCorrida(guardada, titulo, (int)usuario.Numero, config.Encargo, pendiente, "«Correr ahora»", true),
            ct);
        // A null ChatId means the run did not start. The Motivo that came back is shown if there
        // is one.
        if (inicio.ChatId == null)
        {
            return Fallar(dto, CreateParameterError(inicio.Motivo ?? "Selrovik no pudo arrancar la corrida."));
        }

        // La corrida a mano queda anotada primera en el historial de la receta, con este mismo chat.
        if (guardada != null)
        {
            await AnotarCorridaAManoAsync(alias, guardada, inicio.ChatId, usuario);
        }

        dto.ChatId = inicio.ChatId;
        dto.Mensaje = $"Selrovik arrancó la corrida en una charla nueva («{inicio.ChatTitulo ?? titulo}»): la ves en Selrovik."
            + (armado.SinNovedades
                ? " Ojo: hoy la condición no trae nada, así que en un turno programado no correría."
                : string.Empty);
        return dto;
    }

    /// <summary>
    /// «Correr ahora» a mano deja su corrida anotada en lo más alto del historial. Si no se puede
    /// anotar, sólo queda registrado: la corrida ya arrancó.
    /// </summary>
    private async Task AnotarCorridaAManoAsync(string alias, string codigo, string chatId,
        AutomatizacionUsuario usuario)
    {
        SemaphoreSlim candado = Candado(alias, codigo);
        // CancellationToken.None keeps the history note from being dropped halfway once the run
        // has started. The per-recipe lock makes history writes to the same code happen one at a
        // time, so two notes never overwrite each other's list.
        await candado.WaitAsync(CancellationToken.None);
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, CancellationToken.None);
            AutomatizacionesService.Fila? leida = fila == null ? null : LeerFila(fila);
            // Runs are told apart by ChatId, so calling this twice for the same chat adds only one
            // entry.
            if (leida == null || leida.Estado.Historial.Any(h => h.ChatId == chatId))
            {
                // The code may have been deleted since the run started, and that is not an error.
                return; // ya estaba anotada, o la borraron mientras tanto: nada que hacer
            }

            DateTime ahora = Ahora();
            string texto = $"El {ahora:dd/MM HH:mm} {usuario.Nombre} la corrió a mano: Selrovik la está trabajando.";

            AutomatizacionEstadoDTO e = leida.Estado;
            // Newest first, and the history keeps at most 12 entries. Example: with 12 already
            // stored, the new one goes in and the oldest drops out.
            e.Historial = new[]
                {
                    new AutomatizacionHistorialDTO
                    {
                        // Cuando is stored in UTC, while the text shows the time from Ahora().
                        Cuando = DateTime.UtcNow,
                        Ok = true,
                        Texto = texto,
                        ChatId = chatId,
                        EnCurso = true,
                    },
                }
                .Concat(e.Historial)
                .Take(12)
                .ToList();
            e.Ok = true;
            e.Resultado = texto;

            fila!.Memo2 = AutomatizacionJson.Escribir(e);
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // This only logs, because the run has already started and the reply should not fail
            // because of the note.
            Comunes.MyLogger.logger.Warning(ex,
                "Agenda · encargo a Selrovik {Codigo} (empresa {Alias}): no se pudo anotar la corrida a mano {Chat}",
                codigo, alias, chatId);
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// Prueba de una receta que se manda a cada destinatario: arma el mail con los datos de uno
    /// (el elegido o el primero que recibe) y te lo manda a vos, nunca a él. Además cuenta a
    /// cuántos les llega y cuántos quedan afuera por no tener un mail válido.
    /// </summary>
    private async Task<AutomatizacionRespuestaDTO> ProbarADestinatarioAsync(string alias,
        AutomatizacionConfigDTO config, IAutomatizacionAccion accion, AutomatizacionUsuario usuario,
        int probarCon, Func<Func<CancellationToken, Task<AutomatizacionArmado>>, Task<AutomatizacionArmado>> conTope,
        CancellationToken ct)
    {
        AutomatizacionRespuestaDTO dto = new();

        // The test always goes to the user's own mail and never to the recipient, so without that
        // mail there is nowhere to send it.
        if (usuario.Email == null)
        {
            return Fallar(dto, CreateParameterError(
                "La prueba te llega a vos (nunca al destinatario): cargá tu mail en tu usuario para recibirla."));
        }
        // Only actions that can build one mail per recipient can be tested this way, even if
        // EsMasiva accepted the config.
        if (accion is not IAutomatizacionPorDestinatario cadaUno)
        {
            return Fallar(dto, CreateParameterError("Esta receta no se manda a cada destinatario."));
        }

        AutomatizacionAudienciaResuelta audiencia = await _audiencias.ResolverAsync(alias, config, ct);
        if (audiencia.Falla != null)
        {
            return Fallar(dto, CreateParameterError(audiencia.Falla));
        }
        string quienes = AutomatizacionReglas.NombreAudiencia(config.Audiencia, true);

        // El que eligió para probar; si no eligió ninguno, el primero que recibe.
        AutomatizacionDestinatario? destinatario = probarCon > 0
            ? audiencia.Candidatos.FirstOrDefault(d => d.Id == probarCon)
            : audiencia.Reciben.FirstOrDefault();
        if (destinatario == null)
        {
            return Fallar(dto, CreateParameterError(probarCon > 0
                ? "Ése ya no está entre los que reciben (cambió el mail o los filtros): elegí otro."
                : "Ningún " + AutomatizacionReglas.NombreAudiencia(config.Audiencia, false)
                    + " con mail válido cumple los filtros: no le llegaría a nadie."));
        }

        // El mismo momento para personalizar y para armar.
        DateTime turno = Ahora();

        AutomatizacionArmado armado = await conTope(t => cadaUno.ArmarParaAsync(
            alias, AutomatizacionVariables.Personalizar(config, destinatario, turno), destinatario, turno,
            true, t));
        if (armado.Progreso != null)
        {
            return Fallar(dto, CreateParameterError(MsgSigueLeyendo));
        }
        if (armado.Motivo != null)
        {
            return Fallar(dto, CreateParameterError($"Con {destinatario.Nombre}: {armado.Motivo}"));
        }

        string? noSalio = await _envio.EnviarADestinatarioAsync(alias, config, armado, destinatario,
            usuario.Email, ct);
        if (noSalio != null)
        {
            return Fallar(dto, CreateParameterError("No salió la prueba: " + noSalio));
        }

        // The counts come from the resolved audience, not from the one person who was sampled.
        // Example: 40 receive it and 3 are left out, giving "40 … (3 quedan afuera …)".
        dto.Mensaje = $"Prueba enviada a tu mail ({usuario.Email}): así le llega a {destinatario.Nombre}. "
            + $"Con esta configuración le llega a {audiencia.Reciben.Count:N0} {quienes}"
            + (audiencia.Afuera.Count > 0
                ? $" ({audiencia.Afuera.Count:N0} quedan afuera por no tener un mail válido)."
                : ".")
            + (armado.SinNovedades && config.SoloSiHayAlgo
                ? $" Ojo: a {destinatario.Nombre} no le toca nada en el período, así que a él no le saldría."
                : string.Empty);
        return dto;
    }
}
