namespace Comunes
{
    /// <summary>
    /// Forma de extensión (valor.NNString(), texto.Left(n)) de las funciones de FuncionesComunes que quitan nulos
    /// y recortan textos; cada una llama a la de FuncionesComunes.
    /// </summary>
    public static class ExtensionesComunes
    {
        public static string NNString(this object obj) => FuncionesComunes.NNString(obj);
        public static int NNInt32(this object obj) => FuncionesComunes.NNInt32(obj);
        /// <summary>string.IsNullOrEmpty in the extension form BE_ROWA calls it in.</summary>
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static short NNInt16(this object obj) => FuncionesComunes.NNInt16(obj);
        public static long NNInt64(this object obj) => FuncionesComunes.NNInt64(obj);
        public static bool NNBoolean(this object obj) => FuncionesComunes.NNBoolean(obj);
        public static decimal NNDecimal(this object obj) => FuncionesComunes.NNDecimal(obj);
        public static System.DateTime NNDateTime(this object obj) => FuncionesComunes.NNDateTime(obj);
        public static System.DateTime NNDate(this object obj) => FuncionesComunes.NNDate(obj);
        public static string Left(this string texto, int largo) => FuncionesComunes.Left(texto, largo);
        public static int Len(this string texto) => FuncionesComunes.Len(texto);
        public static string Right(this string texto, int largo) => FuncionesComunes.Right(texto, largo);
        public static string Mid(this string texto, int start, int largo) => FuncionesComunes.Mid(texto, start, largo);
        public static string SQLTexto(this string texto) => FuncionesComunes.SQLTexto(texto);
        /// <summary>Texto sin espacios a los lados y recortado a <paramref name="largo"/> caracteres.</summary>
        public static string TrWithOut(this string texto, int largo) => FuncionesComunes.Left(FuncionesComunes.Trim(texto), largo);
    }
}
