/*
 * Evaluates a formula text in a single pass: a recursive descent from ParseOr down to
 * ParsePrimario reads the text and computes the result at the same time. Each level handles one
 * precedence tier: OR, AND, NOT, comparison, + -, * / %, then unary signs and ^, then literals,
 * parentheses, names and function calls. Values travel as object, either double, string, bool or
 * whatever the GetVariable handler supplies. Each operator converts its operands through ADouble,
 * ABool or ATexto. The text and the cursor live in _s and _p, which every helper advances, and
 * Eval resets both, so one instance must not run two evaluations at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Comunes
{
    /// <summary>
    /// Evaluador de formulas (retenciones, columnas calculadas de exportaciones y reportes):
    /// numeros, textos entre comillas, + - * / ^ %, comparaciones (= == &lt;&gt; != &lt; &gt; &lt;= &gt;=),
    /// AND/&amp;&amp;, OR/||, NOT/!, y las funciones SI/IIF/IF(condicion, si, no), MAX, MIN, ABS,
    /// ROUND/REDONDEO(x, decimales) e INT. Los nombres (o [nombre]) se piden con GetVariable.
    /// </summary>
    public class Evaluator
    {
        /// <summary>
        /// The handler receives the name exactly as written, with its original casing and without
        /// brackets, and must set value. Leaving value null or DBNull makes Variable throw.
        /// </summary>
        public delegate void GetVariableEventHandler(string name, ref object value);

        public event GetVariableEventHandler GetVariable;

        /// <summary>
        /// _s is the formula being read and _p is the index of the next unread character. Every
        /// parse helper reads and moves _p.
        /// </summary>
        private string _s;
        private int _p;

        /// <summary>
        /// Parsing and evaluation happen together, so an error is raised at the first point it is
        /// met. A null formula becomes empty and then fails in ParsePrimario as incomplete.
        /// </summary>
        public object Eval(string formula)
        {
            _s = formula ?? string.Empty;
            _p = 0;
            object r = ParseOr();
            // After the top level returns, anything but blanks still unread is an error. For
            // example, "1 2" parses 1, stops at the 2, and throws naming position 3.
            Blancos();
            if (_p < _s.Length)
                throw new FormatException("Formula con texto de mas en la posicion " + (_p + 1) + ": " + _s);
            return r;
        }

        /// <summary>
        /// The formula is passed by ref but never changed. The result goes through ADouble, so true
        /// gives 1 and a numeric text is parsed.
        /// </summary>
        public double EvalDouble(ref string formula)
        {
            return ADouble(Eval(formula));
        }

        /// <summary>
        /// Both operands are always evaluated before combining, so a variable lookup on the right
        /// still runs, and can throw, even when the left side is already true. The same holds in
        /// ParseAnd.
        /// </summary>
        private object ParseOr()
        {
            object a = ParseAnd();
            while (Toma("||") || TomaPalabra("OR"))
            {
                object b = ParseAnd();
                a = ABool(a) || ABool(b);
            }
            return a;
        }

        private object ParseAnd()
        {
            object a = ParseNot();
            while (Toma("&&") || TomaPalabra("AND"))
            {
                object b = ParseNot();
                a = ABool(a) && ABool(b);
            }
            return a;
        }

        private object ParseNot()
        {
            // The "!" is taken as NOT only when it is not the start of "!=". This keeps a stray
            // "!=" from being read as a negation.
            if (TomaPalabra("NOT") || (Mira("!") && !Mira("!=") && Toma("!")))
                return !ABool(ParseNot());
            return ParseComparacion();
        }

        private object ParseComparacion()
        {
            object a = ParseSuma();
            // Two-character operators are tried before "=", "<" and ">"; otherwise "<=" would be
            // read as "<" followed by "=". Only one comparison is taken per level, so "1 < 2 < 3"
            // stops after the first one and Eval then throws on the trailing "< 3".
            foreach (string op in new[] { "==", "<>", "!=", "<=", ">=", "=", "<", ">" })
            {
                if (!Toma(op))
                    continue;
                object b = ParseSuma();
                // The result of a comparison is a bool, which later arithmetic turns into 1 or 0.
                int c = Comparar(a, b);
                switch (op)
                {
                    case "==":
                    case "=": return c == 0;
                    case "<>":
                    case "!=": return c != 0;
                    case "<=": return c <= 0;
                    case ">=": return c >= 0;
                    case "<": return c < 0;
                    default: return c > 0;
                }
            }
            return a;
        }

        private object ParseSuma()
        {
            object a = ParseProducto();
            while (true)
            {
                if (Toma("+"))
                {
                    object b = ParseProducto();
                    // The + operator joins text when either side is a string and adds numbers
                    // otherwise. For example, "a" + 1 gives "a1" and 1 + TRUE gives 2. The -
                    // operator is always numeric.
                    a = a is string || b is string ? (object)(ATexto(a) + ATexto(b)) : ADouble(a) + ADouble(b);
                }
                else if (Toma("-"))
                    a = ADouble(a) - ADouble(ParseProducto());
                else
                    return a;
            }
        }

        /// <summary>
        /// Division and % use double arithmetic. Dividing by zero gives infinity or NaN instead of
        /// an exception, and % keeps the sign of the left operand.
        /// </summary>
        private object ParseProducto()
        {
            object a = ParseUnario();
            while (true)
            {
                if (Toma("*"))
                    a = ADouble(a) * ADouble(ParseUnario());
                else if (Toma("/"))
                    a = ADouble(a) / ADouble(ParseUnario());
                else if (Toma("%"))
                    a = ADouble(a) % ADouble(ParseUnario());
                else
                    return a;
            }
        }

        private object ParseUnario()
        {
            // A sign binds looser than ^, because the operand after the sign is parsed as a whole
            // unary expression. So -2^2 gives -4. The right side of ^ is also a unary expression,
            // which makes it right-associative: 2^3^2 is 2^9, which is 512.
            if (Toma("-"))
                return -ADouble(ParseUnario());
            if (Toma("+"))
                return ADouble(ParseUnario());
            object a = ParsePrimario();
            if (Toma("^"))
                return Math.Pow(ADouble(a), ADouble(ParseUnario()));
            return a;
        }

        private object ParsePrimario()
        {
            Blancos();
            if (_p >= _s.Length)
                throw new FormatException("Formula incompleta: " + _s);
            char c = _s[_p];
            if (c == '(')
            {
                _p++;
                object r = ParseOr();
                Espera(")");
                return r;
            }
            if (c == '"' || c == '\'')
            {
                // Text ends at the next quote of the same kind and there is no escape. A text in
                // double quotes can contain single quotes, but never its own quote mark.
                int fin = _s.IndexOf(c, _p + 1);
                if (fin < 0)
                    throw new FormatException("Texto sin cerrar: " + _s);
                string t = _s.Substring(_p + 1, fin - _p - 1);
                _p = fin + 1;
                return t;
            }
            // Bracketed names may hold spaces or any character but ']'. They always go to
            // GetVariable, even when the name is TRUE or a function name.
            if (c == '[')
            {
                int fin = _s.IndexOf(']', _p + 1);
                if (fin < 0)
                    throw new FormatException("Nombre sin cerrar: " + _s);
                string n = _s.Substring(_p + 1, fin - _p - 1);
                _p = fin + 1;
                return Variable(n);
            }
            // Digits and dots are read together, so "1.2.3" reaches double.Parse and throws.
            // Invariant culture makes '.' the only decimal mark, which leaves ',' free as the
            // argument separator.
            if (char.IsDigit(c) || c == '.')
            {
                int ini = _p;
                while (_p < _s.Length && (char.IsDigit(_s[_p]) || _s[_p] == '.'))
                    _p++;
                // An exponent is taken only when E or e is followed by a digit or a sign. For
                // example, "1e5" gives 100000, while in "1e" the e is left over and causes a
                // trailing-text error.
                if (_p < _s.Length && (_s[_p] == 'E' || _s[_p] == 'e') && _p + 1 < _s.Length && (char.IsDigit(_s[_p + 1]) || _s[_p + 1] == '-' || _s[_p + 1] == '+'))
                {
                    _p += 2;
                    while (_p < _s.Length && char.IsDigit(_s[_p]))
                        _p++;
                }
                return double.Parse(_s.Substring(ini, _p - ini), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            // Names may include dots, $ and @ after the first character. TRUE/VERDADERO and
            // FALSE/FALSO are matched in any case. A name followed by "(" is a function, looked up
            // in upper case; otherwise it is a variable passed with its original casing.
            if (char.IsLetter(c) || c == '_' || c == '$' || c == '@')
            {
                int ini = _p;
                while (_p < _s.Length && (char.IsLetterOrDigit(_s[_p]) || _s[_p] == '_' || _s[_p] == '$' || _s[_p] == '.' || _s[_p] == '@'))
                    _p++;
                string nombre = _s.Substring(ini, _p - ini);
                string u = nombre.ToUpperInvariant();
                if (u == "TRUE" || u == "VERDADERO")
                    return true;
                if (u == "FALSE" || u == "FALSO")
                    return false;
                if (Toma("("))
                    return Funcion(u);
                return Variable(nombre);
            }
            throw new FormatException("Caracter inesperado '" + c + "' en la posicion " + (_p + 1) + ": " + _s);
        }

        /// <summary>
        /// All arguments are evaluated before the switch. So SI evaluates both branches, and an
        /// error in the branch not chosen still throws. Arguments may be separated by ',' or ';'.
        /// </summary>
        private object Funcion(string nombre)
        {
            List<object> args = new List<object>();
            if (!Toma(")"))
            {
                do
                {
                    args.Add(ParseOr());
                } while (Toma(",") || Toma(";"));
                Espera(")");
            }
            switch (nombre)
            {
                case "SI":
                case "IIF":
                case "IF":
                    Cantidad(nombre, args, 3);
                    return ABool(args[0]) ? args[1] : args[2];
                case "MAX":
                    if (args.Count == 0) throw new FormatException("MAX sin argumentos");
                    double max = ADouble(args[0]);
                    // The loop also visits args[0] again, which leaves the result unchanged.
                    foreach (object a in args) max = Math.Max(max, ADouble(a));
                    return max;
                case "MIN":
                    if (args.Count == 0) throw new FormatException("MIN sin argumentos");
                    double min = ADouble(args[0]);
                    foreach (object a in args) min = Math.Min(min, ADouble(a));
                    return min;
                case "ABS":
                    Cantidad(nombre, args, 1);
                    return Math.Abs(ADouble(args[0]));
                case "INT":
                    Cantidad(nombre, args, 1);
                    // INT floors instead of truncating, so INT(-2.5) gives -3.
                    return Math.Floor(ADouble(args[0]));
                case "ROUND":
                case "REDONDEO":
                    // Midpoints round away from zero, so ROUND(2.5) gives 3 and ROUND(-2.5) gives
                    // -3. With a second argument, its fraction is dropped by the cast, so ROUND(x,
                    // 1.9) keeps 1 decimal.
                    if (args.Count == 1) return Math.Round(ADouble(args[0]), MidpointRounding.AwayFromZero);
                    Cantidad(nombre, args, 2);
                    return Math.Round(ADouble(args[0]), (int)ADouble(args[1]), MidpointRounding.AwayFromZero);
                default:
                    throw new FormatException("Funcion desconocida: " + nombre);
            }
        }

        private static void Cantidad(string nombre, List<object> args, int n)
        {
            if (args.Count != n)
                throw new FormatException(nombre + " lleva " + n + " argumentos");
        }

        /// <summary>
        /// With no handler subscribed, every name, bracketed or not, ends in "Variable
        /// desconocida".
        /// </summary>
        private object Variable(string nombre)
        {
            object valor = null;
            GetVariable?.Invoke(nombre, ref valor);
            if (valor == null || valor == DBNull.Value)
                throw new FormatException("Variable desconocida: " + nombre);
            return valor;
        }

        /// <summary>
        /// If either side is text, both are compared as text, ordinally and ignoring case. So the
        /// string "10" against the number 9 compares "10" with "9", and "10" comes out smaller.
        /// </summary>
        private static int Comparar(object a, object b)
        {
            if (a is string || b is string)
                return string.Compare(ATexto(a), ATexto(b), StringComparison.OrdinalIgnoreCase);
            return ADouble(a).CompareTo(ADouble(b));
        }

        private static string ATexto(object o)
        {
            // Doubles are written in invariant form, for example 0.5 becomes "0.5", so joined text
            // does not depend on the machine's culture.
            return o is double d ? d.ToString(CultureInfo.InvariantCulture) : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text must be a number in invariant form, with surrounding blanks allowed. Any other text
        /// throws FormatException.
        /// </summary>
        private static double ADouble(object o)
        {
            switch (o)
            {
                case bool b: return b ? 1 : 0;
                case string s:
                    return double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Text equal to true or false, in any case, is read as that value. Any other text must be
        /// numeric, and only zero is false, so "0" gives false and "2" gives true.
        /// </summary>
        private static bool ABool(object o)
        {
            if (o is bool b)
                return b;
            if (o is string s && bool.TryParse(s.Trim(), out bool r))
                return r;
            return ADouble(o) != 0;
        }

        private void Blancos()
        {
            while (_p < _s.Length && char.IsWhiteSpace(_s[_p]))
                _p++;
        }

        /// <summary>
        /// Blanks are skipped first, then the next characters must match t exactly, with case
        /// counted.
        /// </summary>
        private bool Mira(string t)
        {
            Blancos();
            return string.CompareOrdinal(_s, _p, t, 0, t.Length) == 0;
        }

        private bool Toma(string t)
        {
            if (!Mira(t))
                return false;
            _p += t.Length;
            return true;
        }

        /// <summary>
        /// The keyword is matched in any case, but only when the next character is not a letter,
        /// digit or underscore. This way "ORDEN" is read as a name and not as OR followed by DEN.
        /// </summary>
        private bool TomaPalabra(string palabra)
        {
            Blancos();
            if (_p + palabra.Length > _s.Length || string.Compare(_s, _p, palabra, 0, palabra.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            int fin = _p + palabra.Length;
            if (fin < _s.Length && (char.IsLetterOrDigit(_s[fin]) || _s[fin] == '_'))
                return false;
            _p = fin;
            return true;
        }

        private void Espera(string t)
        {
            if (!Toma(t))
                throw new FormatException("Falta '" + t + "' en la posicion " + (_p + 1) + ": " + _s);
        }
    }
}
