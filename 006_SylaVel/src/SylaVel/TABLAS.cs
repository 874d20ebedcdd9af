namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DataSimu.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class TABLAS
    {
        public static readonly string FAE_SEMANAS_;
        public static readonly string FAE_SIMUL_;
        public static readonly string FAE_STOCK_SEM_;
        public static readonly string FAE_SUC_PARAM_;
        public static readonly string FAE_TROPAS_;
    }
}
