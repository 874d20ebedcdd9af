namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombres de tablas), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Grabacion.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class TABLAS
    {
        public static readonly string ASIENTOS;
        public static readonly string CANCELATORIOS;
        public static readonly string DETALLES;
        public static readonly string MOVCONTABLES;
    }
}
