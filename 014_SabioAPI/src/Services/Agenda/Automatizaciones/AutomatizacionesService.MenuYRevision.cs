using System.Linq.Expressions;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Automatizaciones en el menú de cada empresa: el nodo que abre la hoja y la publicación en el menú.
/// </summary>
public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
{
    /// <summary>
    /// Publica la automatización en el rincón del menú del que escucha el usuario más la ramita «Atrás»,
    /// y le da el permiso del renglón. Indelebles los dos: sobreviven a que se rehagan el árbol y los
    /// permisos, y se rehacen solos cada vez que la automatización se guarda.
    /// </summary>
    /// <returns>
    /// El mensaje que el diálogo de guardado muestra solo; <see langword="null"/> cuando no hay nada que contar.
    /// </returns>
    private async Task<string?> PublicarEnMenuAsync(string alias, string codigo, string titulo,
        AutomatizacionConfigDTO config, AutomatizacionConfigDTO? anterior)
    {
        string rama;
        int usuario;
        // Only SELROVIK automations are published. There is nothing to do when the menu is neither on
        // now nor was on before.
        if (config.Plantilla != "SELROVIK" || (!config.Menu && anterior?.Menu != true))
        {
            return null;
        }

        // The menu was on before and is now off: it is hidden and the user is told.
        if (!config.Menu)
        {
            await OcultarDelMenuAsync(alias, codigo);
            return "Ya no está en el menú.";
        }

        await using var db = _dbFactory.CreateDbContext(alias);
        var uc = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigo);
        // With no branch chosen, the branch with the lowest code is used; that throws when no
        // branches exist.
        rama = config.Rama ?? await AsegurarRamaSitios(db);
        var expuesto = Recortar(titulo, ConsultasDePrueba);
        if (uc == null)
        {
            // The menu row is created only the first time; afterwards the same row is overwritten
            // and shown again.
            uc = new UsecaseModel { Codigo = codigo, Nodo = codigo, Bloque = false };
            db.Usecase.Add(uc);
        }

        uc.Descri = expuesto;
        uc.Label = expuesto;
        uc.Rama = rama;
        uc.Esnodo = true;
        uc.Formul = FormularioMenu;
        uc.Oculta = false;
        await db.SaveChangesAsync();

        // El rincón del dueño, y el del usuario al que se le asigna (los dos son el mismo en el uso normal;
        // cambia cuando el administrador guarda la automatización de otro).
        usuario = Corredor(config);
        var antes = anterior?.Menu == true ? Corredor(anterior) : 0;
        // Permissions are touched only when the runner differs from the one already published;
        // saving again with the same runner changes nothing.
        if (antes != usuario)
        {
            foreach (var numero in new[] { usuario, config.CreadoPor }
                .Where(n => n > 0 && n <= short.MaxValue).Distinct())
            {
                var n = (short)numero;
                var yaTiene = await db.Perusuarios.AsNoTracking()
                    .AnyAsync(p => p.Usuari == n && p.Casous == codigo && p.Habili);
                // A permission is granted only when the user does not already have it enabled.
                if (!yaTiene)
                {
                    await _gestionUsuarios.GrabarPermisosUsuarioAsync(alias, new GrabarPermisosMatrizDTO
                    {
                        Numero = n,
                        Items = new List<PermisoMatrizLineaDTO> { new() { Codigo = codigo, Habili = true } },
                    });
                }
            }

            // Y al anterior se le retira, si es que quedó anclado al suyo por algún camino: si no,
            // la automatización le seguiría apareciendo en el menú. Al dueño no se le toca.
            if (antes > 0 && antes <= short.MaxValue && antes != config.CreadoPor)
            {
                var n = (short)antes;
                var estaba = await db.Perusuarios.AsNoTracking()
                    .AnyAsync(p => p.Usuari == n && p.Casous == codigo);
                if (estaba)
                {
                    await _gestionUsuarios.GrabarPermisosUsuarioAsync(alias, new GrabarPermisosMatrizDTO
                    {
                        Numero = n,
                        Items = new List<PermisoMatrizLineaDTO> { new() { Codigo = codigo, Habili = false } },
                    });
                }
            }
        }

        // The tree, node and permission caches are cleared so the change shows up without waiting.
        await InvalidarMenuAsync(alias);
        // The message names the branch by its path, falling back to the default label when the
        // branch is not found.
        var hacia = string.Equals(rama, RamaPorDefecto, StringComparison.OrdinalIgnoreCase)
            ? EtiquetaRamaPorDefecto
            : (await ListarOpcionesRamas(alias)).FirstOrDefault(r => string.Equals(r.Codigo, rama, StringComparison.OrdinalIgnoreCase))
                ?.Ruta ?? EtiquetaRamaPorDefecto;
        return $"Está en el menú, en «{hacia}».";
    }

    /// <summary>
    /// La apaga y le suelta la cuerda a todo el mundo, indelebles incluidos: cerrarle el menú a uno la
    /// sigue mostrando si queda el permiso; dejarla apagada sin borrarle los permisos, que no le sirve
    /// a nadie.
    /// </summary>
    private async Task OcultarDelMenuAsync(string alias, string codigo)
    {
        await using var db0 = _dbFactory.CreateDbContext(alias);
        // Only rows that use the menu form are hidden, but user and group permissions for the code
        // are removed whatever the form.
        var uc = await db0.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigo && u.Formul == FormularioMenu);
        if (uc != null)
        {
            uc.Oculta = true;
        }

        db0.Perusuarios.RemoveRange(await db0.Perusuarios.Where(p => p.Casous == codigo).ToListAsync());
        db0.Pergrupo.RemoveRange(await db0.Pergrupo.Where(p => p.Casous == codigo).ToListAsync());
        await db0.SaveChangesAsync();
        await InvalidarMenuAsync(alias);
    }

    /// <summary>Lo que muestra su hoja.</summary>
    public async Task<AutomatizacionDetalleDTO> DetalleAsync(string codigo)
    {
        var dto = new AutomatizacionDetalleDTO();
        try
        {
            // A null alias means the session has no company or user, and the call is answered as
            // unauthorized.
            var (alias, numero) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
            }

            var usuario = await UsuarioAsync(alias, numero);
            var visible = await FilaVisibleAsync(alias, usuario, codigo);
            var fila = visible.Fila;
            if (fila == null)
            {
                return Fallar(dto, visible.Error);
            }

            dto.Usuario = (int)usuario.Numero;
            // A user who can see the sheet may still be unable to run it; PuedeUsar is reported
            // separately.
            dto.PuedeUsar = PuedeUsar(usuario, fila.Config);
            dto.Automatizacion = await MapearAsync(alias, fila, usuario, new Dictionary<int, AutomatizacionUsuario>
            {
                [usuario.Numero] = usuario,
            });
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "abrir una automatización", $"código {codigo}");
            return Fallar(dto, CreateGenericError("No se pudo abrir la automatización. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, 500));
        }
    }

    /// <summary>
    /// Sale a mandar con lo de antes, sin llamar a la IA: la jefa de compras ya revisó la lista, y la
    /// charla de la primera vez queda anotada en <b>Texto2</b> por si alguna vez se quiere volver a mirar.
    /// </summary>
    public async Task<AutomatizacionCorridaDTO> CorridaAsync(string codigo, string? chatId)
    {
        var dto = new AutomatizacionCorridaDTO();
        try
        {
            var (alias, numero) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
            }

            var usuario = await UsuarioAsync(alias, numero);
            var visible = await FilaVisibleAsync(alias, usuario, codigo);
            var fila = visible.Fila;
            if (fila == null)
            {
                return Fallar(dto, visible.Error);
            }

            // Visibility alone is not enough to run: the automation must be assigned to the user
            // and active.
            if (!PuedeUsar(usuario, fila.Config))
            {
                return Fallar(dto, CreateForbiddenError("Esta automatización no está asignada a tu usuario."));
            }

            if (!fila.Config.Activo)
            {
                return Fallar(dto, CreateConflictError("Esta automatización está pausada. La reactivás en Configurar."));
            }

            // No se espera a ningún informe: el envío tarda lo que el correo, y el asistente cambia de
            // hoja apenas llega la respuesta. Cada lote pisa el estado al terminar; si llega otro antes,
            // manda aquel: todos llevan lo mismo.
            _ = Task.Run(() => CubosContexto.ConAlias(alias,
                    () => EjecutarLote(alias, fila.Codigo, "Corrida", chatId, CancellationToken.None)))
                .ContinueWith(t => Log.Error(t.Exception,
                        "Falló la corrida «{Automatizacion}» de «{Alias}»", fila.Codigo, alias),
                    TaskContinuationOptions.OnlyOnFaulted);

            dto.Corriendo = true;
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "mandar una automatización", $"código {codigo}");
            return Fallar(dto, CreateGenericError(MensajeFalloInesperado("ejecutar la automatización"), ex));
        }
    }

    /// <summary>
    /// Arma y manda ya una automatización, como un turno con la clave dada, y cierra el turno; con el
    /// chat de su corrida anterior el historial queda con aquel registro.
    /// </summary>
    private async Task EjecutarLote(string alias, string codigo, string clave, string? chatId, CancellationToken ct)
    {
        var fila = (await FilasAsync(alias, ct)).FirstOrDefault(f => f.Codigo == codigo);
        if (fila == null)
        {
            return;
        }

        var hecho = await ArmarTurnoAsync(alias, fila, DateTime.UtcNow, clave, 1, ct);
        hecho.ChatId = chatId;
        if (hecho.Listo)
        {
            hecho.Envio = await _envio.EnviarAsync(alias, fila.Config, hecho.Armado!, false, ct);
            hecho.Motivo = hecho.Envio!.Motivo;
        }
        await CerrarTurnoAsync(alias, hecho);
    }

    private async Task<(AutomatizacionesService.Fila? Fila, ErrorModelDTO Error)> FilaVisibleAsync(string alias, AutomatizacionUsuario usuario, string codigo)
    {
        var fila = (await FilasAsync(alias, CancellationToken.None)).FirstOrDefault(f => f.Codigo == codigo);
        if (fila == null)
        {
            return (null, CreateNotFoundError($"La automatización '{codigo}' no existe."));
        }

        if (fila.DeCubos)
        {
            return (null, CreateForbiddenError("Este código de ejecución no pertenece al sistema de automatizaciones."));
        }

        // Sin el modo libre, Cubos todavía no abandonó el menú y la hoja sigue siendo suya.
        if (!AgendaService.Habilitada(_configuration, alias) && fila.Config.Plantilla != "SELROVIK")
        {
            return (null, CreateForbiddenError("Este código de ejecución no pertenece al sistema de automatizaciones."));
        }

        // La charla de la primera prueba la abre el dueño para cada corredor: un dueño que no está
        // publicado no deja leerla, por mucho que el corredor vea su hoja.
        var esSuya = fila.Config.Plantilla == "SELROVIK"
            && fila.Config.CreadoPor == usuario.Numero;
        // Signers who are not administrators are always refused. Other users see the row only when
        // it is published, or when it is their own SELROVIK row.
        if ((!usuario.Administrador && usuario.Firmante) || !(fila.Config.Menu || esSuya))
        {
            return (null, CreateForbiddenError("Esta automatización no está asignada a tu usuario."));
        }

        // On success the error slot holds null; callers read Fila first.
        return (fila, null!);
    }

    private static List<AutomatizacionMensajeDTO> MensajesDeLaCharla(string? json)
    {
        var mensajes = new List<AutomatizacionMensajeDTO>();
        // A body that is empty, not an object or without a "messages" array yields an empty list.
        // Malformed JSON throws here, unlike in Tarjetas.
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject nodo ||
            nodo["messages"] is not JsonArray lista)
        {
            return mensajes;
        }

        foreach (var viejo in lista.OfType<JsonObject>())
        {
            var texto = viejo["text"]?.GetValue<string>() ?? string.Empty;
            var usuario = viejo["isUser"]?.GetValue<bool>() ?? false;
            // A user message that comes after earlier messages ends the recipe; a leading user
            // message is kept.
            if (usuario && mensajes.Count > 0)
            {
                break; // lo que se le escribió a la charla que ahora se sigue, no es parte de la receta
            }

            // Blank messages are skipped; only assistant messages count cards.
            if (texto.Trim().Length > 0)
            {
                mensajes.Add(new AutomatizacionMensajeDTO
                {
                    EsUsuario = usuario,
                    Texto = texto,
                    Tarjetas = usuario ? 0 : Tarjetas(viejo["activityJson"]?.GetValue<string>()),
                });
            }
        }

        return mensajes;
    }

    private static int Tarjetas(string? actividad)
    {
        if (string.IsNullOrWhiteSpace(actividad))
        {
            return 0;
        }

        try
        {
            if (JsonNode.Parse(actividad) is not JsonObject nodo)
            {
                return 0;
            }

            // Una tarjeta por cada propuesta del plan; si no hay plan, una sola propuesta suelta.
            if (nodo["propuestas"] is JsonArray plan && plan.Count > 0)
            {
                return plan.Count;
            }

            // When "propuestas" is missing or empty, one "propuesta" object counts as one card;
            // anything else counts as zero.
            return nodo["propuesta"] is JsonObject ? 1 : 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return 0;
        }
    }

    private static bool EsRaiz(string codigo, string? padre)
    {
        // A blank parent, or one equal to the code itself (ignoring case and surrounding spaces),
        // marks a root.
        return string.IsNullOrWhiteSpace(padre) || string.Equals(padre.Trim(), codigo, StringComparison.OrdinalIgnoreCase);
    }

    private async Task InvalidarMenuAsync(string alias)
    {
        await _sistemaConfig.InvalidateArbolCacheAsync(alias);
        await _sistemaConfig.InvalidateNodosCacheAsync(alias);
        await _sistemaConfig.InvalidatePermisosCacheAsync(alias);
    }

    /// <summary>Puesta al día de las escuchas de eventos de la empresa.</summary>
    public async Task ActualizarEscuchasAsync(string alias, CancellationToken ct)
        => ActualizarEscuchas(alias, await FilasDelMotorAsync(alias, ct));

    private async Task<List<Fila>> FilasDelMotorAsync(string alias, CancellationToken ct)
    {
        var selrovik = AgendaService.Habilitada(_configuration, alias);
        // Without the free mode, only Cubos rows and SELROVIK rows reach the engine.
        return (await FilasAsync(alias, ct))
            .Where(f => selrovik || f.DeCubos || f.Config.Plantilla == "SELROVIK").ToList();
    }

    private void ActualizarEscuchas(string alias, IEnumerable<Fila> filas)
        => _escuchas.Actualizar(alias, filas.Select(f => f.Config)
            .Where(c => c.Evento != null && c.Activo && AutomatizacionReglas.Validar(c) == null));

    /// <summary>
    /// Revisa los turnos de las automatizaciones activas de la empresa y manda las que tocan, con sus
    /// reintentos. Devuelve cuándo conviene volver a revisar.
    /// </summary>
    public async Task<DateTime?> RevisarAsync(string alias, DateTime ahoraUtc, CancellationToken ct)
    {
        var selrovik = AgendaService.Habilitada(_configuration, alias);
        var filas = (await FilasAsync(alias, ct))
            .Where(f => selrovik || f.DeCubos || f.Config.Plantilla == "SELROVIK").ToList();
        ActualizarEscuchas(alias, filas);
        var ahora = SabioAPI.Services.Cubos.CubosService.AhoraArgentina(ahoraUtc);
        DateTime? proximaRevision = null;

        void Proponer(DateTime? cuando)
        {
            if (cuando.HasValue && (proximaRevision == null || cuando.Value < proximaRevision.Value))
            {
                proximaRevision = cuando;
            }
        }

        var listos = new List<Pendiente>();
        foreach (var fila in filas)
        {
            ct.ThrowIfCancellationRequested();
            var config = fila.Config;
            // Paused rows, event-driven rows and rows that fail validation are never scheduled.
            if (!config.Activo || config.Evento != null || AutomatizacionReglas.Validar(config) != null)
            {
                continue;
            }

            // The next scheduled turn is computed in Argentine local time, so only its distance
            // from now is added back to the UTC clock to propose when to check again.
            var proximo = CuboEnvioAgenda.ProximoTurno(config, ahora);
            if (proximo.HasValue)
            {
                Proponer(ahoraUtc + (proximo.Value - ahora));
            }

            var turno = CuboEnvioAgenda.UltimoTurno(config, ahora);
            // Turns older than VentanaTurno are skipped rather than sent late.
            if (turno == null || ahora - turno.Value > VentanaTurno)
            {
                continue;
            }

            var clave = CuboEnvioAgenda.Clave(turno.Value);
            var estado = fila.Estado;
            var reserva = Reserva.Leer(fila.Texto2);
            int intento;
            // A reservation from a different turn does not count: the turn is new and starts at
            // attempt one.
            if (reserva?.Turno != clave)
            {
                intento = 1; // turno nuevo: la reserva se queda atrás
            }
            else if (estado.Turno == clave && estado.Intentos >= reserva.Intento && estado.Ok
                && estado.Tanda is { EnCurso: true } tanda && tanda.Turno == clave)
            {
                // Hay una tanda de este turno en curso: se la deja terminar hasta que se la da por
                // colgada, salvo que esté en pausa por esta misma reserva.
                if ((tanda.Pausa == null || tanda.Pausa != fila.Texto2) && reserva.Cuando + TandaColgada > ahoraUtc)
                {
                    Proponer(reserva.Cuando + TandaColgada);
                    continue;
                }

                intento = reserva.Intento;
            }
            // El intento de la reserva ya quedó anotado: si salió mal, se reintenta pasado el respiro,
            // hasta tres veces.
            else if (estado.Turno == clave && estado.Intentos >= reserva.Intento)
            {
                // A successful turn, or one that has already used its three attempts, is never
                // sent again.
                if (estado.Ok || estado.Intentos >= 3)
                {
                    continue;
                }

                // With no recorded last attempt the wait starts from now, so a retry always waits
                // at least EntreIntentos.
                var respira = (estado.UltimoIntento ?? ahoraUtc) + EntreIntentos;
                if (respira > ahoraUtc)
                {
                    Proponer(respira);
                    continue;
                }

                intento = estado.Intentos + 1;
            }
            else
            {
                // The reservation was taken but its attempt never got recorded: it waits
                // IntentoColgado before being treated as lost and retried with the next attempt
                // number.
                if (reserva.Cuando + IntentoColgado > ahoraUtc)
                {
                    Proponer(reserva.Cuando + IntentoColgado);
                    continue;
                }

                intento = reserva.Intento + 1;
                // Attempt numbers stop at three, whichever path produced them.
                if (intento > 3)
                {
                    continue;
                }
            }

            // Rows that TerminoAsync reports as finished are dropped before grouping, so they
            // never join a batch.
            if (await TerminoAsync(alias, fila, ct))
            {
                continue;
            }

            listos.Add(new Pendiente(fila, turno.Value, clave, intento));
        }

        // Las que comparten turno y destinatarios salen juntas en un mismo envío.
        foreach (var lote in listos.GroupBy(p => ClaveAgrupacion(p.Fila, p.Clave)))
        {
            ct.ThrowIfCancellationRequested();
            var tanda = lote.ToList();
            if (tanda.Count == 1)
            {
                await MandarUnoAsync(alias, tanda[0], ahoraUtc, Proponer, ct);
            }
            else
            {
                await MandarJuntasAsync(alias, tanda, ahoraUtc, Proponer, ct);
            }
        }

        return proximaRevision;
    }

    /// <summary>
    /// Lo que tiene que coincidir para salir en el mismo correo: mismo destinatario visible y el mismo
    /// turno. «LIBRE», «SELROVIK» y las masivas salen siempre solas, cada una con lo suyo.
    /// </summary>
    private static string ClaveAgrupacion(Fila fila, string claveTurno)
    {
        var plantilla = fila.Config.Plantilla;
        if (plantilla == "LIBRE" || plantilla == "SELROVIK"
            || AutomatizacionReglas.EsMasiva(fila.Config))
        {
            // Adding the row's own code makes the key unique, so these templates never share a
            // send.
            return claveTurno + "|" + fila.Codigo;
        }

        // Los destinatarios en minúsculas y ordenados, para que no importe cómo se cargaron.
        var quienes = string.Join(",", CuboEnvioAgenda.Destinatarios(fila.Config.Para).Validos
            .Select(m => m.ToLowerInvariant()).OrderBy(m => m, StringComparer.Ordinal));
        // Grouping needs the same creator and the same WhatsApp flag as well as the same turn and
        // recipients; "w" marks sends by WhatsApp.
        return $"{claveTurno}|{fila.Config.CreadoPor}|{quienes}|{(fila.Config.PorWhatsApp ? "w" : string.Empty)}";
    }
}
