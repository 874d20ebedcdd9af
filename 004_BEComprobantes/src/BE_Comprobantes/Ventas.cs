namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (consultas SQL de centros de costo), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Grabacion.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Ventas
    {
        public static readonly string gQUERY_CEN_COS;
        public static readonly string gQUERY_CEN_COS_ASIENTO;
        public static readonly string gQUERY_CEN_COS_DEFAULT;
    }
}
