namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Números de comprobante NroCom: 4 cifras de cliente + 8 de número.
///
/// El texto de entrada puede venir de tres formas:
///   - NroCom completo (un solo bloque de 12 o más dígitos): las 4 primeras cifras son el
///     cliente y las 8 siguientes el número.
///   - Un solo bloque de hasta 8 dígitos: es el número, sin cliente.
///   - Varios bloques: el último es el número y el anteúltimo, si tiene hasta 5 dígitos,
///     el cliente.
/// </summary>
public static class NumeroComprobante
{
    private static readonly System.Text.RegularExpressions.Regex RegexDigitos = new(@"\d+", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static (int? Cliente, long Numero)? Partes(string? texto)
    {
        // A null text is treated as empty, so a text with no digits gives null.
        var bloques = RegexDigitos.Matches(texto ?? string.Empty).Select(m => m.Value).ToList();
        if (bloques.Count == 0) return null;
        string numeroTexto;
        string posibleCliente;

        if (bloques.Count == 1)
        {
            // Un solo bloque: la separación es por longitud. Uno de 12 (o más) lleva
            // cliente + número; uno de hasta 8 es el número solo.
            var unico = bloques[0];
            // Only the first 12 digits count, so a block of 12 or more digits yields the 4-digit
            // client and the 8-digit number, and any digits after the twelfth are ignored.
            if (unico.Length >= 12)
                return (int.Parse(unico[..4]), long.Parse(unico.Substring(4, 8)));
            if (unico.Length > 8) return null; // prefijo sin número: no nos alcanza
            if (!long.TryParse(unico, out var solo) || solo <= 0) return null;
            return (null, solo);
        }

        numeroTexto = bloques[^1];
        // Blocks before the second-to-last are ignored.
        posibleCliente = bloques[^2];

        // The number is rejected above 8 digits because the pattern pads it to exactly 8
        // positions.
        if (numeroTexto.Length > 8 || !long.TryParse(numeroTexto, out var numero) || numero <= 0)
            return null;

        // El cliente se reconoce por longitud (1-5 dígitos): un anteúltimo bloque más largo
        // no se toma como cliente y el resultado queda sin cliente.
        return posibleCliente.Length <= 5 && int.TryParse(posibleCliente, out var cliente) && cliente > 0
            ? (cliente, numero)
            : (null, numero);
    }

    /// Pattern para LIKE en NROCOM. Sin cliente, las 4 primeras posiciones quedan libres y
    /// siguen los 8 dígitos del número; con cliente, van sus 4 cifras y luego el número.
    public static string PatronNrocom((int? Cliente, long Numero) partes)
    {
        if (partes.Cliente is null or <= 0)
            return $"____{partes.Numero:00000000}%";
        // With client 7 and number 123 this gives "000700000123%".
        return $"{partes.Cliente.Value:0000}{partes.Numero:00000000}%";
    }
}
