namespace SabioAPI.Services
{
    /// <summary>
    /// Constantes de la aplicación que lee CuentasService: el tipo de usuario del claim
    /// "TipoUsuario", con los números que dan sus comentarios (0 Admin/ADMV, 1 Cliente,
    /// 2 Vendedor, 3 Técnico).
    /// </summary>
    public static class EnumAppConstants
    {
        public enum TipoUsuarios
        {
            Admin = 0,
            Cliente = 1,
            Vendedor = 2,
            Tecnico = 3
        }
    }
}
