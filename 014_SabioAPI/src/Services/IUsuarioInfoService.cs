using Comunes.Models.Cuentas;

namespace SabioAPI.Services
{
    /// <summary>
    /// El perfil del que entró a la web (cliente, proveedor, vendedor o interno) y el cambio de su clave.
    /// </summary>
    public interface IUsuarioInfoService
    {
        Task<UsuarioInfoModel?> GetUserInfoAsync();
        Task<bool> ActualizarInfoUsuario(UsuarioInfoModel usuario);
        Task<bool> ActualizarModoPrecioAsync(int modoPrecio);
        Task<VendedorInfoModel?> GetVendedorInfoAsync();
        Task<bool> ActualizarInfoVendedor(VendedorInfoModel vendedor);
        Task<bool> CambiarContraseñaAsync(string claveActual, string claveNueva);
        Task<(bool Exito, string Mensaje)> CambiarContraseñaVencidaAsync(string alias, string nombreOMail, int tipoUsuario, string claveActual, string claveNueva);
    }
}
