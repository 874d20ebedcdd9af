/*
 * Exposes formula-style functions as instance methods for conditional choice, string slicing and
 * casing, building dates and rounding. Numeric arguments arrive as double and pass through
 * FuncionesComunes.NNInt32 before being used as indexes, lengths or date parts. Each EvalFunctions
 * holds one Matter instance, returned by Matter(), whose methods return fixed values.
 */
using System;
using Comunes;

namespace Comunes
{
    public class EvalFunctions
    {
        readonly Matter mMatter = new Matter();
        // SI: Condition(Bool) - returns Opcion1 if TRUE, else returns Opcion2
        public object SI(bool Condicion, object Opcion1, object Opcion2)
        {
            if (Condicion) { return Opcion1; } else { return Opcion2; }
        }
        public double SIN(double v)
        {
            return Math.Sin(v);
        }
        public DateTime NOW()
        {
            return DateTime.Now;
        }
        public DateTime TODAY()
        {
            // Returns the current date at midnight, so comparisons with a DATE(...) value can
            // match exactly.
            return DateTime.Today;
        }
        public double RND()
        {
            // Random.NextDouble() is 0 to below 1, so the result is in a 0–100 range.
            return (new Random()).NextDouble() * 100.0;
        }
        public Matter Matter()
        {
            return this.mMatter;
        }
        /// <summary>
        /// This overload returns the first characters, starting at position 0, up to the converted
        /// index, so it acts as a prefix; Substring throws if that count is greater than the
        /// length.
        /// </summary>
        public string MID(string str, double index)
        {
            return str.Substring(0, FuncionesComunes.NNInt32(index));
        }
        /// <summary>
        /// Takes the converted len characters starting at the zero-based converted index; Substring
        /// throws if index plus len passes the end of the string.
        /// </summary>
        public string MID(string str, double index, double len)
        {
            return str.Substring(FuncionesComunes.NNInt32(index), FuncionesComunes.NNInt32(len));
        }
        public double LEN(string str)
        {
            return str.Length;
        }
        public string TRIM(string str)
        {
            return str.Trim();
        }
        /// <summary>
        /// These are typed forms of SI that return double, DateTime or string instead of object, so
        /// callers need no cast.
        /// </summary>
        public double SI_N(bool cond, double TrueValue, double FalseValue)
        {
            if (cond) { return TrueValue; } else return FalseValue;
        }
        public DateTime SI_F(bool cond, DateTime TrueValue, DateTime FalseValue)
        {
            if (cond) { return TrueValue; } else return FalseValue;
        }
        public string SI_T(bool cond, string TrueValue, string FalseValue)
        {
            if (cond) { return TrueValue; } else return FalseValue;
        }
        /// <summary>
        /// style is a composite format string, so the value must appear in it as {0}, for example
        /// FORMAT(5, "{0:N2}").
        /// </summary>
        public String FORMAT(Object value, string style)
        {
            return String.Format(style, value);
        }
        public string UCASE(string value)
        {
            return value.ToUpper();
        }
        public string LCASE(string value)
        {
            return value.ToLower();
        }
        /// <summary>
        /// The empty check keeps Substring(0, 1) from throwing; for example, "hELLO wORLD" becomes
        /// "Hello world".
        /// </summary>
        public string PCASE(string value)
        {
            if (value.Length == 0)
            {
                return value;
            }
            return value.Substring(0, 1).ToUpper() + value.Substring(1).ToLower();
        }
        /// <summary>
        /// The DateTime constructor throws for parts out of range, such as month 13.
        /// </summary>
        public DateTime DATE(double year, double month, double day)
        {
            return new DateTime(FuncionesComunes.NNInt32(year), FuncionesComunes.NNInt32(month), FuncionesComunes.NNInt32(day));
        }
        public double INT(double value)
        {
            return FuncionesComunes.NNInt32(value);
        }
        /// <summary>
        /// Math.Round rounds midpoints to even by default, so ROUND(2.5, 0) gives 2.
        /// </summary>
        public double ROUND(double value, int d)
        {
            return Math.Round(value, d);
        }
    }
    /// <summary>
    /// Returns constant values, a fixed date and a fixed amount, whatever the input.
    /// </summary>
    public class Matter
    {
        public DateTime DateOpened()
        {
            return new DateTime(2003, 1, 2);
        }
        public double UnpaidBill()
        {
            return 123456.78;
        }
    }
}
