/*
 * Supplies the report titles, messages, format codes and parameter names that FastReportes reads,
 * each from a parameterless static method. The class is internal, so although each method is
 * public, it can only be called from within its own assembly. Every body returns null, so each
 * call yields null, with no state or caching between calls.
 */
namespace BaseForms
{
    /// <summary>
    /// Textos ocultos del componente de informes (títulos, mensajes, códigos de formato, nombres de parámetros),
    /// que lee BaseForms/FastReportes.cs. Se declaran sin su texto: sus valores no forman parte del código, así
    /// que lo que los usa no se arma hasta que se carguen.
    /// </summary>
    internal static class TextResources
    {
        /// <summary>
        /// As method results, these values cannot serve as const values, switch case labels or
        /// attribute arguments.
        /// </summary>
        public static string 꽭꾤() => null;
        public static string 꽭꾲() => null;
        public static string 꽲꾧() => null;
        public static string 꽲꿕() => null;
        public static string 꾆꿑() => null;
        public static string 꾔꽢() => null;
        public static string 꾔꽣() => null;
        public static string 꾔꽤() => null;
        public static string 꾔꽥() => null;
        public static string 꾔꽦() => null;
        public static string 꾔꽧() => null;
        public static string 꾔꽨() => null;
        public static string 꾔꽩() => null;
        public static string 꾔꽪() => null;
        public static string 꾔꽬() => null;
        public static string 꾔꽮() => null;
        public static string 꾔꽯() => null;
        public static string 꾔꽱() => null;
        public static string 꾔꽵() => null;
        public static string 꾔꽷() => null;
        public static string 꾔꽸() => null;
        public static string 꾔꽹() => null;
        public static string 꾔꽺() => null;
        public static string 꾔꽽() => null;
        public static string 꾔꽾() => null;
        public static string 꾔꽿() => null;
        public static string 꾔꾁() => null;
        public static string 꾔꾃() => null;
        public static string 꾔꾄() => null;
        public static string 꾔꾅() => null;
        public static string 꾔꾇() => null;
        public static string 꾔꾈() => null;
        public static string 꾔꾊() => null;
        public static string 꾔꾋() => null;
        /// <summary>
        /// A caller that concatenates a result adds no characters. Calling an instance member such
        /// as Replace or Split on it throws NullReferenceException.
        /// </summary>
        public static string 꾔꾌() => null;
        public static string 꾔꾍() => null;
        public static string 꾔꾎() => null;
        public static string 꾔꾑() => null;
        public static string 꾔꾓() => null;
        public static string 꾔꾕() => null;
        public static string 꾔꾗() => null;
        public static string 꾔꾙() => null;
        public static string 꾔꾛() => null;
        public static string 꾔꾜() => null;
        public static string 꾔꾝() => null;
        public static string 꾔꾞() => null;
        public static string 꾔꾟() => null;
        public static string 꾔꾠() => null;
        public static string 꾔꾡() => null;
        public static string 꾔꾣() => null;
        public static string 꾔꾥() => null;
        public static string 꾔꾦() => null;
        public static string 꾔꾨() => null;
        public static string 꾔꾩() => null;
        public static string 꾔꾪() => null;
        public static string 꾔꾫() => null;
        public static string 꾔꾬() => null;
        public static string 꾔꾮() => null;
        public static string 꾔꾯() => null;
        public static string 꾔꾰() => null;
        public static string 꾔꾱() => null;
        public static string 꾔꾲() => null;
        public static string 꾔꾳() => null;
        public static string 꾔꾴() => null;
        /// <summary>
        /// Names must be copied exactly as declared, because a name that differs by one character
        /// refers to a different method or to none.
        /// </summary>
        public static string 꾔꾶() => null;
        public static string 꾔꾷() => null;
        public static string 꾔꾸() => null;
        public static string 꾔꾺() => null;
        public static string 꾔꾻() => null;
        public static string 꾔꾼() => null;
        public static string 꾔꾽() => null;
        public static string 꾔꾾() => null;
        public static string 꾔꾿() => null;
        public static string 꾔꿁() => null;
        public static string 꾔꿅() => null;
        public static string 꾔꿆() => null;
        public static string 꾔꿇() => null;
        public static string 꾔꿉() => null;
        public static string 꾔꿊() => null;
        public static string 꾔꿋() => null;
        public static string 꾔꿌() => null;
        public static string 꾔꿎() => null;
        public static string 꾔꿐() => null;
        public static string 꾔꿓() => null;
        public static string 꾔꿕() => null;
        public static string 꾔꿗() => null;
        public static string 꾔꿙() => null;
        public static string 꾔꿚() => null;
        public static string 꾔꿛() => null;
        public static string 꾔꿜() => null;
        public static string 꾔꿝() => null;
        public static string 꾔꿞() => null;
        public static string 꾔꿟() => null;
        public static string 꾔꿠() => null;
        public static string 꾔꿡() => null;
        /// <summary>
        /// The last entry has the same shape as the rest, and new entries are added as further
        /// parameterless static methods returning string.
        /// </summary>
        public static string 꿏꾦() => null;
    }
}
