using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Resuelve hasta que cuenta llega la sesion del usuario logueado segun su tipo de usuario:
    /// el cliente y el proveedor llegan solo a su propia cuenta, el vendedor a las cuentas que
    /// atiende y el interno a todas.
    /// </summary>
    public class AlcanceCuentaService : ServiceErrorBase, IAlcanceCuentaService
    {
        IHttpContextAccessor _httpContextAccessor;

        ISabioDbContextFactory _sabioDbContextFactory;

        public AlcanceCuentaService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        private string? Claim(string tipo)
        {
            return _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == tipo)?.Value;
        }

        private int? TipoUsuarioActual()
        {
            return int.TryParse(Claim("TipoUsuario"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tipo) ? tipo : null;
        }

        /// <summary>
        /// Null means the user is not bound to a single account; 0 means client or provider whose
        /// UserId claim did not parse, which never matches any account.
        /// </summary>
        public int? CuentaPropia()
        {
            int? tipo = TipoUsuarioActual();
            // Cliente o proveedor.
            bool soloLaPropia = tipo == 1 || tipo == 3;
            if (!soloLaPropia)
            {
                return null;
            }

            return int.TryParse(Claim("UserId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int userId) ? userId : 0;
        }

        /// <summary>
        /// Vendor number comes from the UserId claim; a claim that does not fit a short yields 0,
        /// which PuedeVerCuentaAsync treats as no access.
        /// </summary>
        public short? VendedorLogueado()
        {
            if (TipoUsuarioActual() != 2)
            {
                return null;
            }

            return short.TryParse(Claim("UserId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out short vendedor) ? vendedor : (short)0;
        }

        public async Task<bool> PuedeVerCuentaAsync(int cuenta, CancellationToken cancellationToken = default)
        {
            int? tipo = TipoUsuarioActual();
            // A missing or unparsable TipoUsuario claim gives null, not 0, so it falls through to
            // the narrower checks and ends in false.
            if (tipo == 0)
            {
                // El interno ve todas las cuentas.
                return true;
            }

            int? propia = CuentaPropia();
            if (propia.HasValue)
            {
                return propia.Value > 0 && propia.Value == cuenta;
            }

            short? vendedor = VendedorLogueado();
            if (!vendedor.HasValue || vendedor.Value <= 0 || cuenta <= 0)
            {
                return false;
            }

            // The alias is lowercased before choosing the tenant database, matching how
            // ApiUseCaseAuthorization reads it.
            string? alias = Claim("Alias")?.ToLowerInvariant();
            if (string.IsNullOrEmpty(alias))
            {
                return false;
            }

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            // Al atender a un cliente o a un proveedor la vendedora lo ve, en cualquiera de los dos.
            var atendida = await db.Cuentas.AsNoTracking().AnyAsync(c => c.Numint == cuenta && c.Vended == vendedor.Value, cancellationToken);

            return atendida;
        }
    }
}
