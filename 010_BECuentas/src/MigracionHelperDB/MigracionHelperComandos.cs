namespace BE_Cuentas.MigracionHelperDB
{
    /// <summary>
    /// Textos ocultos (sentencias SQL de saldos a una fecha de corte), que leen: 010_BECuentas/src/MigracionHelper.SaldosStock.cs.
    /// Se declaran sin su texto: sus valores no forman parte del codigo, asi que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class MigracionHelperComandos
    {
        public static readonly string ASIENTOS_SALDOS_A_FECHA;
        public static readonly string STOCKSUMASIENTOS_A_FECHA;
        public static readonly string STOCKSUM_AVG_COSTO_A_FECHA;
    }
}
