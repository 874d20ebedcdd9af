using System.Globalization;

namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Fórmula de una medida calculada del cubo.
/// Aritmética simple entre medidas de la definición del cubo, como las de Excel o Power BI:
/// "[Dólares] / [Unidades]", "([Neto] - [Costo]) * 1,21". Sin lenguaje de scripting: un
/// lector descendente de gramática fija que solo reconoce referencias [medida], números,
/// + - * /, paréntesis y signo unario. Una referencia se resuelve por posición (Indice),
/// nunca por concatenación de texto. División por cero: el nodo queda ausente, nunca
/// Infinity ni NaN.
/// </summary>
public sealed class CuboFormula
{
    /// <summary>
    /// Cap checked before reading, so the nesting limit and the reader never see very long input.
    /// </summary>
    private const int LargoMaximo = 500;

    private readonly Nodo _raiz;

    /// <summary>Las medidas a las que referencia, en orden de primera aparición (Referencia.Indice indexa acá).</summary>
    public IReadOnlyList<string> Referencias { get; }

    private CuboFormula(Nodo raiz, List<string> referencias)
    {
        _raiz = raiz;
        Referencias = referencias;
    }

    /// <summary>Compila una fórmula `[Medida]` del cubo. Devuelve false y un mensaje en castellano si está mal escrita.</summary>
    public static bool TryParse(string? texto, out CuboFormula formula, out string error)
    {
        // Callers must read formula only when the method returns true; on failure it is left null.
        formula = default!;
        error = "";
        if (string.IsNullOrWhiteSpace(texto))
        {
            error = "Escribí una fórmula.";
            return false;
        }
        if (texto.Length > LargoMaximo)
        {
            error = $"La fórmula no puede tener más de {LargoMaximo} caracteres.";
            return false;
        }
        try
        {
            var lector = new Lector(texto);
            var raiz = lector.Expresion();
            // Expresion stops at the first character it cannot continue with, so leftover text
            // such as "[A] [B]" is caught here instead of being silently dropped.
            if (!lector.Fin)
            {
                throw new FormatException($"Sobra \"{lector.Resto}\".");
            }
            // A formula made only of numbers, such as "2 * 3", is rejected: a calculated measure
            // must depend on at least one cube measure.
            if (lector.Referencias.Count == 0)
            {
                throw new FormatException("Usá al menos una medida entre corchetes, por ejemplo [Suma NETO].");
            }
            formula = new CuboFormula(raiz, lector.Referencias);
            return true;
        }
        catch (FormatException decir)
        {
            error = decir.Message;
            return false;
        }
    }

    /// <summary>
    /// Evalúa con `valores` indexado por las mismas posiciones que `Referencias`: el valor de
    /// cada medida referenciada en la celda actual, nullable. En suma y resta un lado ausente
    /// cuenta como cero (el nodo queda ausente solo si faltan los dos); en producto y cociente
    /// un lado ausente deja el nodo ausente, igual que dividir por cero. NaN/Infinity colapsan
    /// a ausente en ese mismo nodo.
    /// </summary>
    public double? Evaluar(ReadOnlySpan<double?> valores) => Evaluar(_raiz, valores);

    private static double? Evaluar(Nodo nodo, ReadOnlySpan<double?> valores)
    {
        switch (nodo)
        {
            case Numero(var valor):
                return valor;
            case Referencia(var indice):
                // valores must be at least Referencias.Count long; a shorter span throws
                // IndexOutOfRangeException.
                return valores[indice];
            case Negativo(var valor):
                // Negating an absent value keeps it absent instead of turning it into zero.
                return Evaluar(valor, valores) is double v ? -v : null;
            case Operacion(var operador, var izquierda, var derecha):
                var a = Evaluar(izquierda, valores);
                var b = Evaluar(derecha, valores);
                double? resultado = operador switch
                {
                    '+' => a is null && b is null ? null : (a ?? 0) + (b ?? 0),
                    '-' => a is null && b is null ? null : (a ?? 0) - (b ?? 0),
                    '*' => a is null || b is null ? null : a.Value * b.Value,
                    _ => b is null || b.Value == 0
                        ? null
                        : a is null ? null : a.Value / b.Value
                };
                // Overflow such as 1e308 * 10 gives Infinity, which becomes null here like a
                // division by zero.
                return resultado is double r && (double.IsNaN(r) || double.IsInfinity(r)) ? null : resultado;
            default:
                // Unreachable with the four node kinds the reader builds; kept so the switch
                // returns on every path.
                return null;
        }
    }

    private abstract record Nodo;
    private sealed record Numero(double Valor) : Nodo;
    private sealed record Referencia(int Indice) : Nodo;
    private sealed record Negativo(Nodo Valor) : Nodo;
    private sealed record Operacion(char Operador, Nodo Izquierda, Nodo Derecha) : Nodo;

    /// <summary>Lector descendente: Expresion > Termino > Factor > literal.</summary>
    private sealed class Lector
    {
        private readonly string _texto;
        private int _pos;
        private int _profundidad;

        public Lector(string texto)
        {
            _texto = texto;
            Referencias = [];
        }

        public List<string> Referencias { get; }

        public bool Fin { get { Saltar(); return _pos >= _texto.Length; } }

        public string Resto => _texto[_pos..].Trim();

        public Nodo Expresion()
        {
            var izquierda = Termino();
            // The loop builds a left-leaning tree, so "[A] - [B] - [C]" is read as ([A] - [B]) -
            // [C].
            while (Mirar() is char operador && (operador == '+' || operador == '-'))
            {
                _pos++;
                izquierda = new Operacion(operador, izquierda, Termino());
            }
            return izquierda;
        }

        private Nodo Termino()
        {
            var izquierda = Factor();
            while (Mirar() is char operador && (operador == '*' || operador == '/'))
            {
                _pos++;
                izquierda = new Operacion(operador, izquierda, Factor());
            }
            return izquierda;
        }

        private Nodo Factor()
        {
            // Counts every Factor call, including unary signs, so "------[A]" also counts toward
            // the limit of 60; this stops deep recursion from overflowing the stack.
            if (++_profundidad > 60)
            {
                throw new FormatException("La fórmula tiene demasiados paréntesis anidados.");
            }
            try
            {
                var caracter = Mirar();
                switch (caracter)
                {
                    // Mirar returns '\0' at end of text, so a trailing operator such as "[A] +"
                    // lands here.
                    case '\0':
                        throw new FormatException("La fórmula termina antes de tiempo: falta un valor.");
                    case '-':
                        _pos++;
                        return new Negativo(Factor());
                    case '+':
                        _pos++;
                        return Factor();
                    case '(':
                        _pos++;
                        var interior = Expresion();
                        if (Mirar() != ')')
                        {
                            throw new FormatException("Falta cerrar un paréntesis.");
                        }
                        _pos++;
                        return interior;
                    case '[':
                        return LeerReferencia();
                    default:
                        if (char.IsDigit(caracter) || caracter == ',' || caracter == '.')
                        {
                            return LeerNumero();
                        }
                        throw new FormatException(caracter == ')'
                            ? "Hay un paréntesis de más."
                            : $"No se entiende \"{caracter}\" en la posición {_pos + 1}.");
                }
            }
            finally
            {
                // Runs on every exit, including throws, so the depth counts only the Factor calls
                // still open.
                _profundidad--;
            }
        }

        private Nodo LeerReferencia()
        {
            // A name runs to the first ], so a measure name cannot itself contain ].
            var cierre = _texto.IndexOf(']', _pos + 1);
            if (cierre < 0)
            {
                throw new FormatException("Falta cerrar un corchete ].");
            }
            var nombre = _texto[(_pos + 1)..cierre].Trim();
            if (nombre.Length == 0)
            {
                throw new FormatException("Hay corchetes vacíos: poné el nombre de una medida.");
            }
            _pos = cierre + 1;
            // Case-insensitive lookup: "[Neto]" and "[NETO]" share one index and one slot in
            // valores.
            var indice = Referencias.FindIndex(r => string.Equals(r, nombre, StringComparison.OrdinalIgnoreCase));
            if (indice < 0)
            {
                indice = Referencias.Count;
                Referencias.Add(nombre);
            }
            return new Referencia(indice);
        }

        private Nodo LeerNumero()
        {
            var inicio = _pos;
            var decimales = false;
            // Accepts a single ',' or '.' as the decimal mark, so "1,21" and "1.21" both read as
            // 1.21; a second mark ends the number.
            while (_pos < _texto.Length && (char.IsDigit(_texto[_pos])
                   || (!decimales && (_texto[_pos] == ',' || _texto[_pos] == '.'))))
            {
                if (_texto[_pos] == ',' || _texto[_pos] == '.')
                {
                    decimales = true;
                }
                _pos++;
            }
            // A lone "," or "." reaches here as text with no digits, fails to parse and is
            // reported as not a number.
            if (!double.TryParse(_texto[inicio.._pos].Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var valor))
            {
                throw new FormatException($"\"{_texto[inicio.._pos]}\" no es un número.");
            }
            return new Numero(valor);
        }

        private char Mirar()
        {
            Saltar();
            // '\0' marks end of text; the callers use it as the end-of-input signal.
            return _pos < _texto.Length ? _texto[_pos] : '\0';
        }

        private void Saltar()
        {
            while (_pos < _texto.Length && char.IsWhiteSpace(_texto[_pos]))
            {
                _pos++;
            }
        }
    }
}
