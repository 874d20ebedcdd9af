using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Entrada de los comprobantes de venta: junta la configuración (SistemaConfigService), el cálculo de
    /// artículos NoCon (ComprobantesNoContablesService), los seriales (SerialesComprobanteService) y los
    /// talonarios (ComprobanteLetraTalonarioHelper) de la empresa del usuario.
    /// </summary>
    public class VenComService : IVenComService
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _http;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly IComprobantesNoContablesService _noContables;
        private readonly ISerialesComprobanteService _seriales;

        public VenComService(ISabioDbContextFactory dbFactory, IHttpContextAccessor http, ISistemaConfigService sistemaConfig,
            IComprobantesNoContablesService noContables, ISerialesComprobanteService seriales)
        {
            _dbFactory = dbFactory;
            _http = http;
            _sistemaConfig = sistemaConfig;
            _noContables = noContables;
            _seriales = seriales;
        }

        private string Alias => ApiUseCaseAuthorization.GetAliasFromClaims(_http.HttpContext) ?? string.Empty;

        /// <summary>Null si el comprobante no existe en la empresa (código recortado, o en mayúsculas).</summary>
        public async Task<ComprobanteConfigDTO?> GetConfigAsync(string codigoComprobante)
        {
            string alias = Alias;
            string codigo = (codigoComprobante ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(alias) || codigo.Length == 0) return null;
            var comprobantes = await _sistemaConfig.GetComprobantesAsync(alias);
            if (!comprobantes.ContainsKey(codigo) && !comprobantes.ContainsKey(codigo.ToUpperInvariant())) return null;
            return await _sistemaConfig.GetConfigComprobanteContableAsync(alias, codigo);
        }

        public Task<CalcularArticuloResponse> CalcularArticuloAsync(CalcularArticuloRequest request)
            => _noContables.CalcularArticuloEnComprobanteAsync(request);

        public Task<List<SerialDisponibleDTO>> ObtenerSerialesDisponiblesAsync(string codart, short deposito)
            => _seriales.DisponiblesAsync(codart, deposito);

        /// <summary>
        /// La letra que corresponde a la cuenta, los talonarios del comprobante con esa letra y el sugerido
        /// (punto de venta del usuario, su depósito, el TALXDEF del comprobante o el primero).
        /// </summary>
        public async Task<TalonariosVenComResponse> ObtenerTalonariosAsync(string codigoComprobante, int nroCuenta, int titular = 0)
        {
            var r = new TalonariosVenComResponse();
            ComprobanteConfigDTO? config = await GetConfigAsync(codigoComprobante);
            if (config == null) return r;
            string codigo = codigoComprobante.Trim();
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
            r.Letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, codigo, config.Tipo, nroCuenta);
            var candidatos = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, codigo, r.Letra, false);
            short.TryParse(_http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out short numero);
            var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Numero == numero)
                .Select(u => new { u.Ptovta, u.Deposi }).FirstOrDefaultAsync();
            r.TalonarioSugerido = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
                db, candidatos, usuario?.Ptovta ?? 0, usuario?.Deposi ?? 0, config.TalonarioPorDefecto, esContable: true);
            r.Talonarios = candidatos
                .Select(t => new TalonarioOpcionDTO { Numero = t.Numero, Nombre = t.Nombre, Letra = t.Letra, Boca = t.Boca })
                .ToList();
            return r;
        }

        /// <summary>
        /// Las localidades de LOCALIDADES con su provincia, por nombre: la localidad de entrega (LOCENT) del
        /// comprobante es una de ellas, y su provincia decide las percepciones por jurisdicción.
        /// </summary>
        public async Task<List<LocalidadEntregaDTO>> ObtenerLocalidadesEntregaAsync()
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
            return await db.Localidades.AsNoTracking()
                .OrderBy(l => l.Nombre)
                .Select(l => new LocalidadEntregaDTO
                {
                    Numero = l.Numero,
                    Nombre = l.Nombre.Trim(),
                    CodigoPostal = l.Codpos,
                    Provincia = l.Provin,
                    ProvinciaNombre = db.Provincias.Where(p => p.Numero == l.Provin).Select(p => p.Nombre).FirstOrDefault(),
                })
                .ToListAsync();
        }
    }
}
