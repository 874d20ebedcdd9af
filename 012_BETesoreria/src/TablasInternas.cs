namespace BE_Tesoreria
{
    /// <summary>
    /// Textos ocultos (nombres de parametro y columna, fragmentos SQL y mensajes de tesoreria), que leen: 012_BETesoreria/src/BETesoreria.GrabarDepositoCheques.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class TablasInternas
    {
        public static readonly string ASIENTOS_CHEQ;
    }
}
