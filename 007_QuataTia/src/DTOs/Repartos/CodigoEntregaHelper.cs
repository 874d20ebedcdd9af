using System.Linq;

namespace QuataTia.DTOs.Repartos;

/// <summary>
/// Formatos del código de entrega que escanea el chofer para confirmar la entrega:
/// <list type="bullet">
/// <item>Código impreso: "&lt;numint&gt; &lt;dígito verificador numint%97&gt;".
/// Ejemplo: numint 878260 → "878260 22" (878260 % 97 = 22).</item>
/// <item>Payload QR: "SABIO&lt;numint&gt;D&lt;dígito verificador&gt;".</item>
/// <item>Payload QR con pipes: "SABIO|&lt;numint&gt;|&lt;código&gt;".</item>
/// </list>
/// </summary>
public static class CodigoEntregaHelper
{
    /// <summary>
    /// Matched after uppercasing, so lowercase "sabio" is accepted too.
    /// </summary>
    public const string PrefijoQr = "SABIO";

    /// <summary>
    /// Arma el código imprimible/escaneable a partir de NUMINT.
    /// Usa Math.Abs sobre el número.
    /// </summary>
    public static string DesdeNumint(int numint)
    {
        // The sign is dropped, so -878260 and 878260 give the same code.
        var valor = Math.Abs(numint);
        // The ":00" format always writes two check digits; parsers take the last two digits, so 97
        // must become "97 00" and not "97 0".
        return $"{valor} {valor % 97:00}";
    }

    /// <summary>
    /// Arma el payload del QR: prefijo, NUMINT, "D" y dígito verificador.
    /// </summary>
    public static string PayloadQr(int numint)
    {
        // Same sign handling and two-digit padding as DesdeNumint, e.g. 878260 → "SABIO878260D22".
        var valor = Math.Abs(numint);
        return $"{PrefijoQr}{valor}D{valor % 97:00}";
    }

    /// <summary>
    /// Indica si el nombre de estado corresponde a un pedido en etapa de entrega.
    /// </summary>
    public static bool EsNombreEstadoEntrega(string nomEst)
    {
        // Null, empty or blank names are never a delivery stage.
        if (string.IsNullOrWhiteSpace(nomEst)) return false;

        // Surrounding spaces are ignored; inner spacing must match exactly.
        var nombre = nomEst.Trim();

        return nombre.Equals("EN REPARTO", StringComparison.OrdinalIgnoreCase)
            || nombre.Equals("EN VIAJE", StringComparison.OrdinalIgnoreCase)
            || nombre.Equals("ENTREGADO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Interpreta el código escaneado (código impreso o payload QR) y devuelve
    /// el NUMINT del pedido. Devuelve false si el dígito verificador no coincide,
    /// para descartar lecturas mal escaneadas o alteradas.
    /// </summary>
    public static bool TryResolverNumint(string codigo, out int numint)
    {
        numint = 0;

        if (string.IsNullOrWhiteSpace(codigo)) return false;

        // Uppercasing makes the prefix and the "D" separator case-insensitive.
        var normalizado = codigo.Trim().ToUpperInvariant();

        if (normalizado.StartsWith(PrefijoQr, StringComparison.Ordinal))
        {
            var cuerpo = normalizado[PrefijoQr.Length..];

            // The whole payload is passed so that after splitting on '|' index 1 is the number and
            // index 2 the code.
            if (cuerpo.StartsWith('|')) return TryPayloadConPipes(normalizado, out numint);

            return TryPayloadAlfanumerico(cuerpo, out numint);
        }

        return TryCodigoConDigito(normalizado, out numint);
    }

    private static bool TryPayloadAlfanumerico(string cuerpo, out int numint)
    {
        numint = 0;

        // LastIndexOf takes the final "D"; a position of 0 or none means no number before it and
        // is rejected.
        var posicionD = cuerpo.LastIndexOf('D');
        if (posicionD <= 0) return false;

        // Zero, negatives and values too large for int are rejected.
        if (!int.TryParse(cuerpo[..posicionD], out var valor) || valor <= 0) return false;
        if (!int.TryParse(cuerpo[(posicionD + 1)..], out var digito)) return false;
        // The check digit must equal the remainder, e.g. 878260 needs 22.
        if (digito != valor % 97) return false;

        numint = valor;
        return true;
    }

    private static bool TryPayloadConPipes(string payload, out int numint)
    {
        numint = 0;

        var partes = payload.Split('|');

        // Needs at least prefix, number and code; extra segments after the third are ignored.
        if (partes.Length < 3 || !int.TryParse(partes[1], out var valor) || valor <= 0) return false;

        // If the third part is a full printed code, its number must equal the one in the second
        // part.
        if (TryCodigoConDigito(partes[2], out numint)) return numint == valor;

        // Otherwise the third part's digits are read as the bare check digit.
        var digitos = new string(partes[2].Where(char.IsDigit).ToArray());
        if (!int.TryParse(digitos, out var digito) || digito != valor % 97) return false;

        numint = valor;
        return true;
    }

    private static bool TryCodigoConDigito(string codigo, out int numint)
    {
        numint = 0;

        // Spaces and any non-digit characters are dropped, so "878260 22" becomes "87826022".
        var soloDigitos = new string(codigo.Where(char.IsDigit).ToArray());

        // At least three digits: one for the number plus two for the check digit.
        if (soloDigitos.Length < 3) return false;
        // All but the last two digits form the number: 878260.
        if (!int.TryParse(soloDigitos[..^2], out numint) || numint <= 0) return false;
        if (!int.TryParse(soloDigitos[^2..], out var digito)) return false;

        // The last two digits must equal number % 97: 22.
        return digito == numint % 97;
    }
}
