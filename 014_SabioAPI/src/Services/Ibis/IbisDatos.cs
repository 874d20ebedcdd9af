using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using QuataTia.Tools;

namespace SabioAPI.Services.Ibis;

/// <summary>
/// Los datos que escribe quien se registra en Ibis: su CUIT, su mail y el alias de su empresa.
/// </summary>
public static class IbisDatos
{
    // El alias nombra la empresa (y su base): una letra y después letras o números.
    private const int LargoMaximoDelAlias = 20;

    /// <summary>El CUIT en once números, si el dígito verificador coincide; si no, null.</summary>
    public static string? Cuit(string? texto)
        => CuitHelper.EsCuitValido(texto) ? CuitHelper.SoloDigitos(texto) : null;

    /// <summary>El CUIT con guiones: 20-12345678-9.</summary>
    public static string CuitConGuiones(string cuit) => CuitHelper.FormatearParaGrabar(cuit);

    /// <summary>Una sola dirección de mail válida.</summary>
    public static bool EsMail(string? mail)
        => !string.IsNullOrWhiteSpace(mail) && MailAddress.TryCreate(mail.Trim(), out MailAddress? m)
           && m.Address == mail.Trim() && m.Host.Contains('.');

    /// <summary>Por qué el alias no sirve, o null si sirve.</summary>
    public static string? AliasInvalido(string? alias)
        => alias is not null && Regex.IsMatch(alias, $"^[a-z][a-z0-9]{{2,{LargoMaximoDelAlias - 1}}}$")
            ? null
            : $"El alias tiene que tener de 3 a {LargoMaximoDelAlias} letras o números, sin espacios y empezando con una letra.";

    /// <summary>
    /// Lo que le falta a la contraseña que elige el titular, o null si le alcanza: la misma regla que el
    /// cambio de clave (al menos 3 caracteres).
    /// </summary>
    public static string? LoQueLeFaltaALaClave(string? clave)
        => clave is { Length: >= 3 } && !string.IsNullOrWhiteSpace(clave) ? null : "al menos 3 caracteres";

    /// <summary>Un alias armado con un texto: en minúsculas, sin acentos ni signos, desde la primera letra y con lugar para un número al final.</summary>
    public static string AliasDesde(string? texto)
    {
        string sinAcentos = new((texto ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        string alias = Regex.Replace(sinAcentos.ToLowerInvariant(), "[^a-z0-9]", "").TrimStart("0123456789".ToCharArray());
        return alias.Length > LargoMaximoDelAlias - 3 ? alias[..(LargoMaximoDelAlias - 3)] : alias;
    }
}
