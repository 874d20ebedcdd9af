/*
 * Reads and writes one implementation's survey answers and its catalogue of trade pieces, each
 * call on a short-lived context opened for the given alias. RelevamientoAsync loads the
 * implementation row and its live demo base, then ArmarRelevamientoAsync reads answers, piece
 * rows, user names and screen labels without tracking and builds sections, pieces and progress
 * counts. ResponderAsync, ConfigurarAsync and CambiarPiezaAsync check their input before touching
 * the database and refuse closed implementations. They change tracked rows, add one log event per
 * kind of change, save only when something changed, and return the refreshed view from
 * ConFichaAsync. Errors caught here come back as a failed DTO from FallaRelevamiento, not as
 * exceptions.
 */
using System.Linq;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using QuataTia.Piezas;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// El relevamiento de una implementación (lo que nos cuenta el cliente, cada respuesta con su
/// traza) y las piezas del rubro (lo que se conecta sobre lo ya existente).
/// </summary>
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>El texto que el agente lee para orientarse.</summary>
    private static string VisionGeneral(ImplementacionesModel fila)
    {
        StringBuilder resumen = new StringBuilder();
        // The first line depends only on whether the trimmed Origen equals LANDING, ignoring case;
        // any other value, or null, reads as created by the team.
        resumen.Append(
            string.Equals(fila.Origen?.Trim(), "LANDING", StringComparison.OrdinalIgnoreCase)
                ? $"Pidió su demo en demo-web.example el {fila.Fecalta:dd/MM/yyyy}."
                : $"La dio de alta el equipo el {fila.Fecalta:dd/MM/yyyy}.").Append('\n');
        // Each optional line is written only when its field is not blank, so the text has no empty
        // labels.
        if (!string.IsNullOrWhiteSpace(fila.Plantilla)) {
            resumen.Append("Punto de partida: ").Append(NombrePlantilla(fila.Plantilla)).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(fila.Motor)) {
            resumen.Append("Motor: ").Append(ImplementacionMotores.Nombre(fila.Motor)).Append('\n');
        }

        // The agreed release date line is always present; a null date prints as "sin fecha"
        // instead of leaving the line out.
        resumen.Append("Salida acordada: ").Append(fila.Fecsalida?.ToString("dd/MM/yyyy", EsAr) ?? "sin fecha").Append('\n');
        if (!string.IsNullOrWhiteSpace(fila.Alias)) {
            resumen.Append("Demo: ").Append(fila.Alias.Trim()).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(fila.Pedido)) {
            // The request is set off by a blank line because it can span several lines of its own.
            resumen.Append("\nLo que pidió:\n").Append(fila.Pedido.Trim()).Append('\n');
        }

        // This closing sentence is fixed and is not followed by a newline.
        resumen.Append("\nEl plan tiene una tarea por paso del recorrido. Lo propio de este cliente se suma acá, en el Planner.");
        return resumen.ToString();
    }

    /// <summary>El relevamiento y las piezas del rubro de una implementación.</summary>
    public async Task<ImplementacionRelevamientoDTO> RelevamientoAsync(string alias, int numero, CancellationToken ct = default)
    {
        try {
            // One context per call for the alias; the await using disposes it when the try block
            // ends, on every return path.
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            ImplementacionesModel? implementacion = await db.Implementaciones
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (implementacion is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            }

            // BaseViva, checked against the current demos, gives the name of the live base or
            // null; the rest of the view is measured against that value.
            return await ArmarRelevamientoAsync(db, implementacion, BaseViva(implementacion, Demos()), ct);
        } catch (Exception ex) when (VersionesService.TablaFalta(ex)) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError(MsgSinTablas));
        } catch (Exception ex) {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo leer el relevamiento de la {Numero} de {Alias}", numero, alias);
            return FallaRelevamiento(ServiceErrorBase.CreateGenericError("No se pudo leer el relevamiento.", ex, 500));
        }
    }

    /// <summary>
    /// Arma el relevamiento de una implementación contra <paramref name="enBase"/>: las secciones
    /// del cuestionario con sus respuestas, las piezas del rubro y el avance. Todo se lee sin
    /// seguimiento: nada vuelve a la base.
    /// </summary>
    private static async Task<ImplementacionRelevamientoDTO> ArmarRelevamientoAsync(SabioDbContext.SabioDbContext db, ImplementacionesModel fila, string? enBase, CancellationToken ct)
    {
        // The helper object carries shared state that SeccionDto, PiezaDto and EstaRespondida read
        // as method groups below, so its fields are filled before those delegates run.
        var d = new DetalleImplementacion { fila = fila, enBase = enBase };
        // Answers are keyed by trimmed question id, ignoring case; two rows whose ids match that
        // way make ToDictionary throw, and the call ends in the generic error.
        d.respuestas = (await db.Impl_Respuestas.AsNoTracking().Where(r => r.Implem == fila.Numero).ToListAsync(ct))
            .ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);
        d.filasPieza = (await db.Impl_Piezas.AsNoTracking().Where(p => p.Implem == fila.Numero).ToListAsync(ct))
            .ToDictionary(p => p.Pieza.Trim(), StringComparer.OrdinalIgnoreCase);
        d.rubro = RubroDe(fila.Plantilla);
        d.catalogo = CatalogoPiezas.Todas(d.rubro);
        // User ids come from both answers and pieces; "is > 0" drops both null and zero, and
        // Distinct keeps one lookup per user.
        d.usuarios = d.respuestas.Values.Select(r => r.Usuari).Concat(d.filasPieza.Values.Select(p => p.Usuari))
            .Where(u => u is > 0).Select(u => u!.Value).Distinct().ToList();
        // With no users the query is skipped. Otherwise a null name becomes an empty string, and
        // every name is trimmed.
        d.nombres = d.usuarios.Count == 0 ? new Dictionary<short, string>() : (await db.Usuarios.AsNoTracking()
            .Where(u => d.usuarios.Contains(u.Numero)).Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct))
            .ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());
        // These are the screen codes from every catalogue piece, deduplicated ignoring case; the
        // query that follows is skipped when the list is empty.
        d.codigos = d.catalogo.SelectMany(p => p.Pantallas).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Label gana; Descri sólo cuando Label está en blanco.
        d.pantallas = d.codigos.Count == 0 ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : (await db.Usecase.AsNoTracking()
            .Where(u => d.codigos.Contains(u.Codigo)).Select(u => new { u.Codigo, u.Label, u.Descri }).ToListAsync(ct))
            .GroupBy(u => u.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => string.IsNullOrWhiteSpace(g.First().Label) ? (g.First().Descri ?? string.Empty).Trim() : g.First().Label.Trim(), StringComparer.OrdinalIgnoreCase);
        // The tree is built from the answers after each stored text passes through Leida, keyed
        // the same case-insensitive way as the answers.
        d.arbol = PlaygroundCatalogo.Arbol(d.respuestas.ToDictionary(r => r.Key, r => Leida(r.Value.Respuesta), StringComparer.OrdinalIgnoreCase));
        // One section DTO per questionnaire section, in catalogue order.
        var secciones = PlaygroundCatalogo.Cuestionario().Select(d.SeccionDto).ToList();
        // Questions from all sections are flattened by Id for the progress counts; a repeated Id
        // throws.
        d.preguntas = secciones.SelectMany(s => s.Preguntas).ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var piezas = d.catalogo.Select(d.PiezaDto).ToList();
        // El avance cuenta sólo las preguntas que aplican.
        var aplicables = d.preguntas.Values.Where(p => p.Aplica).ToList();
        // In the progress block, Configuradas is a subset of Configurar and PiezasConectadas a
        // subset of PiezasLleva. For example, 10 applicable questions with 3 to configure, 2 of
        // them applied, give Configurar 3 and Configuradas 2; the state comparison is exact
        // against CONECTADA.
        return new ImplementacionRelevamientoDTO {
            Success = true, Numero = fila.Numero, Base = enBase, Rubro = d.rubro?.Nombre, Abierta = ImplementacionEstados.Abierta(fila.Estado),
            Secciones = secciones, Piezas = piezas,
            Avance = new ImplementacionAvanceDTO {
                Preguntas = aplicables.Count,
                Respondidas = aplicables.Count(d.EstaRespondida),
                SinConfirmar = aplicables.Count(p => p.Respuesta != null && !p.Confirmada),
                Configurar = aplicables.Count(p => p.PorConfigurar),
                Configuradas = aplicables.Count(p => p.PorConfigurar && p.Configurada),
                PiezasLleva = piezas.Count(p => p.Lleva),
                PiezasConectadas = piezas.Count(p => p.Lleva && p.Estado == "CONECTADA"),
            },
        };
    }

    /// <summary>
    /// Graba respuestas del relevamiento: una clave que no es una pregunta se niega. Quedan con
    /// origen EQUIPO y confirmadas. Si la implementación tiene una demo viva, las respuestas se
    /// aplican primero en ella.
    /// </summary>
    public async Task<ImplementacionRelevamientoDTO> ResponderAsync(string alias, int numero, ImplementacionResponderDTO pedido, int usuario, CancellationToken ct = default)
    {
        // Every key is validated and collected before any database work, so one bad key rejects
        // the whole request and nothing is written.
        HashSet<string> ids = PlaygroundCatalogo.IdsPreguntas();
        Dictionary<string, string> cambios = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null map counts as empty and ends in the "no answer" error below.
        foreach (KeyValuePair<string, string?> par in pedido.Respuestas ?? new Dictionary<string, string?>()) {
            // The matching id from the catalogue is kept, so whatever case or spacing the client
            // used, rows are stored under the catalogue spelling.
            string? id = ids.FirstOrDefault(i => string.Equals(i, par.Key?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (id is null) {
                // Una pregunta retirada se deja pasar sin grabarla.
                if (PlaygroundCatalogo.Retiradas.Contains(par.Key?.Trim() ?? string.Empty)) {
                    continue;
                }

                return FallaRelevamiento(ServiceErrorBase.CreateParameterError($"No conozco la pregunta «{par.Key}»."));
            }

            // A null value becomes an empty string, which means delete in the loop below.
            string valor = (par.Value ?? string.Empty).Trim();
            // With no limit, ParaGuardar shows the full stored length, so text over 2000 is
            // rejected here rather than cut down when saved.
            if (ParaGuardar(valor, int.MaxValue).Length > 2000) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError("Una de las respuestas es demasiado larga: resumila."));
            }

            // Keys that differ only in case land on the same entry; the last one wins.
            cambios[id] = valor;
        }

        // This also fires when every key sent was a retired question.
        if (cambios.Count == 0) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("No vino ninguna respuesta."));
        }

        try {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            ImplementacionesModel? implementacion = await db.Implementaciones
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (implementacion is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            }

            if (!ImplementacionEstados.Abierta(implementacion.Estado)) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError("La implementación está cerrada: su relevamiento ya no se cambia."));
            }

            // When a live demo exists, the answers go there first; if that fails, the method
            // returns before any row is changed here.
            string? enBase = BaseViva(implementacion, Demos());
            if (enBase is not null) {
                PlaygroundDemoResponseDTO aplicado = await playground.ResponderAsync(
                    enBase, new Dictionary<string, string?>(cambios), false, ct);
                if (!aplicado.Success) {
                    return FallaRelevamiento(aplicado.Error ?? ServiceErrorBase.CreateParameterError(
                        "No se pudo grabar el relevamiento en la demo."));
                }
            }

            // Loaded with tracking, because the loop edits these rows in place and
            // SaveChangesAsync must see them.
            List<Impl_RespuestasModel> previas = await db.Impl_Respuestas
                .Where(r => r.Implem == numero)
                .ToListAsync(ct);
            Dictionary<string, Impl_RespuestasModel> porPregunta = previas.ToDictionary(
                r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);

            // One timestamp is shared by every row touched in this call.
            DateTime ahora = DateTime.Now;
            int grabadas = 0;
            int confirmadas = 0;
            int borradas = 0;
            foreach (KeyValuePair<string, string> par in cambios) {
                porPregunta.TryGetValue(par.Key, out Impl_RespuestasModel? existente);
                // An empty value deletes the stored answer; if there is none, nothing happens and
                // nothing is counted.
                if (par.Value.Length == 0) {
                    if (existente is not null) {
                        db.Impl_Respuestas.Remove(existente);
                        borradas++;
                    }

                    continue;
                }

                // Stored text is capped at 2000, the same limit checked above.
                string texto = ParaGuardar(par.Value, 2000);
                if (existente is null) {
                    db.Impl_Respuestas.Add(new Impl_RespuestasModel
                    {
                        Implem = numero,
                        Pregunta = par.Key,
                        Respuesta = texto,
                        Origen = "EQUIPO",
                        Confirmada = true,
                        Fecha = ahora,
                        Usuari = UsuarioONulo(usuario),
                    });
                    grabadas++;
                    continue;
                }

                // The comparison is ordinal, so a change in case alone counts as new text and
                // clears the applied marks.
                if (!string.Equals(existente.Respuesta, texto, StringComparison.Ordinal)) {
                    existente.Respuesta = texto;
                    existente.Origen = "EQUIPO";
                    existente.Confirmada = true;
                    existente.Fecha = ahora;
                    existente.Usuari = UsuarioONulo(usuario);
                    // El texto cambió: lo aplicado en la demo quedó atrás.
                    existente.Aplicada = null;
                    existente.Aplicfec = null;
                    grabadas++;
                } else if (existente.Confirmada != true) {
                    existente.Confirmada = true;
                    existente.Fecha = ahora;
                    existente.Usuari = UsuarioONulo(usuario);
                    confirmadas++;
                }
            }

            // For example, one new answer, one confirmed and one deleted give "Relevamiento: una
            // respuesta grabada, una confirmada, una borrada."
            List<string> detalle = new List<string>();
            if (grabadas > 0) {
                detalle.Add(grabadas == 1 ? "una respuesta grabada" : $"{grabadas} respuestas grabadas");
            }

            if (confirmadas > 0) {
                detalle.Add(confirmadas == 1 ? "una confirmada" : $"{confirmadas} confirmadas");
            }

            if (borradas > 0) {
                detalle.Add(borradas == 1 ? "una borrada" : $"{borradas} borradas");
            }

            // The event and the row changes are saved in one SaveChangesAsync; when nothing
            // changed, nothing is saved, though the demo already received the answers.
            if (detalle.Count > 0) {
                await AgregarEventoAsync(db, numero, "RELEVA", "Relevamiento: " + string.Join(", ", detalle) + ".", usuario, ct);
                await db.SaveChangesAsync(ct);
            }

            // The response is read again through ConFichaAsync, so the caller sees the stored
            // state.
            return await ConFichaAsync(alias, numero, ct);
        } catch (Exception ex) when (VersionesService.TablaFalta(ex)) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError(MsgSinTablas));
        } catch (Exception ex) {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo grabar el relevamiento de la {Numero} de {Alias}", numero, alias);
            return FallaRelevamiento(ServiceErrorBase.CreateGenericError("No se pudo grabar el relevamiento.", ex, 500));
        }
    }

    /// <summary>
    /// Marca o desmarca respuestas del relevamiento como ya aplicadas en la base viva de su demo,
    /// y anota el cambio en el registro.
    /// </summary>
    public async Task<ImplementacionRelevamientoDTO> ConfigurarAsync(string alias, int numero, ImplementacionConfigurarDTO pedido, int usuario, CancellationToken ct = default)
    {
        // Ids are trimmed, blanks are dropped and duplicates merge ignoring case.
        HashSet<string> ids = (pedido.Preguntas ?? new List<string>())
            .Select(p => (p ?? string.Empty).Trim())
            .Where(p => p.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("Elegí qué respuestas marcar."));
        }

        try {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            ImplementacionesModel? implementacion = await db.Implementaciones
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (implementacion is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            }

            if (!ImplementacionEstados.Abierta(implementacion.Estado)) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError("La implementación está cerrada: ya no se cambia."));
            }

            // Marking as applied only makes sense against a live base, whose name is stored in
            // Aplicada.
            string? enBase = BaseViva(implementacion, Demos());
            if (enBase is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError(
                    "Esta implementación no tiene una base donde configurar: creá o vinculá su demo."));
            }

            List<Impl_RespuestasModel> relevamiento = await db.Impl_Respuestas.Where(r => r.Implem == numero).ToListAsync(ct);
            // Requested ids with no stored answer are ignored without an error.
            List<Impl_RespuestasModel> aMarcar = relevamiento.Where(r => ids.Contains(r.Pregunta.Trim())).ToList();

            DateTime ahora = DateTime.Now;
            List<Impl_RespuestasModel> cambiadas = new List<Impl_RespuestasModel>();
            foreach (Impl_RespuestasModel fila in aMarcar) {
                // An answer counts as applied only if Aplicada names the current base; an answer
                // applied in another base counts as pending.
                bool reflejada = string.Equals(fila.Aplicada?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);
                // Rows already in the requested state are left alone, so repeating a request adds
                // no event.
                if (pedido.Hecha == reflejada) {
                    continue;
                }

                // Unmarking clears both the base and the date.
                fila.Aplicada = pedido.Hecha ? enBase : null;
                fila.Aplicfec = pedido.Hecha ? ahora : null;
                cambiadas.Add(fila);
            }

            if (cambiadas.Count > 0) {
                string accion = pedido.Hecha ? "quedaron configuradas" : "volvieron a faltar";
                // One change names the question through TextoDePregunta; several changes give only
                // a count.
                string detalle = cambiadas.Count == 1
                    ? $"{(pedido.Hecha ? "Quedó configurada" : "Volvió a faltar")} en «{enBase}»: {TextoDePregunta(cambiadas[0].Pregunta)}"
                    : $"{cambiadas.Count} respuestas {accion} en «{enBase}».";
                await AgregarEventoAsync(db, numero, "CONFIG", detalle, usuario, ct);
                await db.SaveChangesAsync(ct);
            }

            return await ConFichaAsync(alias, numero, ct);
        } catch (Exception ex) when (VersionesService.TablaFalta(ex)) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError(MsgSinTablas));
        } catch (Exception ex) {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo marcar la configuración de la {Numero} de {Alias}", numero, alias);
            return FallaRelevamiento(ServiceErrorBase.CreateGenericError("No se pudo marcar la configuración.", ex, 500));
        }
    }

    /// <summary>
    /// Cambia una pieza del catálogo del rubro: conectar y desconectar se despachan aparte; si no,
    /// cambia si la pieza se lleva, su estado en la base viva de la demo y el resultado de su
    /// prueba. Cada cambio se anota en el registro.
    /// </summary>
    public async Task<ImplementacionRelevamientoDTO> CambiarPiezaAsync(string alias, int numero, string pieza, ImplementacionPiezaCambioDTO cambio, int usuario, CancellationToken ct = default)
    {
        // The action is trimmed and lowercased before it is compared.
        string accion = (cambio.Accion ?? string.Empty).Trim().ToLowerInvariant();
        // Connect and disconnect go entirely to ConectarPiezaAsync; Lleva, Estado and Prueba in
        // the same request are not read.
        if (accion is "conectar" or "desconectar") {
            return await ConectarPiezaAsync(alias, numero, pieza, accion == "conectar", usuario, ct);
        }

        if (accion.Length > 0) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("La acción de la pieza no vale: conectar o desconectar."));
        }

        // The state is normalized first, so valid spellings differ only in what Normalizar
        // accepts.
        string? estado = cambio.Estado is null ? null : ImplementacionPiezaEstados.Normalizar(cambio.Estado);
        if (estado is not null && !ImplementacionPiezaEstados.Vale(estado)) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("El estado de la pieza no vale: conectada, desconectada u oculta."));
        }

        string? prueba = cambio.Prueba is null ? null : ImplementacionPruebas.Normalizar(cambio.Prueba);
        // Once normalized, the test result must be empty, OK or FALLO; empty means "clear the
        // result".
        if (prueba is not null and not "" and not "OK" and not "FALLO") {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("El resultado de la prueba no vale: anduvo o falló."));
        }

        // At least one of Lleva, Estado or Prueba has to come in.
        if (cambio.Lleva is null && estado is null && prueba is null) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError("No vino ningún cambio para la pieza."));
        }

        try {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            ImplementacionesModel? implementacion = await db.Implementaciones
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (implementacion is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            }

            if (!ImplementacionEstados.Abierta(implementacion.Estado)) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError("La implementación está cerrada: sus piezas ya no se cambian."));
            }

            // The piece is looked up in the catalogue for the implementation's trade, by trimmed
            // id ignoring case.
            Pieza? def = CatalogoPiezas.Todas(RubroDe(implementacion.Plantilla))
                .FirstOrDefault(p => string.Equals(p.Id, pieza?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (def is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No conozco la pieza «{pieza}»."));
            }

            // A piece that is driven by a survey question gets its Lleva from the answer, so
            // setting it directly is refused.
            if (cambio.Lleva is not null && def.Pregunta is not null) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError(
                    $"A «{def.Nombre}» la prende su pregunta del relevamiento: cambiá la respuesta."));
            }

            string? enBase = BaseViva(implementacion, Demos());
            // Lleva alone needs no base; a state or a test result does.
            if ((estado is not null || prueba is not null) && enBase is null) {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError(
                    "Esta implementación no tiene una base donde conectar: creá o vinculá su demo."));
            }

            // The row is tracked and found by the exact catalogue id.
            Impl_PiezasModel? fila = await db.Impl_Piezas.FirstOrDefaultAsync(p => p.Implem == numero && p.Pieza == def.Id, ct);
            bool nueva = fila is null;
            // A missing row starts as DESCONECTADA and is added to the context only if some change
            // is recorded.
            fila ??= new Impl_PiezasModel { Implem = numero, Pieza = def.Id, Estado = "DESCONECTADA" };

            DateTime ahora = DateTime.Now;
            List<string> eventos = new List<string>();
            // Sending the same Lleva still counts as a change when the row's origin is not EQUIPO;
            // this way the team takes over a value set by another origin.
            if (cambio.Lleva is bool lleva && (fila.Lleva != lleva || ImplementacionPiezaMotivos.Normalizar(fila.Origen) != "EQUIPO")) {
                fila.Lleva = lleva;
                fila.Origen = "EQUIPO";
                eventos.Add(lleva ? $"Sumó la pieza «{def.Nombre}»." : $"Sacó la pieza «{def.Nombre}».");
            }

            bool reflejada = enBase is not null && string.Equals(fila.Base?.Trim(), enBase, StringComparison.OrdinalIgnoreCase);
            // A state stored for another base does not count: the piece reads as DESCONECTADA
            // here. For example, a row CONECTADA in base A, with live base B and a request for
            // CONECTADA, changes the row to base B and clears its test.
            string estadoActual = reflejada ? ImplementacionPiezaEstados.Normalizar(fila.Estado) : "DESCONECTADA";
            if (estado is not null && estado != estadoActual) {
                fila.Estado = estado;
                fila.Base = enBase!;
                // Un resultado de prueba es de la pieza andando en esta base: si deja de estar
                // andando o pasa a reflejarse en otra, ya no dice nada de la actual.
                if (!reflejada || estado != "CONECTADA") {
                    // The test is also cleared when the piece leaves CONECTADA in the same base.
                    fila.Prueba = null;
                    fila.Pruebafec = null;
                }

                // The new state is carried forward so that one request can mark the piece
                // connected and record its test together.
                estadoActual = estado;
                eventos.Add(estado switch {
                    "CONECTADA" => $"Marcó conectada la pieza «{def.Nombre}» en «{enBase}».",
                    "OCULTA" => $"Marcó oculta la pieza «{def.Nombre}» en «{enBase}».",
                    _ => $"Marcó desconectada la pieza «{def.Nombre}» en «{enBase}».",
                });
            }

            if (prueba is not null) {
                // A passed or failed test needs a connected piece, but clearing a result is always
                // allowed. Returning here drops the earlier changes in this request, because
                // nothing has been saved yet.
                if (prueba.Length > 0 && estadoActual != "CONECTADA") {
                    return FallaRelevamiento(ServiceErrorBase.CreateParameterError(
                        "Primero marcá la pieza como conectada: la prueba es con la pieza andando."));
                }

                // The result is compared with the stored one after normalizing, so sending the
                // same result again adds no event.
                if (prueba != ImplementacionPruebas.Normalizar(fila.Prueba)) {
                    fila.Prueba = prueba.Length == 0 ? null : prueba;
                    fila.Pruebafec = prueba.Length == 0 ? null : ahora;
                    eventos.Add(prueba switch {
                        "OK" => $"Probó la pieza «{def.Nombre}»: anduvo.",
                        "FALLO" => $"Probó la pieza «{def.Nombre}»: falló.",
                        _ => $"Borró el resultado de la prueba de «{def.Nombre}».",
                    });
                }
            }

            if (eventos.Count > 0) {
                // Date and user are stamped only when something changed.
                fila.Fecha = ahora;
                fila.Usuari = UsuarioONulo(usuario);
                if (nueva) {
                    db.Impl_Piezas.Add(fila);
                }

                // Each change gets its own PIEZA event, and all of them are saved together with
                // the row.
                foreach (string e in eventos) {
                    await AgregarEventoAsync(db, numero, "PIEZA", e, usuario, ct);
                }

                await db.SaveChangesAsync(ct);
            }

            return await ConFichaAsync(alias, numero, ct);
        } catch (Exception ex) when (VersionesService.TablaFalta(ex)) {
            return FallaRelevamiento(ServiceErrorBase.CreateParameterError(MsgSinTablas));
        } catch (Exception ex) {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo cambiar la pieza {Pieza} de la {Numero} de {Alias}", pieza, numero, alias);
            return FallaRelevamiento(ServiceErrorBase.CreateGenericError("No se pudo cambiar la pieza.", ex, 500));
        }
    }
}
