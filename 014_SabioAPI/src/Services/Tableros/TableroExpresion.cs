/*
 * Parses and evaluates dashboard value formulas over cube aggregates. Interpretar runs a
 * recursive-descent Lector over the text and builds a tree of Numero, Agregado, Negativo and
 * Operacion nodes. As it goes, it registers each aggregate in the shared Contexto and stores its
 * position j. Evaluation later takes a function that returns the computed result for each
 * position, so every aggregate is computed once and looked up by index. Names resolve in this
 * order: aggregate function call, saved measure (whose formula is parsed in place), then a bare
 * column with its default aggregate.
 */
using System.Globalization;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Una expresión de valor de tablero sobre el cubo: número, columna (con su agregado por defecto),
/// medida guardada (por su Id), agregado(columna), + − * / y paréntesis. Cada agregado distinto queda
/// una vez en <see cref="Contexto.Agregados"/>; al evaluar, el j de cada uno es su lugar ahí.
/// </summary>
internal abstract class TableroExpresion
{
    /// <summary>Con qué se resuelven los nombres, y los agregados que van usando las expresiones.</summary>
    internal sealed class Contexto(
        Func<string, string?> columnaReal,
        Func<string, string> agregadoPorDefecto,
        IReadOnlyDictionary<string, TableroMedidaDTO> medidas,
        IReadOnlyList<string> columnas)
    {
        /// <summary>
        /// Filled during parsing and shared by every expression parsed with the same context; a
        /// Evaluar callback must answer for each index in this list.
        /// </summary>
        public List<TableroAgregado> Agregados { get; } = [];

        internal string? ColumnaReal(string nombre) => columnaReal(nombre);
        internal string AgregadoPorDefecto(string columna) => agregadoPorDefecto(columna);
        internal TableroMedidaDTO? Medida(string id) => medidas.TryGetValue(id, out var m) ? m : null;
        internal IReadOnlyList<string> Columnas => columnas;

        /// <summary>
        /// IndexOf uses TableroAgregado's equality, so an equal aggregate reuses its slot. Example:
        /// "sum(A)/count()+sum(A)" gives sum(A) j=0, count() j=1, and the second sum(A) j=0 again.
        /// </summary>
        internal int Indice(TableroAgregado a)
        {
            int j = Agregados.IndexOf(a);
            if (j < 0)
            {
                Agregados.Add(a);
                j = Agregados.Count - 1;
            }
            return j;
        }
    }

    /// <summary>El valor con los resultados de cada agregado (por su lugar en Contexto.Agregados).</summary>
    public abstract double? Evaluar(Func<int, double?> agregado);

    /// <summary>
    /// Parses the whole text and registers its aggregates in ctx; it throws FormatException on any
    /// syntax or name error.
    /// </summary>
    public static TableroExpresion Interpretar(string texto, Contexto ctx) =>
        new Lector(texto, ctx, registrar: true).Todo();

    /// <summary>El agregado, si la expresión es uno solo (una columna o función(columna)); si no, nulo.</summary>
    public static TableroAgregado? AgregadoSimple(string texto, Contexto ctx)
    {
        try
        {
            // With registrar false nothing is added to ctx.Agregados and j is -1. A saved measure
            // whose formula is one aggregate also counts as simple.
            return new Lector(texto, ctx, registrar: false).Todo() is Agregado a ? a.Que : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private sealed class Numero(double valor) : TableroExpresion
    {
        public override double? Evaluar(Func<int, double?> agregado) => valor;
    }

    private sealed class Agregado(TableroAgregado que, int j) : TableroExpresion
    {
        public TableroAgregado Que => que;
        /// <summary>
        /// j is the index assigned at parse time; -1 only occurs for trees built by AgregadoSimple,
        /// which are never evaluated.
        /// </summary>
        public override double? Evaluar(Func<int, double?> agregado) => agregado(j);
    }

    private sealed class Negativo(TableroExpresion e) : TableroExpresion
    {
        public override double? Evaluar(Func<int, double?> agregado) => -e.Evaluar(agregado);
    }

    private sealed class Operacion(char op, TableroExpresion a, TableroExpresion b) : TableroExpresion
    {
        public override double? Evaluar(Func<int, double?> agregado)
        {
            double? x = a.Evaluar(agregado), y = b.Evaluar(agregado);
            return op switch
            {
                '+' => x + y,
                '-' => x - y,
                '*' => x * y,
                _ => x / y,
            };
        }
    }

    /// <summary>Lee el texto de izquierda a derecha (precedencia: * / sobre + −).</summary>
    private sealed class Lector(string texto, Contexto ctx, bool registrar, int profundidad = 0)
    {
        private int _pos;

        public TableroExpresion Todo()
        {
            if (string.IsNullOrWhiteSpace(texto)) throw new FormatException("Falta el valor.");
            TableroExpresion e = Suma();
            Blancos();
            // Rejects leftover text. For example "1e5" reads the number 1 and then stops at "e5".
            if (_pos < texto.Length)
                throw new FormatException($"«{texto}»: no se entiende desde «{texto[_pos..]}».");
            return e;
        }

        /// <summary>
        /// Left-associative: "10-3-2" becomes (10-3)-2 = 5.
        /// </summary>
        private TableroExpresion Suma()
        {
            TableroExpresion e = Producto();
            while (Ver() is '+' or '-')
            {
                char op = texto[_pos++];
                e = new Operacion(op, e, Producto());
            }
            return e;
        }

        private TableroExpresion Producto()
        {
            TableroExpresion e = Factor();
            while (Ver() is '*' or '/')
            {
                char op = texto[_pos++];
                e = new Operacion(op, e, Factor());
            }
            return e;
        }

        private TableroExpresion Factor()
        {
            char c = Ver();
            // Unary signs bind tighter than * and /, so "-2*3" is (-2)*3, and "--2" is 2.
            if (c == '-') { _pos++; return new Negativo(Factor()); }
            if (c == '+') { _pos++; return Factor(); }
            if (c == '(')
            {
                _pos++;
                TableroExpresion e = Suma();
                if (Ver() != ')') throw new FormatException($"«{texto}»: falta cerrar un paréntesis.");
                _pos++;
                return e;
            }
            // A leading dot is allowed, so ".5" reads as 0.5.
            if (char.IsDigit(c) || c == '.') return Cifra();
            // Square brackets allow names with spaces or symbols, such as "[Total venta]".
            if (c == '[') return Nombre(Entre(']'));
            if (EsLetra(c)) return Nombre(Palabra());
            // Ver returns '\0' at the end of the text, which matches no case above and lands here.
            throw new FormatException(_pos >= texto.Length
                ? $"«{texto}»: falta un valor al final."
                : $"«{texto}»: no se entiende «{texto[_pos]}».");
        }

        private TableroExpresion Cifra()
        {
            int desde = _pos;
            while (_pos < texto.Length && (char.IsDigit(texto[_pos]) || texto[_pos] == '.')) _pos++;
            if (!double.TryParse(texto[desde.._pos], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new FormatException($"«{texto[desde.._pos]}» no es un número.");
            return new Numero(v);
        }

        private TableroExpresion Nombre(string nombre)
        {
            // funcion(columna) o funcion() para contar filas
            if (Ver() == '(' && TableroAgregados.Todos.Contains(nombre.ToLowerInvariant()))
            {
                _pos++;
                Blancos();
                string? arg = null;
                if (Ver() != ')')
                {
                    arg = Ver() == '[' ? Entre(']') : Palabra();
                    // Palabra returns "" when the next character cannot start a name, as in
                    // "sum(*)".
                    if (arg.Length == 0) throw new FormatException($"«{texto}»: falta la columna de {nombre}().");
                }
                if (Ver() != ')') throw new FormatException($"«{texto}»: falta cerrar {nombre}(.");
                _pos++;
                string funcion = nombre.ToLowerInvariant();
                if (arg == null)
                {
                    // Only the count function may omit its column; it then counts rows.
                    if (funcion != TableroAgregados.Cuenta)
                        throw new FormatException($"{funcion}() necesita una columna: {funcion}(COLUMNA).");
                    return Nuevo(new TableroAgregado(funcion, null));
                }
                return Nuevo(new TableroAgregado(funcion, Columna(arg)));
            }

            // Una medida guardada: su fórmula, leída en el lugar.
            if (ctx.Medida(nombre) is { } medida && !string.IsNullOrWhiteSpace(medida.Formula))
            {
                // Each nested measure raises the depth by one, so a chain of more than ten
                // measures is reported as self-reference, just as a real cycle would be.
                if (profundidad >= 10)
                    throw new FormatException($"La medida «{nombre}» se usa a sí misma.");
                return new Lector(medida.Formula.Trim(), ctx, registrar, profundidad + 1).Todo();
            }

            // Una columna sola: su agregado por defecto.
            string columna = Columna(nombre);
            return Nuevo(new TableroAgregado(ctx.AgregadoPorDefecto(columna), columna));
        }

        /// <summary>
        /// The message lists at most the first 40 columns of the page's query.
        /// </summary>
        private string Columna(string nombre) =>
            ctx.ColumnaReal(nombre) ?? throw new FormatException(
                $"«{nombre}» no es una columna de la consulta de esta página. " +
                $"Columnas: {string.Join(", ", ctx.Columnas.Take(40))}.");

        private Agregado Nuevo(TableroAgregado a) => new(a, registrar ? ctx.Indice(a) : -1);

        private string Palabra()
        {
            Blancos();
            int desde = _pos;
            while (_pos < texto.Length && (EsLetra(texto[_pos]) || char.IsDigit(texto[_pos]) || texto[_pos] == '.')) _pos++;
            return texto[desde.._pos];
        }

        private string Entre(char cierre)
        {
            _pos++;
            // No nesting: "[a]b]" reads "a" and leaves "b]" to the caller.
            int fin = texto.IndexOf(cierre, _pos);
            if (fin < 0) throw new FormatException($"«{texto}»: falta cerrar «{cierre}».");
            string s = texto[_pos..fin].Trim();
            _pos = fin + 1;
            return s;
        }

        private static bool EsLetra(char c) => char.IsLetter(c) || c == '_' || c == '$';

        private char Ver()
        {
            Blancos();
            return _pos < texto.Length ? texto[_pos] : '\0';
        }

        private void Blancos()
        {
            while (_pos < texto.Length && char.IsWhiteSpace(texto[_pos])) _pos++;
        }
    }
}
