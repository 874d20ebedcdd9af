namespace BE_Cuentas.MigracionHelperDB
{
    /// <summary>
    /// Textos ocultos (codigo de comprobante y nombres de campos), que leen: 010_BECuentas/src/MigracionHelper.SaldosStock.cs.
    /// Se declaran sin su texto: sus valores no forman parte del codigo, asi que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class SisHlp
    {
        public static readonly string cat_ARTCOMPRAS;
        public static readonly string fdefCODIGO;
        public static readonly string fdefDEPOSI;
        public static readonly string flDetCant;
        public static readonly string flDetCantIng;
        public static readonly string flDetCostFin;
        public static readonly string flDetCostRep;
        public static readonly string flEMP_CODCTA;
        public static readonly string flInt_NROINT;
    }
}
