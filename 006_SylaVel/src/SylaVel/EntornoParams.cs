namespace SylaVel
{
    /// <summary>
    /// Nombres de los parametros de las consultas de EntornoSQL.
    /// </summary>
    public static class EntornoParams
    {
        public const string NUMERO_USUARIO = "@USUARIO";
    }
}
