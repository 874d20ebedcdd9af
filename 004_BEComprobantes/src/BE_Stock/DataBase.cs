namespace BE_Stock
{
    /// <summary>
    /// Textos ocultos (consultas SQL y codigos de log del robot), que leen: 004_BEComprobantes/src/BE_Stock/BE_ROWA.cs.
    /// Se declaran sin su texto: sus valores no forman parte del codigo, asi que lo que los usa no se arma
    /// hasta que se carguen. SQL_ALMAC lo asigna BE_ROWA antes de consultar.
    /// </summary>
    public static class DataBase
    {
        public static readonly string SQLBuscarCodigoEnCodBarraYCodAbr;
        public static readonly string SQLProControldEsAlmacen;
        public static readonly string LogImprimirListaEnPrintServer;
        public static readonly string LogAccionDelRobot;
        public static string SQL_ALMAC;
    }
}
