using System.Text.RegularExpressions;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Redacción, para el feed, de las propiedades de una llamada a tool cuyo NOMBRE ya dice
/// que su valor no debe verse (clave, password, token, …). El nombre no se redacta: saber
/// que hubo un login es lo que hay que ver.
///
/// Es por nombre y no por tool a propósito: una propiedad que se llame <c>clave</c> o
/// <c>password</c> es sensible en cualquier tool.
/// </summary>
public static class ArgumentosSensibles
{
    /// <summary>
    /// Cómo se muestra el valor de una propiedad sensible en el feed y en el detalle: no
    /// el tamaño del valor, porque el tamaño también filtra algo.
    /// </summary>
    public const string Marca = "***";

    /// <summary>
    /// Fragmentos de NOMBRE. «pass» cubre también «password».
    /// </summary>
    private static readonly string[] FragmentosDeNombre =
    {
        "clave", "password", "passwd", "pass", "pwd", "contrasena", "contraseña",
        "token", "secret", "secreto", "api_key", "apikey", "api-key",
    };

    /// <summary>
    /// The name must contain a fragment and have no quote or backslash; the value is either a
    /// string, which may be unterminated at end of input, or a bare token that is not true, false
    /// or null, so booleans and nulls stay visible.
    /// </summary>
    private static readonly Regex PropiedadSensible = new(
        @"""(?<nombre>[^""\\]*(?:" + string.Join("|", FragmentosDeNombre.Select(Regex.Escape)) +
        @")[^""\\]*)""(?<sep>\s*:\s*)(?:""(?:[^""\\]|\\.)*(?:""|$)|(?!(?:true|false|null)\b)[^,}\]\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Devuelve el JSON con el valor de cada propiedad sensible reemplazado por
    /// <see cref="Marca"/> entre comillas, conservando el nombre, el separador y el resto
    /// del objeto.
    /// </summary>
    public static string Redactar(string? json) => string.IsNullOrEmpty(json)
        ? json!
        : PropiedadSensible.Replace(json, m => "\"" + m.Groups["nombre"].Value + "\"" + m.Groups["sep"].Value + "\"" + Marca + "\"");
}
