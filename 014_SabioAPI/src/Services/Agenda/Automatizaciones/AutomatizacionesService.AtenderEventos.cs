using System.Globalization;
using System.Linq;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// El «qué» de una automatización (<see cref="IAutomatizacionesService"/>): caso de uso, administración y
/// reacción a eventos.
/// </summary>
public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
{
    private static System.Collections.Generic.List<AutomatizacionEntradaDTO> LimpiarEntradas(System.Collections.Generic.List<AutomatizacionEntradaDTO> entradas)
    {
        // A null list becomes empty. Entries without a key or with no value source are dropped
        // instead of failing the save.
        return (entradas ?? new System.Collections.Generic.List<AutomatizacionEntradaDTO>())
            .Where(e => !string.IsNullOrWhiteSpace(e.Key) && e.Valor != AutomatizacionValorEntrada.PorDefecto)
            .Select(e => new AutomatizacionEntradaDTO
            {
                Key = e.Key.Trim(),
                Valor = e.Valor,
                // El valor fijo solo aplica si la entrada pide una constante; se descarta en los demás.
                Fijo = e.Valor == AutomatizacionValorEntrada.Fijo ? e.Fijo?.Trim() : null
            })
            .ToList();
    }

    private static async Task<string> ProximoCodigoAsync(SabioDbContext.SabioDbContext db)
    {
        var codigos = await db.Parametros.AsNoTracking().Where(p => p.Codigo.StartsWith(PrefijoAutomatizacion))
            .Select(p => p.Codigo).ToListAsync();
        var casos = await db.Usecase.AsNoTracking().Where(u => u.Codigo.StartsWith(PrefijoAutomatizacion))
            .Select(u => u.Codigo).ToListAsync();

        int EnNumero(string codigo)
        {
            var texto = codigo.Trim();
            // The slice assumes the trimmed code still begins with the prefix; the query filters
            // on StartsWith before trimming.
            return int.TryParse(texto[PrefijoAutomatizacion.Length..], out var numero) ? numero : 0;
        }

        // The highest number across both tables wins, so a code already used as a use case is
        // never reissued. Codes whose tail is not a number count as 0. With AUTOM00007 and
        // AUTOM00012 present the next is AUTOM00013; with none it is AUTOM00001.
        var proximo = (codigos.Concat(casos).Select(EnNumero).DefaultIfEmpty(0).Max()) + 1;

        // Five digits are the format's limit: past 99999 the code would be longer than the others.
        if (proximo > 99999)
            throw new System.InvalidOperationException("No quedan códigos libres para automatizaciones (AUTOM99999).");

        return $"{PrefijoAutomatizacion}{proximo:00000}";
    }

    // «Es de una sola vez y ese día y hora ya pasaron»: una configuración así no tiene nada que hacer.
    private static string UnaVezQuePaso(AutomatizacionConfigDTO config)
    {
        if (!config.Activo || config.Evento != null || config.Frecuencia != CuboEnvioFrecuencia.UnaVez)
            return null;

        // No next turn for a one-off means its moment is already behind the current Argentine
        // time.
        return CuboEnvioAgenda.ProximoTurno(config, Ahora()).HasValue ? null
            : "Es de una sola vez y ese día y hora ya pasaron: elegí una fecha más adelante.";
    }

    // Lo que se contesta al guardar: que se sepa cuándo sale, o que queda apagada a propósito.
    private static string MensajeGuardado(AutomatizacionConfigDTO config)
    {
        var efecto = config.Plantilla == "SELROVIK" ? "corre" : "sale";

        if (!config.Activo)
            return "Guardada, apagada: no " + efecto + " hasta que la prendas.";

        if (config.Evento != null)
            return "Guardada. Salta " + char.ToLowerInvariant(AutomatizacionReglas.Descripcion(config)[0]) +
                   AutomatizacionReglas.Descripcion(config)[1..];

        var proximo = CuboEnvioAgenda.ProximoTurno(config, Ahora());

        return proximo.HasValue
            ? $"Guardada. La próxima {efecto} el {proximo.Value.ToString("dddd d/M 'a las' HH:mm", Ar)}."
            : "Guardada.";
    }

    // ¿Quién pregunta? El alias de la empresa y el número de usuario, tomados de los claims.
    private (string Empres, short Usuario) Contexto()
    {
        var usuario = _httpContextAccessor.HttpContext?.User;
        var empres = usuario?.GetAlias();
        var numero = usuario?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

        // Both claims are required and the user number must be positive; otherwise the caller is
        // treated as unknown, (null, 0).
        return string.IsNullOrWhiteSpace(empres) || !short.TryParse(numero, out var n) || n <= 0
            ? (null, 0)
            : (empres, n);
    }

    private async Task AuditarAsync(string alias, short usuario, string obsolmedorn, string codigo)
    {
        try
        {
            using var db = _dbFactory.CreateDbContext(alias);
            // Observations are cut to 500 characters before they reach the log table.
            await _auditoria.AppendLogWithUseCaseCodeAsync(db, usuario, CasoAuditoria,
                Recortar(obsolmedorn, 500), null, codigo);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Agenda · automatizaciones: no se pudo registrar en LOGS «{Obsolmedorn}» (empresa {Alias})",
                obsolmedorn, alias);
        }
    }

    private static DateTime Ahora() => CubosService.AhoraArgentina(DateTime.UtcNow);

    private static string Recortar(string texto, int largo)
        => texto.Length > largo ? texto[..largo] : texto;

    private void Registrar(Exception ex, string operacion, string detalle)
    {
        var (alias, usuario) = Contexto();
        MyLogger.logger.Error(ex,
            "Agenda · automatizaciones · {Operacion}: {Detalle} (empresa {Alias}, usuario {Usuario})",
            operacion, detalle, alias ?? "?", usuario);
    }

    // En el contrato de respuesta la falla es un dato, no una excepción: el cliente revisa Success/Error.
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }

    /// <summary>
    /// Para cada evento, prueba las automatizaciones activas que lo oyen: ¿terminó?, ¿la condición da filas?,
    /// ¿no se repite en el plazo?
    /// </summary>
    public async Task AtenderEventosAsync(string alias, IReadOnlyList<AutomatizacionEvento> eventos, CancellationToken ct)
    {
        var agenda = ConAgenda(alias);

        // Only active, event-driven automations whose rules validate are tried. Without the
        // agenda, only SELROVIK ones run.
        var filas = (await FilasAsync(alias, ct))
            .Where(f => f.Config.Evento != null
                     && f.Config.Activo
                     && (agenda || f.Config.Plantilla == "SELROVIK")
                     && AutomatizacionReglas.Validar(f.Config) == null)
            .ToList();

        if (filas.Count == 0)
            return;

        var nombres = new NombresDelEvento(_dbFactory, alias);

        foreach (var ev in eventos)
        {
            // The rows are read once per batch, so every event in the batch is matched against the
            // same snapshot.
            foreach (var fila in filas)
            {
                ct.ThrowIfCancellationRequested();

                if (!Coincide(fila.Config.Evento!, ev))
                    continue;

                try
                {
                    await SaltarAsync(alias, fila, ev, nombres, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex,
                        "Agenda · automatización {Codigo} «{Titulo}» (empresa {Alias}): no se pudo atender el evento {Clave} ({Oido})",
                        fila.Codigo, fila.Config.Nombre, alias, ev.Clave, ev.Oido);
                }
            }
        }
    }

    // ¿Es este evento de los que oye la automatización?
    internal static bool Coincide(AutomatizacionEventoDTO e, AutomatizacionEvento ev)
    {
        if (!string.Equals(e.Oido, ev.Oido, StringComparison.Ordinal))
            return false;

        if (e.Oido == "tabla")
        {
            if (!string.Equals(e.Tabla?.Trim(), ev.Tabla, StringComparison.OrdinalIgnoreCase))
                return false;

            // An empty list of operations means any operation matches.
            if ((e.Operaciones ?? []).Count > 0 && !e.Operaciones.Contains(ev.Operacion ?? string.Empty))
                return false;

            // Solo los grabes dicen qué columna cambió: el resto de las operaciones no se descarta por esto.
            if (ev.Operacion == "cambio" && (e.Campos ?? []).Count > 0)
            {
                // CAMBIARON carries the changed columns separated by commas; a missing value
                // leaves nothing changed, so a field filter then rejects the event.
                var cambiaron = (Convert.ToString(ev.Datos.GetValueOrDefault("CAMBIARON"), CultureInfo.InvariantCulture) ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries);

                if (!e.Campos.Any(c => cambiaron.Contains(c.Trim(), StringComparer.OrdinalIgnoreCase)))
                    return false;
            }
        }
        else if ((e.Casos ?? []).Count > 0 && !e.Casos.Any(c => CasoCoincide(c, ev.Caso)))
        {
            return false;
        }

        if ((e.Usuarios ?? []).Count > 0 && !e.Usuarios.Contains(ev.Usuario))
            return false;

        // «contiene»: sobre el texto del evento.
        return string.IsNullOrWhiteSpace(e.Contiene) ||
               Normal(ev.Texto).Contains(Normal(e.Contiene!), StringComparison.Ordinal);
    }

    // «CITA_ONLINE_PEDIR*» entra en «CITA_ONLINE_PEDIR_FALTANTES_PRIMERA-INTENTO»; «SELROVIK» entra solo en «SELROVIK».
    private static bool CasoCoincide(string patron, string? caso)
    {
        var p = patron.Trim();
        var c = caso?.Trim();

        // A blank pattern or a missing case never matches, not even «*».
        if (string.IsNullOrEmpty(c) || p.Length == 0)
            return false;

        return p.EndsWith('*')
            ? c.StartsWith(p.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
            : string.Equals(p, c, StringComparison.OrdinalIgnoreCase);
    }

    private async Task SaltarAsync(string alias, Fila fila, AutomatizacionEvento ev, NombresDelEvento nombres, CancellationToken ct)
    {
        var config = fila.Config;
        var evento = config.Evento!;

        // El freno del servicio: no más de MaxSaltosPorMinuto saltos por minuto.
        if (!CabeOtroSalto(alias, fila.Codigo))
        {
            return;
        }

        // Quién la creó y quién la trabaja (el responsable o, si no hay, el creador): sin ellos no se sabe
        // bajo qué permisos correría.
        var creador = config.CreadoPor > 0
            ? await UsuarioAsync(alias, (short)config.CreadoPor)
            : null;
        var titular = config.Responsable > 0
            ? await UsuarioAsync(alias, (short)config.Responsable)
            : creador;

        // Checks run in order: the one who works it, then the creator, then the creator's own
        // rules and finally what the event requires. The first failure wins.
        string? noPuede =
            titular is null || !titular.Habilitado ? "quien la trabaja ya no está habilitado como usuario." :
            creador is null ? "no se sabe quién la creó." :
            ValidarCreador(creador, config) ?? ValidarEscucha(creador, evento!);

        if (noPuede is not null)
        {
            // A permission problem switches the automation off, so it does not fail again on every
            // event.
            await AnotarSaltoAsync(alias, fila, ok: false,
                $"Se apagó el {Ahora():dd/MM}: {noPuede}", null, apagar: true);

            // The warning uses CancellationToken.None so that it is sent even if the batch is
            // being cancelled.
            await _envio.AvisarProblemaAsync(alias, fila.Codigo, config.CreadoPor,
                config.Nombre ?? fila.Codigo, "Se apagó: " + noPuede, CancellationToken.None);

            return;
        }

        // «Termina cuando» is checked before the condition: once it is met, this event no longer
        // fires anything.
        if (await TerminoAsync(alias, fila, ct))
        {
            return;                      // se terminó y se apagó: no queda nada que saltar
        }

        AutomatizacionConsultas.Resultado? condicion = null;

        if (!string.IsNullOrWhiteSpace(config.Consulta))
        {
            // Every :name in the condition takes its value from the event data; the first name the
            // event does not carry stops the jump and is reported.
            var (sql, falta) = AutomatizacionConsultas.ConParametros(config.Consulta,
                nombre => ev.Datos.TryGetValue(nombre, out var v) ? (true, v) : (false, null));

            if (falta is not null)
            {
                await AnotarSaltoAsync(alias, fila, ok: false,
                    $"El {Ahora():dd/MM HH:mm} no se pudo revisar la condición: usa :{falta}, que este evento no trae. " +
                    "Pedile a Selrovik que la corrija.", null);
                return;
            }

            condicion = await _consultas.EjecutarAsync(alias, sql, ct);

            if (condicion.Error is not null)
            {
                await AnotarSaltoAsync(alias, fila, ok: false,
                    $"El {Ahora():dd/MM HH:mm} la condición falló ({condicion.Error}). Pedile a Selrovik que la corrija.", null);
                return;
            }

            // A condition that returns no rows is the normal way of filtering, so nothing is
            // recorded.
            if (condicion.Filas.Count == 0)
            {
                return;                  // silencio: el evento pasó pero no era de los suyos
            }
        }

        var clave = ClaveNoRepetir(evento, ev, condicion);
        var descripcion = await nombres.DescribirAsync(ev, true);
        // The repeat window is reserved only after the condition has passed. A jump filtered out
        // earlier does not use up the window.
        var reservar = await IntentarDispararAsync(fila, alias, evento.NoRepetirMinutos, clave);
        if (!reservar)
        {
            return;
        }

        var nombre = string.IsNullOrWhiteSpace(config.Nombre) ? "Automatización" : config.Nombre.Trim();
        var hora = Ahora();
        // Lo que pasó y lo que trajo la condición.
        var hallazgo = Hallazgo(descripcion, ev, condicion);

        // Selrovik no avisa: trabaja. Se le encarga la corrida y se anota el chat en que quedó.
        if (config.Plantilla == "SELROVIK")
        {
            var iniciar = await _encargos.IniciarAsync(alias, new AutomatizacionCorrida(
                fila.Codigo, nombre, Corredor(config), config.Encargo!,
                hallazgo, await nombres.DescribirAsync(ev, false),
                false, config.DecideSolo), ct);

            // The jump counts as successful only if Selrovik returned a chat; the chat id ties the
            // history entry to the run.
            await AnotarSaltoAsync(alias, fila, ok: iniciar.ChatId is not null,
                texto: iniciar.ChatId is null
                    ? $"El {hora:dd/MM HH:mm} saltó ({Recortar(descripcion, 140).TrimEnd('.')}) " + $"pero Selrovik no arrancó: {iniciar.Motivo ?? "no se pudo."}"
                    : $"El {hora:dd/MM HH:mm} saltó ({Recortar(descripcion, 140).TrimEnd('.')}): Selrovik la está trabajando.",
                chatId: iniciar.ChatId);
            return;
        }

        var aviso = AvisoDeEvento(config, nombre, descripcion, ev, condicion, hora);
        // The condition result can also decide who gets notified.
        var (usuarios, roles) = Destinatarios(config, creador, condicion);

        var resultado = await _envio.AvisarEventoAsync(alias, fila.Codigo, config, aviso, usuarios, roles, ct);
        await AnotarSaltoAsync(alias, fila, ok: resultado.Motivo is null,
            texto: resultado.Motivo is null
                ? $"El {hora:dd/MM HH:mm} saltó: {Recortar(descripcion, 140).TrimEnd('.')}. {resultado.Resumen}"
                : $"El {hora:dd/MM HH:mm} saltó ({Recortar(descripcion, 140).TrimEnd('.')}) pero no se pudo avisar: {resultado.Motivo}",
            chatId: null);
    }

    // Lo que el evento pide de quien la creó: Seguridad (o un usuario root) oye las fallas de otros
    // usuarios; el resto solo sus propias fallas.
    private static string? ValidarEscucha(AutomatizacionUsuario creador, AutomatizacionEventoDTO e)
    {
        if (e.Oido == "falla")
        {
            // Without assigning rights, the creator may listen only if the event names users and
            // all of them are the creator. An empty list would mean everyone, so it is refused.
            if (!PuedeAsignar(creador) &&
                !((e.Usuarios ?? []).Count > 0 && e.Usuarios.All(u => u == creador.Numero)))
            {
                return $"Escuchar las fallas de otros usuarios lo puede Seguridad o un usuario root, " +
                       $"y {creador.Nombre} no lo es.";
            }

            return null;
        }

        // «Cuando se graba» lee tablas: pide el permiso de las _consultas.
        return creador.Puede(AutomatizacionConsultas.Permiso)
            ? null
            : $"Escuchar lo que se graba pide el permiso «IA: ejecutar consultas SQL de solo lectura», que {creador.Nombre} no tiene.";
    }

    // La clave de «no repetir» de un salto, según lo que eligió el operador: lo que dice el evento, o —si no
    // lo dice— la columna de ese nombre en la condición. Sin plazo no hay clave.
    private static string? ClaveNoRepetir(AutomatizacionEventoDTO e, AutomatizacionEvento ev,
        AutomatizacionConsultas.Resultado? condicion)
    {
        if (e.NoRepetirMinutos <= 0)
            return null;

        var por = e.NoRepetirPor?.Trim();
        if (string.IsNullOrEmpty(por))
            return "*";                  // pase lo que pase, no repetir en el plazo

        // El valor lleva el nombre adelante, para no confundir claves distintas aunque coincidan los valores.
        if (ev.Datos.TryGetValue(por, out var valor))
            return por.ToUpperInvariant() + "=" + AutomatizacionConsultas.Texto(valor);

        // The condition value is taken from the first row only. If the column is not found, the
        // key is «NAME=?», which treats every such event as the same.
        if (condicion is not null &&
            condicion.Columnas.ToList().FindIndex(c => string.Equals(c.Trim(), por, StringComparison.OrdinalIgnoreCase))
                is var i and >= 0 && condicion.Filas.Count > 0 && i < condicion.Filas[0].Length)
        {
            return por.ToUpperInvariant() + "=" + AutomatizacionConsultas.Texto(condicion.Filas[0][i]);
        }

        return por.ToUpperInvariant() + "=?";
    }

    // Cuenta los saltos de cada automatización por minuto; pasado el tope, los frena hasta el minuto siguiente.
    private static bool CabeOtroSalto(string alias, string codigo)
    {
        var ahora = DateTime.UtcNow;
        // The window key is alias plus code, so each company's automation is throttled on its own.
        // A window opens on the first jump and resets only when a jump arrives more than one
        // minute after it started, so the limit counts jumps per fixed window, not a sliding one.
        var saltos = SaltosRecientes.AddOrUpdate(alias + "|" + codigo,
            _ => (ahora, 1),
            (_, v) => ahora - v.Item1 > TimeSpan.FromMinutes(1) ? (ahora, 1) : (v.Item1, v.Item2 + 1));

        // Comparing with exactly MaxSaltosPorMinuto + 1 logs the warning once per window: the
        // first refused jump logs it and later refusals in the same window stay quiet.
        if (saltos.Item2 == MaxSaltosPorMinuto + 1)
        {
            MyLogger.logger.Warning(
                "Agenda · automatización {Codigo} (empresa {Alias}) saltó más de {Tope} veces en un minuto: se frenan hasta el minuto siguiente",
                codigo, alias, MaxSaltosPorMinuto);
        }

        return saltos.Item2 <= MaxSaltosPorMinuto;
    }

    // Anota el resultado del salto en el estado de la fila (y en su historial), y si se pide, la apaga.
    private async Task AnotarSaltoAsync(string alias, Fila fila, bool ok, string texto, string chatId, bool apagar = false)
    {
        var candado = Candado(alias, fila.Codigo);
        // Waits with CancellationToken.None: once a jump has happened its outcome is always
        // written, even if the caller was cancelled. The lock serialises read-modify-write of
        // Memo2 for this automation.
        await candado.WaitAsync(CancellationToken.None);

        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            var modelo = await db.Parametros.FirstOrDefaultAsync(
                p => p.Empres == fila.Empres && p.Codigo == fila.Codigo, CancellationToken.None);

            // The row may have been deleted while the event was being handled; then there is
            // nothing to note and nothing to switch off.
            if (modelo is null)
                return;

            var estado = AutomatizacionJson.Leer<AutomatizacionEstadoDTO>(modelo.Memo2) ?? new AutomatizacionEstadoDTO();
            var ahora = DateTime.UtcNow;

            estado.Ok = ok;
            estado.Resultado = texto;
            estado.UltimoIntento = ahora;

            if (ok)
                estado.UltimoEnvio = ahora;

            // A Selrovik run reports back under the same chat id; a second entry for a chat already
            // in the history is skipped, so each chat appears once. Entries without a chat id are
            // always prepended.
            if (chatId is null || estado.Historial.All(h => h.ChatId != chatId))
            {
                // The newest entry goes first and the history keeps at most 12, so the oldest
                // falls off once a thirteenth arrives.
                estado.Historial = estado.Historial
                    .Prepend(new AutomatizacionHistorialDTO
                    {
                        Cuando = ahora,
                        Ok = ok,
                        Texto = texto,
                        ChatId = chatId,
                        EnCurso = ok && chatId is not null
                    })
                    .Take(12)
                    .ToList();
            }

            modelo.Memo2 = AutomatizacionJson.Escribir(estado);

            if (apagar)
                modelo.Boole1 = false;

            await db.SaveChangesAsync(CancellationToken.None);
        }
        finally
        {
            candado.Release();
        }

        if (!ok)
        {
            MyLogger.logger.Warning("Agenda · automatización {Codigo} (empresa {Alias}): {Texto}",
                fila.Codigo, alias, texto);
        }

        // Wakes the worker only after the save and after the lock is released, so it sees the
        // automation already switched off.
        if (apagar)
            AgendaWorker.DespertarAutomatizaciones(alias);
    }

    // «Termina cuando»: si la consulta trae filas, la automatización ya cumplió, se apaga y se avisa.
    private async Task<bool> TerminoAsync(string alias, Fila fila, CancellationToken ct)
    {
        var config = fila.Config;

        if (string.IsNullOrWhiteSpace(config.TerminaCuando))
            return false;

        var resultado = await _consultas.EjecutarAsync(alias, config.TerminaCuando, ct);

        if (resultado.Error is not null)
        {
            MyLogger.logger.Warning(
                "Agenda · automatización {Codigo} (empresa {Alias}): la consulta de «termina cuando» falló: {Error}",
                fila.Codigo, alias, resultado.Error);
            // A failing «termina cuando» query does not stop the automation: it keeps running and
            // the failure is only logged.
            return false;
        }

        if (resultado.Filas.Count == 0)
            return false;

        var texto = $"Terminó sola el {Ahora():dd/MM HH:mm}: ya se cumplió lo que esperaba, así que se apagó.";

        // Records success and switches off in one write; the run then ends without notifying
        // through the normal path.
        await AnotarSaltoAsync(alias, fila, true, texto, null, true);
        await _envio.AvisarTerminoAsync(alias, fila.Codigo, Corredor(config),
            string.IsNullOrWhiteSpace(config.Nombre) ? fila.Codigo : config.Nombre.Trim(), texto, CancellationToken.None);

        return true;
    }

    // Lo que pasó: la descripción, el detalle del evento y lo que trajo la condición.
    private static string Hallazgo(string descripcion, AutomatizacionEvento ev, AutomatizacionConsultas.Resultado? condicion)
    {
        var texto = new StringBuilder(descripcion);

        if (!string.IsNullOrWhiteSpace(ev.Texto))
            texto.Append("\nDetalle:\n").Append(ev.Texto.Trim());

        if (condicion?.Filas is { Count: > 0 } filas)
        {
            string trajo = $"trajo {filas.Count:N0} {(filas.Count == 1 ? "fila" : "filas")}";
            texto.Append("\n\nLa condición ").Append(AccionVigia.Texto(condicion, trajo));
        }

        return texto.ToString();
    }
}
