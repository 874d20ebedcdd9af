using System.Collections;
using System.Globalization;
using System.Text;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Antes de ejecutar una acción irreversible de impacto el agente tiene que tener la
/// confirmación del usuario. No alcanza con que el modelo la redacte: la compuerta está en
/// el código de cada tool. O el usuario resolvió la elección por estructura
/// (<see cref="Exigir"/>), o su mensaje de este turno es un «sí» claro
/// (<see cref="ExigirSiEnElMensaje"/>); si no, esto devuelve un error y la tool no ejecuta.
/// </summary>
public static class ConfirmacionHumana
{
    /// <summary>Opción con la que el usuario se planta: se cancela.</summary>
    public const string OpcionCancelar = "cancelar";

    /// <summary>Fact de la estructura: el usuario ya resolvió este gate.</summary>
    public const string FactClave = "confirmacion_clave";

    /// <summary>Fact de la estructura: con qué acción planteó el gate.</summary>
    public const string FactAccion = "confirmacion_accion";

    /// <summary>Largo mínimo de una palabra de lo propuesto para compararla con el agregado.</summary>
    private const int MinLargoPalabraPropuesta = 5;
    /// <summary>Un mensaje más largo que esto no cuenta como «sí».</summary>
    private const int MaxLargoSi = 120;

    /// <summary>
    /// Compuerta ESTRUCTURAL: mira si el usuario ya resolvió ESTE requisito por estructura
    /// (IEleccionPendiente.ConsumirResuelta), y ahí queda gastada, así que no alcanza para
    /// dos aplicaciones.
    /// </summary>
    /// <param name="elecciones">La estructura, tal como la conoce esta tool.</param>
    /// <param name="context">El contexto de la tool.</param>
    /// <param name="clave">Por qué cosa se pregunta: la arma la tool.</param>
    /// <param name="accion">Texto para pedirla: lo que va a hacer si confirma.</param>
    public static ToolResult? Exigir(IEleccionPendiente elecciones, ToolExecutionContext context,
        string clave, string accion)
    {
        // Consuming the resolution spends it, so one user choice authorizes only one execution for
        // this session, user and key.
        if (elecciones.ConsumirResuelta(context.Emitter.SessionId, context.Principal.Usuario, clave))
            return null;

        // The facts carry the key and action so the caller can pose the choice with the same id
        // the retry will check.
        return ToolResult.Error(
            $"Falta la confirmación del usuario para {accion}: no alcanza con decirlo vos. " +
            $"Llamá a `elegir` con dos opciones, id `{clave}` (texto: la acción, con el detalle que ve el usuario) " +
            $"e id `{OpcionCancelar}` (texto: Cancelar), esperá su respuesta y, sólo si eligió `{clave}`, " +
            "volvé a llamar a esta tool con los mismos argumentos. Si no elige a tiempo o cancela, no lo hagas.",
            new Dictionary<string, object> { [FactClave] = clave, [FactAccion] = accion });
    }

    /// <summary>
    /// Confirmación por el mensaje del usuario o por el botón que eligió.
    /// </summary>
    /// <param name="loPropuesto">Texto (o textos) de la propuesta que el usuario confirma, para distinguir un agregado que habla de ella de un cambio nuevo.</param>
    public static ToolResult? ExigirSiEnElMensaje(ToolExecutionContext context, string accion,
        IEnumerable<string>? loPropuesto = null)
    {
        // En modo autónomo el escenario no pide confirmación.
        if (context.Autonomo || ConfirmoElUsuario(context, loPropuesto))
            return null;

        // No facts are attached: this gate is satisfied only by a new user message or button in a
        // later turn.
        return ToolResult.Error(
            $"No grabé {accion}: el mensaje de este turno no es una confirmación clara. " +
            "Mostrale lo que queda en la tarjeta y pedile que responda «sí, aplicá» o que toque Grabar en la tarjeta. " +
            "Si el mensaje trae un cambio, rearmalo con ese cambio y esperá el sí. No lo vuelvas a intentar en este turno.");
    }

    /// <summary>
    /// A pressed button is checked without the proposal, so no add-on comparison applies to it.
    /// </summary>
    public static bool ConfirmoElUsuario(ToolExecutionContext context, IEnumerable<string>? loPropuesto = null)
        => EsUnSi(context.MensajeUsuario, loPropuesto) || EsUnSi(context.BotonElegido);

    /// <summary>
    /// Decide si el mensaje es un «sí». Si trae un conector («además», «también», «y
    /// después»), lo anterior tiene que abrir con un sí sin condición y lo que sigue no puede
    /// ser otro pedido.
    /// </summary>
    public static bool EsUnSi(string? mensaje, IEnumerable<string>? loPropuesto = null)
    {
        // Null, empty or whitespace messages never count as confirmation.
        if (string.IsNullOrWhiteSpace(mensaje))
            return false;

        // Composing to FormC before measuring keeps the 120-character limit from depending on how
        // accents were encoded.
        string texto = mensaje.Trim().Normalize(NormalizationForm.FormC);
        if (texto.Length > MaxLargoSi)
            return false;

        string[] palabras = Palabras(texto);
        // Index of the first connector word, or -1 if none; "despues" only counts when preceded by
        // "y".
        int primerAgregado = Enumerable.Range(0, palabras.Length)
            .FirstOrDefault(i => EsConector(palabras, i), -1);

        // Sin conector decide el mensaje entero.
        if (primerAgregado < 0)
            return AbreConSi(palabras, texto);

        // Only the words before the connector must form the yes; a trailing "y" is dropped so "si
        // y despues" leaves "si".
        string[] aislado = palabras[..primerAgregado];
        if (aislado.Length > 0 && aislado[^1] == "y")
            aislado = aislado[..^1];

        // Lo anterior al conector tiene que ser un sí por sí solo, y no un «si» condicional.
        if (!AbreConSi(aislado, texto) || SiCondicional(texto))
            return false;

        // Whatever follows the connector is judged separately as an add-on, e.g. "dale, ademas
        // gracias" passes when no proposal word appears.
        return EsOtroPedido(palabras[(primerAgregado + 1)..], loPropuesto);
    }

    private static readonly string[] Afirmaciones =
    [
        "si", "dale", "ok", "okey", "okay", "oka", "listo",
        "aplica", "aplicalo", "aplicala", "aplicalos", "aplicalas", "aplicar", "aplicamos",
        "graba", "grabalo", "grabala", "grabalos", "grabalas", "grabar", "grabamos",
        "confirmo", "confirmado", "confirmar", "confirmalo", "confirmala", "confirmalos", "confirmalas", "confirmamos",
        "adelante", "hacelo", "hacela", "hacelos",
        "hagamoslo",
        "procede", "proceda", "avanza", "avanzamos", "metele", "mandale",
        "perfecto", "correcto",
        "publica", "publicalo", "publicala", "publicalos", "publicar", "publicamos",
        "importa", "importalo", "importala", "importalos", "importalas", "importar", "importamos",
    ];

    /// <summary>
    /// Palabras que, dentro del mensaje, le quitan el valor de confirmación: negación,
    /// pausa, cambio del pedido o pregunta.
    /// </summary>
    private static readonly string[] Reparos =
    [
        "no",
        "pero", "antes", "espera", "esperá",
        "cambia", "cambiale", "cambiar", "pone", "ponele",
        "agrega", "agregale", "saca", "sacale", "quita", "quitale",
        "modifica", "corregi", "corregilo",
        "mejor", "excepto", "menos", "salvo",
        "sin",
        "cancela", "cancelar", "nunca", "todavia", "despues",
        "ojo", "tambien", "ademas",
        "podes", "puedes", "podrias", "?",
    ];

    /// <summary>
    /// Cortesía que el «sí» puede llevar sin dejar de serlo: «dale por favor», «aplicalo
    /// por favor».
    /// </summary>
    private static readonly string[] Cortesia = ["porfa", "porfis", "porfavor", "xfa", "gracias"];

    /// <summary>
    /// Reparos que no cuentan cuando aparecen en el agregado que sigue al conector.
    /// </summary>
    private static readonly string[] ReparosQueAceptaElAgregado =
        ["ademas", "tambien", "podes", "puedes", "podrias"];

    /// <summary>
    /// Conectores que separan el «sí» de un agregado.
    /// </summary>
    private static readonly string[] Agregados = ["ademas", "tambien"];

    /// <summary>
    /// Expects words already lowercased and unaccented by Palabras.
    /// </summary>
    private static bool EsConector(string[] palabras, int i)
        => Agregados.Contains(palabras[i])
           || (palabras[i] == "despues" && i > 0 && palabras[i - 1] == "y");

    /// <summary>
    /// «Si ..., además ...»: un «si» inmediatamente antes del primer conector, sin
    /// puntuación en el medio, es condición y no confirmación.
    /// </summary>
    private static bool SiCondicional(string texto)
    {
        // Walks the raw text rather than the normalized words so punctuation between the words can
        // still be seen.
        string? anterior = null;
        int inicioPrevio = 0, p = 0;
        while (p < texto.Length)
        {
            if (!char.IsLetter(texto[p]))
            {
                p++;
                continue;
            }
            int q = p;
            while (q < texto.Length && char.IsLetter(texto[q]))
                q++;
            string palabra = texto[p..q];

            // Each letter run is normalized so "además" matches "ademas"; the scan stops at the
            // first connector.
            if (Agregados.Contains(Palabras(palabra)[0]))
            {
                // True only when the word right before the connector is "si" with no ",.;:!"
                // between them, e.g. "si ademas" is conditional but "si, ademas" is not.
                return anterior != null
                       && string.Equals(anterior, "si", StringComparison.OrdinalIgnoreCase)
                       && !texto[inicioPrevio..p].Any(c => ",.;:!".Contains(c));
            }

            anterior = palabra;
            inicioPrevio = q;
            p = q;
        }

        return false;
    }

    /// <summary>
    /// Lo que el usuario manda DESPUÉS del «sí». Un reparo lo anula; sin propuesta con qué
    /// comparar, se acepta; con propuesta, se acepta sólo si no nombra ninguna palabra de
    /// ella.
    /// </summary>
    private static bool EsOtroPedido(string[] agregado, IEnumerable<string>? loPropuesto)
    {
        // Add-ons may repeat the connector or a polite "podes", but any other objection word such
        // as "no" or "cambia" voids the yes.
        if (agregado.Any(p => Reparos.Contains(p) && !ReparosQueAceptaElAgregado.Contains(p)))
            return false;
        if (loPropuesto == null)
            return true;
        // Only proposal words of five letters or more are compared, so short common words like
        // "de" or "la" don't flag an add-on.
        HashSet<string> vocabulario = loPropuesto
            .Where(texto => !string.IsNullOrWhiteSpace(texto))
            .SelectMany(Palabras)
            .Where(palabra => palabra.Length >= MinLargoPalabraPropuesta)
            .ToHashSet(StringComparer.Ordinal);
        // An add-on naming any of those words is taken as a change to the proposal, not a side
        // request.
        return !agregado.Any(vocabulario.Contains);
    }

    private static bool AbreConSi(string[] palabras, string texto)
    {
        // Una sola palabra de reparo adentro y no hay confirmación.
        if (palabras.Any(p => Reparos.Contains(p)))
            return false;
        // Un pulgar en un mensaje corto alcanza.
        if (texto.Contains("👍", StringComparison.Ordinal) && palabras.Length <= 3)
            return true;

        // Courtesy words are removed before counting, so "dale por favor" counts as one word.
        List<string> sinCortesia = SinCortesia(palabras);
        // Between 1 and 8 remaining words; longer messages are treated as something other than a
        // plain yes.
        if (sinCortesia.Count == 0 || sinCortesia.Count > 8)
            return false;
        List<string> abre = sinCortesia.Take(3).ToList();
        // A leading "si" must stand nearly alone or be followed by an affirmation, so "si dale"
        // passes but "si el total" does not; otherwise an affirmation or "de una" must appear
        // within the first three words.
        return abre[0] == "si"
            ? sinCortesia.Count <= 2 || Afirmaciones.Contains(sinCortesia[1])
            : abre.Any(Afirmaciones.Contains)
              || string.Join(' ', abre).StartsWith("de una", StringComparison.Ordinal);
    }

    private static List<string> SinCortesia(string[] palabras)
    {
        List<string> sinCortesia = new(palabras.Length);
        for (int i = 0; i < palabras.Length; i++)
        {
            string p = palabras[i];
            string siguiente = i + 1 < palabras.Length ? palabras[i + 1] : "";
            // Two-word courtesies are skipped together; the i++ jumps over the second word.
            if (p == "por" && siguiente == "favor" || p == "muchas" && siguiente == "gracias")
                i++;
            else if (!Cortesia.Contains(p))
                sinCortesia.Add(p);
        }

        return sinCortesia;
    }

    private static string[] Palabras(string texto)
    {
        StringBuilder limpio = new();
        // FormD splits accented letters into base plus mark so the marks can be dropped below.
        string atomos = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        for (int i = 0; i < atomos.Length; i++)
        {
            char c = atomos[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue; // la tilde desaparece: "cambiá" = "cambia"
            // "?" becomes its own word so the objection list can match it; other non-alphanumerics
            // split words.
            limpio.Append(c == '?' ? " ? " : (char.IsLetterOrDigit(c) ? c : ' '));
        }

        return limpio.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
