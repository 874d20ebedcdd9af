using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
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
    }
}
