using Comunes;
using Comunes.Models.Cuentas;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// El perfil del usuario del token leído directo de la base: la cuenta (CUENTAS) del cliente o proveedor,
    /// el vendedor (VENDEDORES) o el usuario interno (USUARIOS), con la clave guardada como la lee el login.
    /// </summary>
    public class UsuarioInfoService(IHttpContextAccessor http, ISabioDbContextFactory dbFactory) : IUsuarioInfoService
    {
        private (string Alias, int Tipo, int Id) Quien()
        {
            var user = http.HttpContext?.User;
            return (user?.GetAlias() ?? string.Empty,
                int.TryParse(user?.FindFirst("TipoUsuario")?.Value, out int t) ? t : 0,
                int.TryParse(user?.FindFirst("UserId")?.Value, out int i) ? i : 0);
        }

        /// <summary>Las columnas de perfil de la cuenta, como las lee BEQueries.Cuentas.ConsultarInfoUsuario.</summary>
        public async Task<UsuarioInfoModel?> GetUserInfoAsync()
        {
            var (alias, tipo, id) = Quien();
            if (string.IsNullOrEmpty(alias) || tipo is not ((int)TipoUsuario.Cliente or (int)TipoUsuario.Proveedor)) return null;
            await using var db = dbFactory.CreateDbContext(alias);
            return await db.Cuentas.AsNoTracking().Where(c => c.Numint == id)
                .Select(c => new UsuarioInfoModel
                {
                    NUMINT = c.Numint, MAIL = c.Mail, NOMBRE = c.Nombre, DIRECCION = c.Domici,
                    TELEFO = c.Telefo, CUIT = c.Cuit, CODPOS = c.Codpos
                }).FirstOrDefaultAsync();
        }

        /// <summary>Del perfil sólo se edita el mail (los demás campos son de lectura), y siempre el de la cuenta del token.</summary>
        public async Task<bool> ActualizarInfoUsuario(UsuarioInfoModel usuario)
        {
            var (alias, tipo, id) = Quien();
            if (string.IsNullOrEmpty(alias) || tipo is not ((int)TipoUsuario.Cliente or (int)TipoUsuario.Proveedor)) return false;
            await using var db = dbFactory.CreateDbContext(alias);
            var cuenta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == id);
            if (cuenta is null) return false;
            cuenta.Mail = usuario.MAIL?.Trim();
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// La preferencia de precio del cliente no tiene dónde guardarse: ningún modelo ni consulta nombra la
        /// columna (UsuarioInfoModel.PREFERENCIAPRECIO sólo la muestra), así que el pedido no se puede cumplir.
        /// </summary>
        public Task<bool> ActualizarModoPrecioAsync(int modoPrecio) => Task.FromResult(false);

        public async Task<VendedorInfoModel?> GetVendedorInfoAsync()
        {
            var (alias, tipo, id) = Quien();
            if (string.IsNullOrEmpty(alias) || tipo != (int)TipoUsuario.Vendedor) return null;
            await using var db = dbFactory.CreateDbContext(alias);
            return await db.Vendedores.AsNoTracking().Where(v => v.Numero == id)
                .Select(v => new VendedorInfoModel { NUMINT = v.Numero, MAIL = v.Mail, NOMBRE = v.Nombre })
                .FirstOrDefaultAsync();
        }

        public async Task<bool> ActualizarInfoVendedor(VendedorInfoModel vendedor)
        {
            var (alias, tipo, id) = Quien();
            if (string.IsNullOrEmpty(alias) || tipo != (int)TipoUsuario.Vendedor) return false;
            await using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Vendedores.FirstOrDefaultAsync(v => v.Numero == id);
            if (fila is null) return false;
            fila.Mail = vendedor.MAIL?.Trim();
            await db.SaveChangesAsync();
            return true;
        }

        public async Task<bool> CambiarContraseñaAsync(string claveActual, string claveNueva)
        {
            var (alias, tipo, id) = Quien();
            if (string.IsNullOrEmpty(alias)) return false;
            await using var db = dbFactory.CreateDbContext(alias);
            object? fila = tipo switch
            {
                (int)TipoUsuario.Cliente or (int)TipoUsuario.Proveedor => await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == id),
                (int)TipoUsuario.Vendedor => await db.Vendedores.FirstOrDefaultAsync(v => v.Numero == id),
                _ => await db.Usuarios.FirstOrDefaultAsync(u => u.Numero == id)
            };
            return await GrabarClaveAsync(db, fila, claveActual, claveNueva) == null;
        }

        /// <summary>Sin token: el usuario se busca como lo busca el login (por mail el externo, por login o
        /// mail el interno) y la clave actual tiene que ser la guardada.</summary>
        public async Task<(bool Exito, string Mensaje)> CambiarContraseñaVencidaAsync(string alias, string nombreOMail, int tipoUsuario, string claveActual, string claveNueva)
        {
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(nombreOMail)) return (false, "Faltan la empresa o el usuario.");
            string nombre = nombreOMail.Trim();
            try
            {
                await using var db = dbFactory.CreateDbContext(alias.ToLowerInvariant());
                object? fila = tipoUsuario switch
                {
                    (int)TipoUsuario.Cliente or (int)TipoUsuario.Proveedor => await db.Cuentas
                        .Join(db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                        .Where(x => x.c.Mail != null && x.c.Mail.Trim() == nombre && (x.c.Habili == null || x.c.Habili == false)
                                    && (tipoUsuario == (int)TipoUsuario.Cliente ? x.tc.Esdeud == true : x.tc.Esdeud != true))
                        .Select(x => x.c).FirstOrDefaultAsync(),
                    (int)TipoUsuario.Vendedor => await db.Vendedores.FirstOrDefaultAsync(v => v.Mail != null && v.Mail.Trim() == nombre),
                    _ => await db.Usuarios.FirstOrDefaultAsync(u => (u.Login == nombre || u.Email == nombre.ToLower()) && (u.Habili == null || u.Habili == false))
                };
                string? error = await GrabarClaveAsync(db, fila, claveActual, claveNueva);
                return error == null ? (true, "La clave se cambió.") : (false, error);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "UsuarioInfoService: no se pudo cambiar la clave vencida de {Usuario} en {Alias}", nombre, alias);
                return (false, "No se pudo cambiar la contraseña.");
            }
        }

        /// <summary>Graba la clave nueva encriptada y renueva su vigencia (Activo), si la actual coincide; null es éxito.</summary>
        private static async Task<string?> GrabarClaveAsync(SabioDbContext.SabioDbContext db, object? fila, string claveActual, string claveNueva)
        {
            string? guardada = fila switch { CuentasModel c => c.Passwd, VendedoresModel v => v.Passwd, UsuariosModel u => u.Url, _ => null };
            if (fila is null || string.IsNullOrEmpty(guardada) || EncriptadorWS.DesEncriptarCadena(guardada) != claveActual)
                return "Usuario o clave actual incorrectos.";
            if (string.IsNullOrEmpty(claveNueva)) return "Falta la clave nueva.";
            string nueva = EncriptadorWS.EncriptarCadena(claveNueva);
            switch (fila)
            {
                case CuentasModel c: c.Passwd = nueva; c.Activo = DateTime.UtcNow; break;
                case VendedoresModel v: v.Passwd = nueva; v.Activo = DateTime.UtcNow; break;
                case UsuariosModel u: u.Url = nueva; u.Activo = DateTime.UtcNow; break;
            }
            await db.SaveChangesAsync();
            return null;
        }
    }
}
