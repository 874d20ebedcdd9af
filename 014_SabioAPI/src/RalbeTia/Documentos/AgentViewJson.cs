namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// El JSON de un bloque <c>sabio-view</c> tal como lo escribe el modelo, arreglado para leerlo:
/// sin cercas de código ni texto alrededor del objeto y con comillas tipográficas pasadas a rectas.
/// </summary>
public static class AgentViewJson
{
    public static string Reparar(string? json)
    {
        var texto = (json ?? string.Empty).Trim().TrimStart('\uFEFF');
        // Lo que esté antes de la primera llave o después de la última (cercas ```, una frase) sobra.
        var desde = texto.IndexOf('{');
        var hasta = texto.LastIndexOf('}');
        if (desde >= 0 && hasta > desde)
        {
            texto = texto[desde..(hasta + 1)];
        }
        return texto.Replace('\u201C', '"').Replace('\u201D', '"').Replace('\u00A0', ' ');
    }
}
