namespace Comunes.Models
{
    /// <summary>
    /// Constantes de texto que hacen de enumerados.
    /// </summary>
    public static class EnumStrings
    {
        public static class LoginType
        {
            public const string USUARIO = "USUARIO";
        }
    }
}
