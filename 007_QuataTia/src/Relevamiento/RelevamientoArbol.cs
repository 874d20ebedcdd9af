using System;
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.Relevamiento;

/// <summary>
/// Resuelve qué preguntas del relevamiento aplican y qué opciones quedan visibles según
/// las condiciones sobre las respuestas anteriores.
/// </summary>
public sealed class RelevamientoArbol
{
    /// <summary>Separa los pasos de un circuito: "SIFEN → SET → ARCA → CFE".</summary>
    public const string Flecha = "→";

    /// <summary>
    /// Nombre del circuito cuyo único paso es <see cref="PasoFactura"/>.
    /// </summary>
    public const string FacturaDirecta = "Factura directa";

    /// <summary>
    /// Paso único del circuito <see cref="FacturaDirecta"/>.
    /// </summary>
    public const string PasoFactura = "Factura";

    /// <summary>
    /// Tope de profundidad al evaluar condiciones encadenadas.
    /// </summary>
    private const int TopeProfundidad = 40;

    private readonly Dictionary<string, IPreguntaRelevamiento> _preguntas;
    private readonly Func<string, string?> _valor;
    private readonly Dictionary<string, bool> _aplica = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current evaluation depth, shared by Aplica and Apagada to stop cyclic conditions.
    /// </summary>
    private int _profundidad;

    /// <param name="valor">
    /// La respuesta por id, o <c>null</c> si no se tiene.
    /// </param>
    public RelevamientoArbol(IEnumerable<IPreguntaRelevamiento> preguntas, Func<string, string?> valor)
    {
        _preguntas = new Dictionary<string, IPreguntaRelevamiento>(StringComparer.OrdinalIgnoreCase);
        foreach (var modelo in preguntas) _preguntas[modelo.Id] = modelo;
        _valor = valor;
    }

    public bool Aplica(string id)
    {
        // Un id que no es pregunta del relevamiento aplica siempre.
        if (!_preguntas.TryGetValue(id, out var pregunta)) return true;

        // Results are cached per id; while a question is still being evaluated it is not cached
        // yet, so a cycle recurses until the depth limit.
        if (_aplica.TryGetValue(id, out var cacheado)) return cacheado;

        if (pregunta.Cuando.Count == 0) return _aplica[id] = true;

        // At the depth limit the question counts as applying, and that true is not cached.
        if (_profundidad >= TopeProfundidad) return true;

        _profundidad++;
        // All conditions must hold; an empty list was already handled as applying.
        var aplica = pregunta.Cuando.All(Cumple);
        _profundidad--;

        return _aplica[id] = aplica;
    }

    public bool Aplica(IPreguntaRelevamiento pregunta) => Aplica(pregunta.Id);

    /// <summary>
    /// Las opciones visibles en este escenario. Las preguntas de sí o no tienen opciones fijas.
    /// </summary>
    public List<string> Opciones(IPreguntaRelevamiento pregunta)
    {
        if (pregunta.Tipo == "sino") return new List<string> { "Sí", "No" };

        return pregunta.Opciones.Where(o => !Apagada(pregunta, o)).ToList();
    }

    /// <summary>
    /// Los circuitos fijos que no quedan apagados.
    /// </summary>
    public List<string> Fijas(IPreguntaRelevamiento pregunta) =>
        pregunta.Fijas.Where(o => !Apagada(pregunta, o)).ToList();

    /// <summary>
    /// La respuesta tal como cuenta. Es <c>null</c> si no respondió, si la pregunta no aplica
    /// o si todas sus partes quedaron apagadas.
    /// </summary>
    public string? Valor(string id)
    {
        var respuesta = _valor(id);
        if (string.IsNullOrWhiteSpace(respuesta)) return null;
        if (!_preguntas.TryGetValue(id, out var pregunta)) return respuesta.Trim();
        // A question that does not apply counts as unanswered even if stored.
        if (!Aplica(id)) return null;
        // With no per-option conditions the raw trimmed answer counts, even for multi-part types.
        if (pregunta.OpcionesCuando.Count == 0) return respuesta.Trim();

        var partes = pregunta.Tipo switch
        {
            "opcion" or "multiple" => Partes(respuesta).Where(p => !Apagada(pregunta, p)).ToList(),
            "circuitos" => Partes(respuesta)
                .Where(c => !Apagada(pregunta, c) && !Pasos(c).Any(paso => Apagada(pregunta, paso)))
                .ToList(),
            _ => null
        };

        if (partes == null) return respuesta.Trim();

        // Parts are rejoined with "; " so Partes can split them again.
        return partes.Count > 0 ? string.Join("; ", partes) : null;
    }

    public bool Respondida(string id) => Valor(id) != null;

    /// <summary>
    /// Una opción queda apagada cuando no se cumplen todas las condiciones asociadas a ella.
    /// </summary>
    private bool Apagada(IPreguntaRelevamiento pregunta, string opcion)
    {
        if (pregunta.OpcionesCuando.Count == 0) return false;

        // Only the first entry whose name matches the option is evaluated.
        foreach (var (nombre, sets) in pregunta.OpcionesCuando)
        {
            if (!string.Equals(nombre, opcion.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

            // At the depth limit the option stays visible.
            if (_profundidad >= TopeProfundidad) return false;
            _profundidad++;
            var cumple = sets.All(Cumple);
            _profundidad--;

            return !cumple;
        }

        return false;
    }

    private bool Cumple(RelevamientoCondicionDTO condicion)
    {
        // Una pregunta que no aplica no cumple ninguna condición.
        if (!Aplica(condicion.Pregunta)) return false;

        var respuesta = Valor(condicion.Pregunta);
        // Reached for empty answers or answers whose parts were all switched off.
        if (respuesta == null) return condicion.SinRespuesta;

        // Any mode other than "salvo" behaves as "alguna".
        if (condicion.Modo == "salvo")
            // Se cumple si alguna parte de la respuesta no está entre los valores.
            return !Partes(respuesta).All(parte => condicion.Valores.Contains(parte, StringComparer.OrdinalIgnoreCase));

        var fichas = Fichas(respuesta);
        // "alguna" also matches individual steps: value "ARCA" matches answer "SIFEN → SET →
        // ARCA".
        return condicion.Valores.Any(fichas.Contains);
    }

    /// <summary>
    /// Las partes de una respuesta, separadas por ';'.
    /// </summary>
    public static List<string> Partes(string? respuesta) =>
        (respuesta ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Los pasos de un circuito, separados por la flecha (también se acepta "->").</summary>
    public static List<string> Pasos(string? circuito)
    {
        var texto = (circuito ?? string.Empty).Trim();
        // "Factura directa" has no arrow, so it maps to its single step explicitly; Circuito
        // reverses this.
        return string.Equals(texto, FacturaDirecta, StringComparison.OrdinalIgnoreCase)
            ? new List<string> { PasoFactura }
            : texto.Replace("->", Flecha).Split(Flecha, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Arma el nombre del circuito a partir de sus pasos.
    /// </summary>
    public static string Circuito(IReadOnlyList<string> pasos) =>
        pasos.Count == 1 && string.Equals(pasos[0], PasoFactura, StringComparison.OrdinalIgnoreCase)
            ? FacturaDirecta
            : string.Join(" " + Flecha + " ", pasos);

    /// <summary>
    /// El circuito en su forma única: el fijo que coincide, o bien sus pasos escritos como
    /// las opciones de la pregunta.
    /// </summary>
    public static string? Canonico(string circuito, IPreguntaRelevamiento pregunta)
    {
        var fija = pregunta.Fijas.FirstOrDefault(f => string.Equals(f, circuito.Trim(), StringComparison.OrdinalIgnoreCase));
        if (fija != null) return fija;

        // Each step takes the spelling of the matching option; unknown steps keep their own text.
        return Circuito(Pasos(circuito).Select(paso =>
            pregunta.Opciones.FirstOrDefault(o => string.Equals(o, paso, StringComparison.OrdinalIgnoreCase))
            ?? paso).ToList());
    }

    /// <summary>
    /// Con qué fichas se nombra una respuesta: cada parte y también sus pasos.
    /// </summary>
    public static HashSet<string> Fichas(string? respuesta)
    {
        var fichas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parte in Partes(respuesta))
        {
            fichas.Add(parte);
            foreach (var paso in Pasos(parte)) fichas.Add(paso);
        }
        return fichas;
    }
}
