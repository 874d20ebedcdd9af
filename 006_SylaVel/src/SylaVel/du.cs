namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/FAE_FACT_DET.cs, SylaVel/FAE_FAENAS.cs, SylaVel/FAE_FRACC.cs, SylaVel/FAE_MEDIAS.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class du
    {
        public static readonly string decDateTime;
        public static readonly string decDecimal;
        public static readonly string decInt16;
        public static readonly string decInt32;
        public static readonly string decString;
    }
}
