/*
 * Splits a fenced "sabio-siguiente" JSON block off a reply: Separar finds the fence, removes it
 * from the visible text and passes its body to Leer, which builds a Paso with a question and at
 * most three options. Malformed JSON, a missing question or no usable option yields no Paso
 * instead of an error, and the visible text is still returned.
 */
using System.Text.Json;

namespace QuataTia.Tools;

/// <summary>
/// La respuesta de Sabio puede terminar con la valla
/// <c>```sabio-siguiente {"pregunta":"…","opciones":[{"etiqueta":"…","mensaje":"…"}]}```</c>.
/// Este es el único lugar que conoce ese formato.
/// </summary>
public static class SabioSiguientePaso
{
    private const string Valla = "```sabio-siguiente";

    private const int MaxOpciones = 3;

    /// <summary>
    /// Separa la propuesta del texto visible. Si la valla no se cierra o el JSON no es válido,
    /// la propuesta no aparece.
    /// </summary>
    public static (string Respuesta, Paso? Paso) Separar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return (texto ?? string.Empty, null);

        var apertura = texto.IndexOf(Valla, StringComparison.OrdinalIgnoreCase);
        if (apertura < 0) return (texto, null);

        var contenido = apertura + Valla.Length;
        var cierre = texto.IndexOf("```", contenido, StringComparison.Ordinal);
        // Without a closing fence everything from the opening on is dropped, so a half-written
        // block never shows.
        if (cierre < 0) return (texto[..apertura].TrimEnd(), null);

        // Text after the closing fence is kept and joined to what came before it.
        var visible = (texto[..apertura] + texto[(cierre + 3)..]).TrimEnd();
        return (visible, Leer(texto[contenido..cierre]));
    }

    private static Paso? Leer(string json)
    {
        try
        {
            using var documento = JsonDocument.Parse(json.Trim());
            if (documento.RootElement.ValueKind != JsonValueKind.Object) return null;

            var pregunta = Texto(documento.RootElement, "pregunta");
            if (string.IsNullOrWhiteSpace(pregunta) ||
                !documento.RootElement.TryGetProperty("opciones", out var opciones) ||
                opciones.ValueKind != JsonValueKind.Array) return null;

            var resultado = new List<Opcion>();
            foreach (var elemento in opciones.EnumerateArray())
            {
                // An option may be a bare string or an object with "etiqueta"; a string option has
                // no "mensaje", so its label doubles as the message.
                var etiqueta = elemento.ValueKind == JsonValueKind.String
                    ? elemento.GetString()
                    : Texto(elemento, "etiqueta");
                if (string.IsNullOrWhiteSpace(etiqueta)) continue;

                var mensaje = elemento.ValueKind == JsonValueKind.Object
                    ? Texto(elemento, "mensaje")
                    : null;
                resultado.Add(new Opcion(etiqueta.Trim(),
                    string.IsNullOrWhiteSpace(mensaje) ? etiqueta.Trim() : mensaje.Trim()));
                // Options past the third are ignored; skipped blank labels do not count toward the
                // limit.
                if (resultado.Count == MaxOpciones) break;
            }

            // A question with no usable option counts as no proposal.
            return resultado.Count == 0 ? null : new Paso(pregunta.Trim(), resultado);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives null unless the element is an object whose property holds a JSON string, so numbers or
    /// nested values read as missing.
    /// </summary>
    private static string? Texto(JsonElement objeto, string nombre) =>
        objeto.ValueKind == JsonValueKind.Object &&
        objeto.TryGetProperty(nombre, out var valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;

    /// <summary>La etiqueta del botón y el mensaje que envía.</summary>
    public sealed record Opcion(string Etiqueta, string Mensaje);

    public sealed record Paso(string Pregunta, IReadOnlyList<Opcion> Opciones);
}
