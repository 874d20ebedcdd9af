namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (mensajes, columnas y SQL), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.GrabarDetalles.cs, 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.GenerarDetalleAutoAsiento.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class I
    {
        public static string 꽫꾋() => null;
        public static string 꽻() => null;
        public static string 꾉꾅() => null;
        public static string 꾊꾇() => null;
        public static string 꾋꽣() => null;
        public static string 꾋꾁() => null;
        public static string 꾋꾃() => null;
        public static string 꾋꾓() => null;
        public static string 꾋꾕() => null;
        public static string 꾋꾙() => null;
        public static string 꾋꾥() => null;
        public static string 꾋꾳() => null;
        public static string 꾋꾸() => null;
        public static string 꾋꾿() => null;
        public static string 꾋꿁() => null;
        public static string 꾋꿊() => null;
        public static string 꾋꿋() => null;
        public static string 꾋꿟() => null;
        public static string 꾋꿠() => null;
        public static string 꾋꿡() => null;
        public static string 꾔꽤() => null;
        public static string 꾔꽷() => null;
        public static string 꾢꾐() => null;
        public static string 꾢꿌() => null;
        public static string 꾨() => null;
        public static string 꿑() => null;
    }
}
