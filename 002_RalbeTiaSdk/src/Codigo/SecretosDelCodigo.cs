using System.Text.RegularExpressions;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Tapa en una línea de código los secretos que no deben llegar al modelo: claves, contraseñas,
/// tokens y cadenas de conexión escritas en el fuente. Lo que se tapa queda como <c>***</c>.
/// </summary>
public static partial class SecretosDelCodigo
{
    private const string Tapado = "***";

    /// <summary>La línea con los valores de los secretos tapados; el resto queda igual.</summary>
    public static string Tapar(string linea)
    {
        if (string.IsNullOrEmpty(linea))
            return linea;
        var tapada = AsignacionDeSecreto().Replace(linea, m => m.Groups["previo"].Value + Tapado + m.Groups["cierre"].Value);
        tapada = ParteDeConexion().Replace(tapada, m => m.Groups["previo"].Value + Tapado);
        tapada = TokenConocido().Replace(tapada, Tapado);
        return tapada;
    }

    // password = "x", ApiKey: 'x', "secret": "x", token := "x"…
    [GeneratedRegex("""(?<previo>\b\w*(password|passwd|pwd|secret|apikey|api_key|token|clave|contrase(ñ|n)a)\w*["']?\s*(=|:|:=|,)\s*(@|\$)?["'])(?<valor>[^"']{3,})(?<cierre>["'])""", RegexOptions.IgnoreCase)]
    private static partial Regex AsignacionDeSecreto();

    // Password=x; dentro de una cadena de conexión
    [GeneratedRegex("""(?<previo>\b(password|pwd|user\s*id|uid)\s*=\s*)[^;"']+""", RegexOptions.IgnoreCase)]
    private static partial Regex ParteDeConexion();

    // claves con forma reconocible: sk-…, ghp_…, AKIA…, xox…-, Bearer …
    [GeneratedRegex("""\b(sk-[A-Za-z0-9_\-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|AKIA[0-9A-Z]{16}|xox[abprs]-[A-Za-z0-9\-]{10,}|Bearer\s+[A-Za-z0-9\-_\.=]{16,})""")]
    private static partial Regex TokenConocido();
}
