namespace SabioAPI.Services
{
    /// <summary>
    /// Tipo de usuario de la sesión, tal como lo lleva el claim "TipoUsuario" (valor numérico):
    /// 0 interno, 1 cliente (conector), 2 vendedor, 3 proveedor (usuario de cuenta no deudora).
    /// </summary>
    public enum TipoUsuario
    {
        Interno = 0,
        Cliente = 1,
        Vendedor = 2,
        Proveedor = 3
    }
}
