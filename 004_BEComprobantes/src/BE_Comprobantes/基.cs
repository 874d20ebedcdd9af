/*
 * Supplies column-name strings that the voucher detail code reads, one parameterless static method
 * per name in a static class. Each method body is a single expression returning null, so every
 * call yields null, and there is no caching or shared state between calls. A caller that
 * concatenates a result adds no characters. A caller that invokes an instance member on it, such
 * as Length or Trim, throws NullReferenceException.
 */
namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombres de columnas), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Detalles.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class 基
    {
        /// <summary>
        /// These are method calls, not constants, so their results cannot appear in const
        /// declarations, switch case labels or attribute arguments.
        /// </summary>
        public static string 꽫꽢() => null;
        public static string 꽫꽣() => null;
        public static string 꽫꽤() => null;
        public static string 꽫꽦() => null;
        public static string 꽫꽨() => null;
        public static string 꽫꽪() => null;
        public static string 꽫꽬() => null;
        public static string 꽫꽮() => null;
        public static string 꽫꽷() => null;
        public static string 꽫꽸() => null;
        public static string 꽫꽹() => null;
        public static string 꽫꽽() => null;
        public static string 꽫꽾() => null;
        public static string 꽫꾃() => null;
        public static string 꽫꾄() => null;
        public static string 꽫꾇() => null;
        public static string 꽫꾈() => null;
        public static string 꽫꾎() => null;
        public static string 꽫꾑() => null;
        public static string 꽫꾓() => null;
        public static string 꽫꾛() => null;
        public static string 꽫꾜() => null;
        public static string 꽫꾞() => null;
        public static string 꽫꾟() => null;
        public static string 꽫꾠() => null;
        public static string 꽫꾡() => null;
        public static string 꽫꾨() => null;
        public static string 꽫꾩() => null;
        public static string 꽫꾬() => null;
        public static string 꽫꾮() => null;
        public static string 꽫꾯() => null;
        public static string 꽫꾰() => null;
        public static string 꽫꾲() => null;
        public static string 꽫꾳() => null;
        public static string 꽫꾶() => null;
        public static string 꽫꾷() => null;
        public static string 꽫꾸() => null;
        public static string 꽫꾻() => null;
        public static string 꽫꾼() => null;
        public static string 꽫꾽() => null;
        public static string 꽫꾾() => null;
        public static string 꽫꿅() => null;
        public static string 꽫꿆() => null;
        public static string 꽫꿇() => null;
        public static string 꽫꿉() => null;
        public static string 꽫꿊() => null;
        public static string 꽫꿋() => null;
        public static string 꽫꿍() => null;
        public static string 꽫꿐() => null;
        public static string 꽫꿓() => null;
        public static string 꽫꿖() => null;
        public static string 꽫꿞() => null;
        public static string 꽫꿟() => null;
        /// <summary>
        /// Names here must be copied exactly as declared, because a name differing by a single
        /// character refers to a different method or to none.
        /// </summary>
        public static string 꽭꿕() => null;
        public static string 꽭꿛() => null;
        public static string 꽲꿅() => null;
        public static string 꽻() => null;
        public static string 꽼꾮() => null;
        public static string 꾔꽤() => null;
        public static string 꾔꽫() => null;
        public static string 꾔꽱() => null;
        public static string 꾔꽵() => null;
        public static string 꾔꽺() => null;
        public static string 꾔꽻() => null;
        public static string 꾔꽿() => null;
        public static string 꾔꾂() => null;
        public static string 꾔꾊() => null;
        public static string 꾔꾏() => null;
        public static string 꾔꾗() => null;
        public static string 꾔꾝() => null;
        public static string 꾔꾢() => null;
        public static string 꾔꾣() => null;
        public static string 꾔꾪() => null;
        public static string 꾔꾫() => null;
        public static string 꾔꾱() => null;
        public static string 꾔꾲() => null;
        public static string 꾔꾼() => null;
        public static string 꾔꾿() => null;
        public static string 꾔꿂() => null;
        public static string 꾔꿌() => null;
        public static string 꾔꿏() => null;
        public static string 꾔꿔() => null;
        public static string 꾔꿕() => null;
        public static string 꾔꿗() => null;
        public static string 꾔꿙() => null;
        public static string 꾢꽤() => null;
        public static string 꾢꾇() => null;
        public static string 꾢꾜() => null;
        public static string 꾢꾹() => null;
        public static string 꾢꿀() => null;
        public static string 꾢꿉() => null;
        public static string 꾢꿌() => null;
        /// <summary>
        /// Short names like this one follow the same shape as the rest: no parameters, and the
        /// result is always null.
        /// </summary>
        public static string 꾨() => null;
        public static string 꾭() => null;
        public static string 꿏꾧() => null;
        public static string 꿑() => null;
        /// <summary>
        /// To add an entry, add another static method of the same shape. The class is static, so it
        /// cannot be instantiated or subclassed to provide values another way.
        /// </summary>
        public static string 꿝() => null;
    }
}
