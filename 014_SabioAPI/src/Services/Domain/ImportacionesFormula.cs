using System.Globalization;
using System.Text;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lee y calcula las fórmulas y textos de las plantillas de Excel del módulo Importaciones: operaciones
/// aritméticas con +, -, *, / y paréntesis, referencias por llave que resuelve quien llama y números con
/// coma decimal; además arma textos concatenando literales entre comillas y referencias.
/// </summary>
internal static class ImportacionesFormula
{
    // En estas planillas la coma es el separador decimal (es-AR), sea cual sea la configuración del servidor.
    private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Evalúa una expresión: términos y factores con +, -, * y /, paréntesis, referencias por llave y
    /// números. Las variables llegan por el delegado, y la división por cero lanza una excepción.
    /// </summary>
    public static decimal Evaluar(string? formula, Func<string, decimal> variable)
    {
        var parser = new Parser(formula ?? "", variable);
        var valor = parser.ParseSuma();
        // Without this end check, trailing text would be silently dropped: "1 2" would return 1
        // instead of failing.
        parser.Saltar();
        // An empty or null formula never reaches here, because ParseAtomo already throws
        // "incomplete" on empty input.
        if (!parser.Fin) throw new FormatException($"No se pudo leer la fórmula \"{formula}\".");
        return valor;
    }

    /// <summary>Muestra un importe con la cultura es-AR (coma decimal).</summary>
    public static string Texto(decimal valor) => valor.ToString(EsAr);

    /// <summary>
    /// Lee un número que puede venir con coma decimal; si no entiende el texto, devuelve false y el valor
    /// queda en cero.
    /// </summary>
    public static bool TryParse(string? texto, out decimal valor)
    {
        valor = 0;
        if (string.IsNullOrWhiteSpace(texto)) return false;
        var limpio = texto.Trim();
        // En esta aplicación la coma es el separador decimal de las cifras en pantalla: si viene coma, así se lee.
        if (limpio.Contains(',') && decimal.TryParse(limpio, NumberStyles.Number, EsAr, out valor)) return true;
        // Without a comma the invariant culture applies, so "1.500" reads as 1.5, not 1500.
        return decimal.TryParse(limpio, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
    }

    /// <summary>
    /// Arma un texto a partir de las partes de una fórmula de la planilla: entre comillas va tal cual y, sin
    /// ellas (una referencia), se reemplaza por el texto que resuelve el resolutor.
    /// </summary>
    public static string Concatenar(string? formula, Func<string, string> texto)
    {
        var partes = Partir(formula ?? "");
        var sb = new StringBuilder();
        foreach (var cruda in partes)
        {
            var parte = cruda.Trim();
            // Empty parts are skipped, so "a && b" or an empty formula adds nothing instead of
            // calling the resolver with "".
            if (parte.Length == 0) continue;
            // The length check keeps a lone quote character from counting as a literal; it goes to
            // the resolver as a reference.
            if (parte.Length >= 2 && parte.StartsWith('"') && parte.EndsWith('"'))
                sb.Append(parte[1..^1]);
            else
                sb.Append(texto(parte));
        }
        return sb.ToString();
    }

    /// <summary>Separa la fórmula por '&amp;', sin cortar dentro de un literal entre comillas.</summary>
    private static List<string> Partir(string formula)
    {
        var partes = new List<string>();
        var inicio = 0;
        var enComillas = false;
        for (var i = 0; i < formula.Length; i++)
        {
            if (formula[i] == '"') enComillas = !enComillas;
            else if (formula[i] == '&' && !enComillas)
            {
                partes.Add(formula[inicio..i]);
                inicio = i + 1;
            }
        }
        partes.Add(formula[inicio..]);
        return partes;
    }

    /// <summary>Recorrido descendente de la expresión: suma y resta; multiplica y divide; paréntesis y términos.</summary>
    private sealed class Parser
    {
        private readonly string _texto;
        private readonly Func<string, decimal> _variable;
        private int _i;

        public Parser(string formula, Func<string, decimal> variable)
        {
            _texto = formula ?? "";
            _variable = variable;
        }

        public bool Fin => _i >= _texto.Length;

        public void Saltar()
        {
            while (_i < _texto.Length && char.IsWhiteSpace(_texto[_i])) _i++;
        }

        public decimal ParseSuma()
        {
            var valor = ParseProducto();
            while (true)
            {
                Saltar();
                // Repeated + and - fold left to right: "10-3-2" gives 5. Decimal overflow throws
                // OverflowException.
                if (Toma('+')) valor += ParseProducto();
                else if (Toma('-')) valor -= ParseProducto();
                else break;
            }
            return valor;
        }

        private decimal ParseProducto()
        {
            var valor = ParseUnario();
            while (true)
            {
                Saltar();
                if (Toma('*')) valor *= ParseUnario();
                else if (Toma('/'))
                {
                    var divisor = ParseUnario();
                    // The divisor is checked first so division by zero raises the formula's own
                    // message.
                    if (divisor == 0) throw new DivideByZeroException("La fórmula divide por cero.");
                    valor /= divisor;
                }
                else break;
            }
            return valor;
        }

        private decimal ParseUnario()
        {
            Saltar();
            // Signs recurse and stack, so "--5" is 5. They bind tighter than * and /, so "-2*3" is
            // -6.
            if (Toma('+')) return ParseUnario();
            if (Toma('-')) return -ParseUnario();
            if (Toma('('))
            {
                var valor = ParseSuma();
                Saltar();
                // The only place a closing parenthesis is consumed. A stray ")" elsewhere is left
                // unread and fails the end check in Evaluar.
                if (!Toma(')')) throw new FormatException("Falta cerrar un paréntesis en la fórmula.");
                return valor;
            }
            return ParseAtomo();
        }

        private decimal ParseAtomo()
        {
            Saltar();
            if (_i >= _texto.Length) throw new FormatException("La fórmula está incompleta.");
            // A number may start with a comma, so ",5" reads as 0.5.
            if (char.IsDigit(_texto[_i]) || _texto[_i] == ',') return LeerNumero();
            if (char.IsLetter(_texto[_i]) || _texto[_i] == '_')
            {
                var inicio = _i;
                while (_i < _texto.Length && (char.IsLetterOrDigit(_texto[_i]) || _texto[_i] == '_')) _i++;
                // The resolver gets the exact name: a letter or underscore first, then letters,
                // digits or underscores.
                return _variable(_texto[inicio.._i]);
            }
            throw new FormatException($"No se entiende \"{_texto[_i]}\" en la fórmula.");
        }

        private decimal LeerNumero()
        {
            var inicio = _i;
            while (_i < _texto.Length && (char.IsDigit(_texto[_i]) || _texto[_i] == ',' || _texto[_i] == '.')) _i++;
            var crudo = _texto[inicio.._i];
            if (!ImportacionesFormula.TryParse(crudo, out var valor))
                throw new FormatException($"\"{crudo}\" no es un número.");
            return valor;
        }

        private bool Toma(char c)
        {
            if (_i < _texto.Length && _texto[_i] == c)
            {
                _i++;
                return true;
            }
            return false;
        }
    }
}
