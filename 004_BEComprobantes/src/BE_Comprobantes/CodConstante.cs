namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombre de columna clave de las listas), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproNoCon.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class CodConstante
    {
        public static readonly string NUMERO_;
    }
}
