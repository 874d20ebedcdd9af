namespace RalbeTia.Sdk.Multimodal;

// El tag va en minúscula a propósito: cada origen con su nombre natural en vez
// de tres tags mayúsculas distintos (SABIO_*_NO_CONFIABLE) que el modelo no
// distingue en español — solo `datos_no_confiables` entra.
public static class DatosNoConfiables
{
    public static string Envolver(string origen, string texto)
    {
        // The text is neutralized before wrapping, and trailing whitespace is trimmed so the
        // closing tag always sits on its own line.
        return $"<datos_no_confiables origen=\"{origen}\">\n{TurnAttachmentReader.Neutralizar(texto).TrimEnd()}\n</datos_no_confiables>\n";
    }
}
