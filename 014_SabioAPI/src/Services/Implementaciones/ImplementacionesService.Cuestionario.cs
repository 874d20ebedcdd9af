using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using QuataTia.Piezas;
using QuataTia.Relevamiento;
using System.Globalization;
using System.Text;

namespace SabioAPI.Services.Implementaciones;

// El cuestionario del relevamiento, leído desde la tienda-demo del Playground.
// Traer es PISAR: la última versión de la demo gana sobre lo guardado.
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    // Trae al relevamiento de la implementación dueña de la demo las respuestas
    // que cambiaron en el Playground. Si algo falla, sólo queda en el log.
    public async Task EspejarRespuestasAsync(string alias, string aliasDemo, IReadOnlyCollection<string> preguntas, CancellationToken ct = default)
    {
        // With no demo alias or no questions there is nothing to bring, and the database is not
        // opened.
        if (string.IsNullOrWhiteSpace(aliasDemo) || preguntas.Count == 0)
            return;
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var duena = await DuenaDeLaDemoAsync(db, aliasDemo.Trim(), ct);
            if (duena == null)
                return;
            var enDemo = this.playground.Cuestionario(aliasDemo.Trim());
            if (!enDemo.Success)
                return;
            // Ids are matched without regard to case. Each requested id is trimmed before lookup,
            // so a request with stray spaces still finds its question.
            var deLaDemo = enDemo.Secciones.SelectMany(s => s.Preguntas).ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            var previas = await db.Impl_Respuestas.Where(r => r.Implem == duena.Numero).ToListAsync(ct);
            var respuestasPrevias = previas.ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);
            var ahora = DateTime.Now;
            var cambiadas = 0;
            // Repeated ids in the request are handled once, so the counter counts each question
            // only once.
            foreach (var id in preguntas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!deLaDemo.TryGetValue(id.Trim(), out var pregunta))
                    continue;
                respuestasPrevias.TryGetValue(pregunta.Id, out var previa);
                if (TraerDeLaDemo(db, duena.Numero, pregunta, previa, enDemo.Alias, ahora))
                    cambiadas++;
            }
            // With no changes nothing is saved and no event is written.
            if (cambiadas == 0)
                return;
            await AgregarEventoAsync(db, duena.Numero, "RELEVA",
                cambiadas == 1 ? "Relevamiento: una respuesta cambió en el Playground." : $"Relevamiento: {cambiadas} respuestas cambiaron en el Playground.", 0, ct);
            // One save stores both the answer changes and the event, so neither is kept without
            // the other.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Failures are only logged and never reach the caller.
            MyLogger.logger.Warning(ex, "Implementaciones: no se pudo guardar el relevamiento de la demo {Demo}", aliasDemo);
        }
    }

    // Marca como aplicadas en la base viva las respuestas ya guardadas que el
    // Playground aplicó en la demo, y lo anota como evento. Si algo falla, sólo
    // queda en el log.
    public async Task AplicadasEnLaDemoAsync(string alias, string aliasDemo, IReadOnlyCollection<string> preguntas, int usuario, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(aliasDemo) || preguntas.Count == 0)
            return;
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var duena = await DuenaDeLaDemoAsync(db, aliasDemo.Trim(), ct);
            if (duena == null)
                return;
            var enBase = AliasDe(duena);
            if (enBase == null)
                return;
            var ids = preguntas.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var previas = await db.Impl_Respuestas.Where(r => r.Implem == duena.Numero).ToListAsync(ct);
            // Rows already marked with this same alias are left out, so repeating the call changes
            // nothing and adds no second event.
            var pendientes = previas.Where(r => ids.Contains(r.Pregunta.Trim()) && !string.Equals(r.Aplicada?.Trim(), enBase, StringComparison.OrdinalIgnoreCase)).ToList();
            if (pendientes.Count == 0)
                return;
            var ahora = DateTime.Now;
            foreach (var fila in pendientes)
            {
                fila.Aplicada = enBase;
                fila.Aplicfec = ahora;
            }
            // The event names the question only when there is exactly one. With several, it gives
            // only the count.
            await AgregarEventoAsync(db, duena.Numero, "CONFIG",
                pendientes.Count == 1
                    ? "El Playground aplicó sola una respuesta en «" + enBase + "»: " + TextoDePregunta(pendientes[0].Pregunta)
                    : $"El Playground aplicó solas {pendientes.Count} respuestas en «{enBase}».", usuario, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Implementaciones: no se pudo anotar lo que el Playground aplicó en la demo {Demo}", aliasDemo);
        }
    }

    private static bool TraerDeLaDemo(SabioDbContext.SabioDbContext db, int numero, PlaygroundPreguntaDTO p, SabioDbContext.Impl_RespuestasModel? r, string aliasDemo, DateTime ahora)
    {
        // Sin respuesta en la demo: la fila guardada, si la hay, sale.
        if (string.IsNullOrWhiteSpace(p.Respuesta))
        {
            if (r is null)
                return false;
            db.Impl_Respuestas.Remove(r);
            return true;
        }
        // The escaped form is the one compared below, so a change in case or accents still counts
        // as a change.
        var respuesta = ParaGuardar(p.Respuesta.Trim());
        var origen = p.DeLaFicha ? "FICHA" : p.DeLaBase ? "BASE" : "EQUIPO";
        // Only an answer taken from the base, and not from the ficha, counts as already applied in
        // the demo. The alias is lower-cased to match how it is stored.
        var aplicada = p.DeLaBase && !p.DeLaFicha ? aliasDemo.Trim().ToLowerInvariant() : null;
        if (r is null)
        {
            db.Impl_Respuestas.Add(new SabioDbContext.Impl_RespuestasModel
            {
                Implem = numero, Pregunta = p.Id, Respuesta = respuesta,
                Origen = origen, Confirmada = !p.DeLaBase, Fecha = ahora,
                Aplicada = aplicada, Aplicfec = aplicada is null ? null : ahora
            });
            return true;
        }
        var cambio = !string.Equals(r.Respuesta, respuesta, StringComparison.Ordinal);
        if (!cambio)
        {
            // Misma respuesta: sólo se confirma la que estaba sin confirmar y no
            // viene de la base.
            if (!(r.Confirmada ?? false) && !p.DeLaBase)
            {
                // Clearing Usuari marks the confirmation as coming from the demo rather than from
                // a person.
                r.Confirmada = true; r.Fecha = ahora; r.Usuari = null;
                return true;
            }
            return false;
        }
        // Any real change resets origin, confirmation and the applied mark together, so the row
        // never keeps an applied mark from an older answer.
        r.Respuesta = respuesta; r.Origen = origen; r.Confirmada = !p.DeLaBase; r.Fecha = ahora; r.Usuari = null;
        r.Aplicada = aplicada; r.Aplicfec = aplicada is null ? null : ahora;
        return true;
    }

    // Las piezas que marcó el cliente se anotan como suyas; las que ya decidió
    // el equipo no se tocan.
    private static async Task AnotarPiezasDelClienteAsync(SabioDbContext.SabioDbContext db, int numero, IReadOnlyDictionary<string, bool>? piezas, CancellationToken ct)
    {
        if (piezas is null || piezas.Count == 0) return;
        var catalogo = CatalogoPiezas.Todas();
        var existentes = await db.Impl_Piezas.Where(p => p.Implem == numero).ToListAsync(ct);
        var ahora = DateTime.Now;
        foreach (var (id, leva) in piezas)
        {
            // Ids not in the catalogue are skipped without error.
            var pieza = catalogo.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (pieza is null) continue;
            var fila = existentes.FirstOrDefault(x => string.Equals(x.Pieza.Trim(), pieza.Id, StringComparison.OrdinalIgnoreCase));
            if (fila is null)
            {
                // A new row starts disconnected; only whether the piece goes is recorded.
                db.Impl_Piezas.Add(new SabioDbContext.Impl_PiezasModel
                {
                    Implem = numero, Pieza = pieza.Id, Estado = "DESCONECTADA", Lleva = leva,
                    Origen = "CLIENTE", Fecha = ahora
                });
            }
            else if (ImplementacionPiezaMotivos.Normalizar(fila.Origen) != "EQUIPO")
            {
                fila.Lleva = leva;
                fila.Origen = "CLIENTE";
                fila.Fecha = ahora;
            }
        }
    }

    private static ImplementacionRelevamientoDTO FallaRelevamiento(ErrorModelDTO error) => new() { Success = false, Error = error };

    // El relevamiento junto con la ficha, si la ficha se pudo leer.
    private async Task<ImplementacionRelevamientoDTO> ConFichaAsync(string alias, int numero, CancellationToken ct)
    {
        var relevamiento = await this.RelevamientoAsync(alias, numero, ct);
        if (!relevamiento.Success)
            return relevamiento;
        var ficha = await this.FichaAsync(alias, numero, ct);
        // A ficha that fails to load leaves Ficha empty but does not fail the relevamiento.
        relevamiento.Ficha = ficha.Success ? ficha : null;
        return relevamiento;
    }

    private static string? BaseViva(SabioDbContext.ImplementacionesModel fila, Dictionary<string, PlaygroundDemoDTO> demos)
    {
        var alias = AliasDe(fila);
        // A base counts as live only when its alias appears among the known demos.
        return alias != null && demos.ContainsKey(alias) ? alias : null;
    }

    // El rubro de las piezas según la plantilla y el modelo que el catálogo del
    // Playground tiene para ella.
    private static RubroPiezas? RubroDe(string? plantilla)
    {
        if (string.IsNullOrWhiteSpace(plantilla))
            return null;
        var modelo = PlaygroundCatalogo.BuscarModelo(plantilla);
        return CatalogoPiezas.DelModelo(plantilla, modelo?.Rubro);
    }

    // Si la pieza va y por qué: la pregunta que no aplica la saca; una respuesta
    // decide; si no, lo guardado; y si tampoco, lo que prende el rubro.
    private static (bool Lleva, string Motivo) LlevaLaPieza(Pieza pieza, ImplementacionPreguntaDTO? pregunta, string? respuesta, SabioDbContext.Impl_PiezasModel? fila, RubroPiezas? rubro)
    {
        // The order matters: a question that does not apply wins over any answer, an answer wins
        // over the stored row, and the template's default is used only when nothing else decides.
        if (pregunta is not null && !pregunta.Aplica)
            return (false, "CAMINO");
        if (pregunta is not null && !string.IsNullOrEmpty(respuesta))
            return (Prende(pieza, pregunta.Tipo, respuesta), "RESPUESTA");
        // Any stored origin other than CLIENTE is reported as EQUIPO.
        if (fila?.Lleva is { } guardado)
            return (guardado, QuataTia.Implementaciones.ImplementacionPiezaMotivos.Normalizar(fila.Origen) == "CLIENTE" ? "CLIENTE" : "EQUIPO");
        return (rubro is not null && rubro.Prendidas.Contains(pieza.Id, StringComparer.OrdinalIgnoreCase), "PLANTILLA");
    }

    // Un circuito que no arma el paso cambia el destino de la pieza.
    private static string DestinoDeLaPieza(Pieza pieza, ImplementacionPreguntaDTO pregunta)
    {
        // Only "circuitos" questions can redirect a piece, and only when the piece has an option
        // that does not build the step.
        if (pregunta.Tipo == "circuitos" &&
            pieza.Opcion is { } camino && !PlaygroundRelevamientoBase.ArmaElPaso(camino))
            return "SELROVIK";
        return pregunta.Destino;
    }

    private static CultureInfo EsAr { get; } = CultureInfo.GetCultureInfo("es-AR");

    // Una pieza atada a una opción se prende si la respuesta la elige; si no,
    // según el tipo de la pregunta.
    private static bool Prende(Pieza pieza, string tipo, string respuesta)
    {
        var fichas = Partes(respuesta);
        // A piece tied to an option ignores the question type and checks only whether that option
        // was chosen.
        if (pieza.Opcion is { } opcion)
            return RelevamientoArbol.Fichas(respuesta).Contains(opcion);
        return tipo switch
        {
            "sino" => respuesta.Trim().StartsWith("s", StringComparison.OrdinalIgnoreCase),
            "numero" => decimal.TryParse(respuesta.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) && n > 1,
            _ => fichas.Any(p => !Negativas.Contains(p))
        };
    }

    // Las elecciones de una respuesta, separadas por «;».
    private static List<string> Partes(string respuesta) => [.. respuesta.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    // La pregunta por su texto, sacado del cuestionario del catálogo del Playground.
    private static string TextoDePregunta(string id) => PlaygroundCatalogo.Cuestionario().SelectMany(s => s.Preguntas).FirstOrDefault(p => string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))?.Texto ?? id.Trim();

    // Escapado para la columna: la barra se duplica y lo que no entra en un
    // byte va como \uXXXX. Se corta en el tope sin partir un escapado.
    private static string ParaGuardar(string texto, int tope = 2000)
    {
        var sb = new StringBuilder(texto.Length + 16);
        foreach (var c in texto)
        {
            var escapado = c switch
            {
                '\\' => @"\\",
                _ when c <= 255 => c.ToString(),
                _ => @"\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture)
            };
            // The limit counts escaped characters, not source characters. An escape that would go
            // past it is dropped whole and the loop stops, so the text never ends in half an
            // escape.
            if (sb.Length + escapado.Length > tope)
                break;
            sb.Append(escapado);
        }
        return sb.ToString();
    }

    // Deshace el escapado de ParaGuardar.
    private static string Leida(string? guardada)
    {
        // Null reads as empty text. Text with no backslash cannot hold an escape and is returned
        // unchanged.
        var texto = guardada ?? string.Empty;
        if (!texto.Contains('\\')) return texto;
        var sb = new StringBuilder(texto.Length);
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            if (c == '\\' && i + 1 < texto.Length)
            {
                if (texto[i + 1] == '\\') { sb.Append('\\'); i++; continue; }
                if (texto[i + 1] == 'u' && i + 5 < texto.Length &&
                    ushort.TryParse(texto.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                { sb.Append((char)code); i += 5; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static HashSet<string> Negativas { get; } = new(StringComparer.OrdinalIgnoreCase) { "No", "Ninguna", "Ninguno" };

    /// <summary>
    /// Only the earlier value is trimmed, and case is ignored. Null and empty text count as equal.
    /// </summary>
    internal static bool Cambio(string? antes, string? ahora) =>
        !string.Equals(antes?.Trim() ?? string.Empty, ahora ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    internal static ImplementacionAccesoDTO FallaAcceso(ErrorModelDTO error) => new() { Success = false, Error = error };
}
