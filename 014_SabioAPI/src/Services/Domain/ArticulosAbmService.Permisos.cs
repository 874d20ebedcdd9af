using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>
        /// Permisos efectivos del caso de uso (como los demás métodos, por ResolverPermisoAsync): modificar
        /// con MODI; cambiar imágenes con PONEIMAGEN, ALTA o MODI (el aviso de ImagenesMinimalController).
        /// Sin empresa o con error, Success queda false y los llamadores lo toman como sin permiso.
        /// </summary>
        public async Task<ArticuloABMConfigDTO> ObtenerConfigAsync(string useCaseCodigo = null)
        {
            var config = new ArticuloABMConfigDTO { UseCaseCodigo = ResolverUseCase(useCaseCodigo) };
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                config.Error = "No se pudo identificar la empresa.";
                return config;
            }
            try
            {
                config.PuedeModificar = await _sistemaConfig.TienePermisoAsync(alias, await ResolverPermisoAsync(alias, "MODI", useCaseCodigo));
                config.PuedeImagenes = config.PuedeModificar
                    || await _sistemaConfig.TienePermisoAsync(alias, "PONEIMAGEN")
                    || await _sistemaConfig.TienePermisoAsync(alias, await ResolverPermisoAsync(alias, "ALTA", useCaseCodigo));
                config.Success = true;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "ArticulosAbmService.ObtenerConfigAsync");
                config.Error = "No se pudo leer la configuración del ABM de artículos: " + MensajeRaiz(ex);
            }
            return config;
        }

        /// <summary>
        /// null si el usuario puede dar de alta artículos (permiso ALTA del caso de uso); si no, el
        /// mensaje para el llamador.
        /// </summary>
        public async Task<string> SinPermisoAltaAsync()
        {
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
                return "No se pudo identificar la empresa.";
            var permiso = await ResolverPermisoAsync(alias, "ALTA", null);
            return await _sistemaConfig.TienePermisoAsync(alias, permiso)
                ? null
                : $"Su usuario no tiene permiso para dar de alta artículos ({permiso}).";
        }

        /// <summary>
        /// El listado ABM en PDF (ArticulosListadoPdfBuilder); null sin empresa o sin el permiso de
        /// impresión del caso de uso (prefijo IMPR, como IMPRCONCIL).
        /// </summary>
        public async Task<byte[]> ImprimirListadoAsync(ArticuloABMImprimirRequestDTO request)
        {
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
                return null;
            var permiso = await ResolverPermisoAsync(alias, "IMPR", null);
            if (!await _sistemaConfig.TienePermisoAsync(alias, permiso))
                return null;
            var filas = await _articulosService.ObtenerArticulosABMParaImprimirAsync(new ArticulosABMFiltrosDTO());
            var usuario = UsuarioNombre();
            return ArticulosListadoPdfBuilder.Generar(filas, string.Empty, string.IsNullOrWhiteSpace(usuario) ? string.Empty : $"Usuario: {usuario}");
        }
    
        /// <summary>
        /// Una tanda de la planilla, grabada con AltaArticulosLoteAsync con el permiso de precios, el
        /// bloqueo BLOQARTICU y los permisos de alta/modificación del caso de uso como rótulo del log.
        /// El permiso de alta lo pide antes el llamador (SinPermisoAltaAsync).
        /// </summary>
        public async Task<LoteResultado> GrabarTandaAsync(IReadOnlyList<ArticuloLoteFila> filas, LoteEstado estado,
            CancellationToken cancellationToken = default)
        {
            var resultado = new LoteResultado();
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                resultado.Error = "No se pudo identificar la empresa.";
                return resultado;
            }
            if (filas.Count == 0)
                return resultado;
            try
            {
                var permisoAlta = await ResolverPermisoAsync(alias, "ALTA", null);
                var permisoModi = await ResolverPermisoAsync(alias, "MODI", null);
                var puedePrecios = await _sistemaConfig.TienePermisoAsync(alias, PermisoPrecios);
                await using var db = _dbFactory.CreateDbContext(alias);
                resultado = await AltaArticulosLoteAsync(db, filas, estado, puedePrecios, await LeerBloqueoAsync(alias),
                    permisoAlta, permisoModi, alias, TryGetUsuari(), cancellationToken);
                await InvalidarListadoAsync(alias);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "ArticulosAbmService.GrabarTandaAsync");
                resultado.Grabados.Clear();
                resultado.Error = "No se pudo grabar la tanda de artículos: " + MensajeRaiz(ex);
            }
            return resultado;
        }
    }
}
