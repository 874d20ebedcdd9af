/*
 * Validates, formats and derives Argentine CUIT/CUIL numbers, all built on one weighted mod-11
 * check digit over the first ten digits; every input is first reduced to its digits, so dashes and
 * spaces never matter.
 */
using System.Linq;

namespace QuataTia.Tools;

/// <summary>
/// Dígito verificador y validación de CUIT/CUIL argentinos.
/// </summary>
public static class CuitHelper
{
    private static readonly int[] Pesos = [5, 4, 3, 2, 7, 6, 5, 4, 3, 2];

    public static string SoloDigitos(string? texto) =>
        string.IsNullOrEmpty(texto) ? string.Empty : new string(texto.Where(char.IsDigit).ToArray());

    public static bool EsCuitValido(string? cuit)
    {
        var digitos = SoloDigitos(cuit);
        if (digitos.Length != 11) return false;
        // When the check computes 10 it can never equal a single digit, so such a number is
        // rejected.
        return DigitoVerificador(digitos[..10]) == digitos[10] - '0';
    }

    public static string FormatearParaGrabar(string? cuit)
    {
        var digitos = SoloDigitos(cuit);
        // Only an 11-digit input gets dashes in a 2-8-1 split; anything else comes back as bare
        // digits.
        return digitos.Length == 11
            ? $"{digitos[..2]}-{digitos[2..10]}-{digitos[10]}"
            : digitos;
    }

    public static IReadOnlyList<string> CuilesPosibles(string? dni, string? sexo = null)
    {
        var digitos = SoloDigitos(dni);
        if (digitos.Length is < 7 or > 8) return Array.Empty<string>();
        // A seven-digit document such as "1234567" becomes "01234567", so every candidate has 11
        // digits.
        digitos = digitos.PadLeft(8, '0');

        // A missing or unrecognized sex yields one candidate per prefix, so two results.
        var prefijos = (sexo ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "M" => new[] { "20" },
            "F" => new[] { "27" },
            _ => new[] { "20", "27" }
        };

        var resultado = new List<string>();
        foreach (var prefijo in prefijos)
        {
            var verificador = DigitoVerificador(prefijo + digitos);
            if (verificador == 10)
            {
                // Cuando el módulo da 10, el prefijo pasa a ser 23 y el
                // verificador 9 (prefijo 20) o 4 (prefijo 27).
                resultado.Add("23" + digitos + (prefijo == "20" ? "9" : "4"));
            }
            else
            {
                resultado.Add(prefijo + digitos + verificador);
            }
        }
        return resultado;
    }

    private static int DigitoVerificador(string diez)
    {
        var suma = 0;
        for (var i = 0; i < 10; i++) suma += (diez[i] - '0') * Pesos[i];
        // Example: a weighted sum of 100 leaves remainder 1 and gives 10; a remainder of 0 gives
        // 11, which is mapped to 0.
        var m = 11 - suma % 11;
        return m == 11 ? 0 : m;
    }
}
