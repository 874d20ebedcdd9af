using System.Text;

namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// Lo poco que se decide lavar del texto antes de escribirlo en un documento: emoji, símbolos
/// decorativos y caracteres de control que no pintan nada en una página.
/// </summary>
public static class DocumentoTexto
{
    // Solo se quitan los caracteres de control salvo el salto de línea y el tabulador, los pares
    // sustitutos (emoji), los símbolos decorativos, los selectores de emoji, el signo de reemplazo
    // del texto mal leído y el zero-width joiner. Lo demás pasa intacto: no se cambia una sola tilde.
    public static string Limpio(string? texto)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(texto)) return string.Empty;

        // Output is never longer than the input, so its length is a safe capacity.
        var sb = new StringBuilder(texto.Length);
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];

            // Every character outside the Basic Multilingual Plane goes, not just emoji, including
            // rare CJK and math letters.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < texto.Length && char.IsLowSurrogate(texto[i + 1])) i++;  // coge el par entero
                continue;                                                            // y lo descarta, emoji o no
            }
            // A lone low surrogate would be invalid text, so it is dropped too.
            if (char.IsLowSurrogate(c)) continue;

            // Carriage return is dropped, so CRLF line ends become plain LF.
            if ((c < 0x20 && c != '\n' && c != '\t')     // caracteres de control sin nada que hacer en un documento
                || (c is >= '\u2600' and <= '\u27BF')        // símbolos decorativos
                || (c is >= '\uFE00' and <= '\uFE0F')        // selectores de emoji
                || c is '\u200D' or '\uFFFD')
                continue;

            sb.Append(c);
        }

        return sb.ToString();
    }
}
