namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (parte FROM de la consulta de talonarios), que lee: BE_Comprobantes/BEComprobantes.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class BEDataUtils
    {
        public static readonly string FromComplement;
    }
}
