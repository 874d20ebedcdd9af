namespace BE_Stock
{
    /// <summary>
    /// Codigos de PARAMETROS que lee BEStock.
    /// </summary>
    public static class Variables
    {
        /// <summary>Unidad de los kilos (NUMER1_ del parametro).</summary>
        public const string ANUME1 = "ANUME1";
    }
}
