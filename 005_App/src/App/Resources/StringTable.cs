/*
 * Supplies the SQL statements, column and parameter names and messages that the stock picking code
 * reads, each returned by a parameterless public static method of a static class. Every method
 * body returns null, so each call gives null, and because the class holds no state, calls may be
 * made in any order or repeated. Being public, these methods are reachable from other assemblies,
 * unlike those of TextResources.
 */
namespace App.Resources
{
    /// <summary>
    /// Textos ocultos (sentencias SQL, nombres de columna y parametros, mensajes), que leen: 009_BEStock/src/BEStock.Picking.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// Results are not compile-time constants, so they cannot feed const fields, switch case
        /// labels or attribute arguments.
        /// </summary>
        public static string 꽫() => null;
        public static string 꽭꽢() => null;
        public static string 꽭꽣() => null;
        public static string 꽭꽤() => null;
        public static string 꽭꽦() => null;
        public static string 꽭꽨() => null;
        public static string 꽭꽪() => null;
        public static string 꽭꽬() => null;
        public static string 꽭꽮() => null;
        public static string 꽭꽯() => null;
        public static string 꽭꽷() => null;
        public static string 꽭꽸() => null;
        public static string 꽭꽹() => null;
        public static string 꽭꽽() => null;
        public static string 꽭꽾() => null;
        public static string 꽭꾁() => null;
        public static string 꽭꾃() => null;
        public static string 꽭꾄() => null;
        public static string 꽭꾅() => null;
        public static string 꽭꾇() => null;
        public static string 꽭꾍() => null;
        public static string 꽭꾎() => null;
        public static string 꽭꾑() => null;
        public static string 꽭꾓() => null;
        public static string 꽭꾕() => null;
        public static string 꽭꾙() => null;
        public static string 꽭꾛() => null;
        public static string 꽭꾜() => null;
        public static string 꽭꾝() => null;
        public static string 꽭꾞() => null;
        public static string 꽭꾟() => null;
        public static string 꽭꾡() => null;
        public static string 꽭꾥() => null;
        public static string 꽭꾩() => null;
        public static string 꽭꾫() => null;
        public static string 꽭꾬() => null;
        public static string 꽭꾮() => null;
        public static string 꽭꾯() => null;
        public static string 꽭꾰() => null;
        public static string 꽭꾱() => null;
        public static string 꽭꾲() => null;
        public static string 꽭꾳() => null;
        public static string 꽭꾴() => null;
        public static string 꽭꾶() => null;
        public static string 꽭꾸() => null;
        public static string 꽭꾺() => null;
        public static string 꽭꾻() => null;
        public static string 꽭꾼() => null;
        public static string 꽭꾾() => null;
        public static string 꽭꾿() => null;
        public static string 꽭꿁() => null;
        public static string 꽭꿅() => null;
        public static string 꽭꿆() => null;
        public static string 꽭꿉() => null;
        public static string 꽭꿊() => null;
        public static string 꽭꿋() => null;
        public static string 꽭꿎() => null;
        public static string 꽭꿐() => null;
        public static string 꽭꿙() => null;
        public static string 꽭꿚() => null;
        public static string 꽭꿞() => null;
        public static string 꽭꿟() => null;
        public static string 꽭꿠() => null;
        public static string 꽭꿡() => null;
        /// <summary>
        /// Concatenating a null result into a SQL text or message adds no characters. Calling an
        /// instance member on it throws NullReferenceException.
        /// </summary>
        public static string 꽯() => null;
        public static string 꽸() => null;
        public static string 꽼꽮() => null;
        public static string 꽼꾬() => null;
        public static string 꽼꾼() => null;
        public static string 꽼꿞() => null;
        public static string 꾉꽲() => null;
        public static string 꾉꾆() => null;
        public static string 꾉꾍() => null;
        public static string 꾉꾚() => null;
        public static string 꾉꿁() => null;
        public static string 꾉꿗() => null;
        /// <summary>
        /// Names must be copied exactly as declared, because a name that differs by one character
        /// refers to a different method or to none.
        /// </summary>
        public static string 꾎() => null;
        public static string 꾖() => null;
        public static string 꾰() => null;
        /// <summary>
        /// A new entry follows the same shape: static, parameterless, returning string.
        /// </summary>
        public static string 꿀() => null;
    }
}
