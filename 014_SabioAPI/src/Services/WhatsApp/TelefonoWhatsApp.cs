using System.Linq;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Formatos del número de WhatsApp: canónico para comparar, el del canal y el de envío.
/// Así el mismo teléfono se reconoce aunque llegue con o sin el 9, con prefijos o con
/// caracteres extra.
/// </summary>
public static class TelefonoWhatsApp
{
    /// <summary>
    /// Formato en que el canal identifica la conversación: los números que no son de
    /// Argentina van en formato internacional con "+". El resto se devuelve tal cual llegó.
    /// </summary>
    public static string DelCanal(string telefono)
    {
        string solo = SoloDigitos(telefono);
        // Example: "44 7911 123456" gives "+447911123456". Argentine numbers, "00"-prefixed
        // numbers and inputs under 8 digits come back unchanged, including any formatting.
        if (solo.Length >= 8 && !solo.StartsWith("54", StringComparison.Ordinal) && !solo.StartsWith("00", StringComparison.Ordinal))
        {
            return "+" + solo;
        }

        return telefono;
    }

    /// <summary>
    /// Canónico de un número que llega del canal: sin el "00" de salida, los extranjeros
    /// conservan su país con "+" y los de Argentina se canonizan como nacionales.
    /// </summary>
    public static string CanonizarDelCanal(string telefono)
    {
        string solo = SoloDigitos(telefono);
        if (solo.StartsWith("00", StringComparison.Ordinal))
        {
            solo = solo[2..];
        }

        // Only numbers without the 54 prefix keep their country; "+54…" goes through national
        // canonicalization.
        if (solo.Length >= 8 && !solo.StartsWith("54", StringComparison.Ordinal))
        {
            return "+" + solo;
        }

        return Canonizar(solo);
    }

    /// <summary>
    /// Número nacional "canónico":
    ///   - quita el "00" de salida, el prefijo "54" de Argentina, el "0" nacional,
    ///     el "9" de celular que viaja con el "54" y el "15" de la línea de formato viejo.
    ///   - así el mismo teléfono da el mismo resultado aunque llegue con formato
    ///     distinto (con o sin "0", con o sin "9", con "15" tipo viejo).
    /// </summary>
    public static string Canonizar(string telefono)
    {
        string solo = SoloDigitos(telefono);
        // Short values are returned as bare digits, with no prefix handling.
        if (solo.Length < 8)
        {
            return solo;
        }

        // Extranjero en formato internacional: se conserva con su país y el "+".
        if (telefono?.TrimStart().StartsWith('+') == true
            && !solo.StartsWith("54", StringComparison.Ordinal))
        {
            return "+" + solo;
        }

        // El "00" es solo un prefijo de salida: nunca es parte del número.
        if (solo.StartsWith("00", StringComparison.Ordinal))
        {
            solo = solo[2..];
        }

        // ¿Viene con el prefijo de país Argentina?
        bool traePaisArg = solo.StartsWith("54", StringComparison.Ordinal);
        string resto = traePaisArg ? solo[2..] : solo;

        // El "0" nacional de marcación nunca es parte del número.
        resto = resto.TrimStart('0');

        // El "9" de celular solo viaja junto con el código de país: se quita únicamente
        // en ese caso y con longitud 11 (9 + código de área + abonado).
        if (traePaisArg && resto.StartsWith("9", StringComparison.Ordinal) && resto.Length == 11)
        {
            resto = resto[1..];
        }

        // Formato viejo con "15": va justo después del código de área
        // (con 2, 3 o 4 dígitos). Se detecta por longitud 12.
        if (resto.Length == 12)
        {
            foreach (int cantPrefijo in new[] { 2, 3, 4 })
            {
                if (resto.Substring(cantPrefijo, 2) == "15")
                {
                    resto = resto.Substring(0, cantPrefijo) + resto[(cantPrefijo + 2)..];
                    break;
                }
            }
        }

        return resto;
    }

    /// <summary>Solo dígitos, sin tocar formato. Útil para comparar por sufijo.</summary>
    public static string? Normalizar(string telefono)
    {
        string solo = SoloDigitos(telefono);
        return solo.Length < 8 ? null : solo;
    }

    /// <summary>
    /// Formato de envío por el canal WhatsApp: el país sin "+" y con el "9" de celular.
    /// Se arma a partir del número nacional canónico (código de área + abonado, de 10
    /// dígitos), así las distintas escrituras del mismo celular argentino dan el mismo
    /// resultado. Cualquier otro número se envía con sus dígitos tal cual.
    /// </summary>
    public static string? ParaEnviar(string telefono)
    {
        string rawT = (telefono ?? string.Empty).Trim();
        string telefonoSolo = SoloDigitos(rawT);
        // The foreign mark is captured before "00" is stripped, since stripping removes the
        // evidence.
        bool tieneExtranjeroMarcado = rawT.StartsWith('+')
                                      || telefonoSolo.StartsWith("00", StringComparison.Ordinal);

        // El "00" es solo salida internacional, no parte del número.
        if (telefonoSolo.StartsWith("00", StringComparison.Ordinal))
        {
            telefonoSolo = telefonoSolo[2..];
        }

        if (telefonoSolo.Length < 8)
        {
            return null;
        }

        // Número de Argentina: se canoniza para armar el formato de envío.
        string nacional;
        if (telefonoSolo.StartsWith("54", StringComparison.Ordinal))
        {
            nacional = Canonizar(telefonoSolo);
        }
        else
        {
            // Extranjero con "+"/00 se respeta entero. Sin marca, es un número
            // argentino sin país: se le pone el 54.
            nacional = tieneExtranjeroMarcado
                ? string.Empty
                : Canonizar("54" + telefonoSolo.TrimStart('0'));
        }

        // Solo los números argentinos de 10 dígitos llevan el 9 de celular después del 54.
        return nacional.Length == 10 ? "549" + nacional : telefonoSolo;
    }

    private static string SoloDigitos(string valor)
    {
        return new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
