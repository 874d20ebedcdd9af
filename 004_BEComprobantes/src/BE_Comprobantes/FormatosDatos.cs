namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (formatos), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComprobantes.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class FormatosDatos
    {
        public static readonly string NumeroComprobante;
        public static readonly string PtoVta;
    }
}
