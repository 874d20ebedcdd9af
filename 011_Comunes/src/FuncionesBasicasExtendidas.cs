namespace Comunes
{
    /// <summary>
    /// Textos ocultos (nombres de columnas de los parámetros de opcionales del CAEA), que lee
    /// 004_BEComprobantes/src/BE_Comprobantes/CAEA.cs. Se declaran sin su texto: sus valores no forman parte
    /// del código, así que lo que los usa no se arma hasta que se carguen.
    /// </summary>
    public static class FuncionesBasicasExtendidas
    {
        public static readonly string COL_TIPOCOMPRODESDE;
        public static readonly string COL_TIPOCOMPROHASTA;
        public static readonly string COL_IDOPCIONAL;
        public static readonly string COL_VALOROPCIONAL;
    }
}
