using QuataTia.DTOs.Faenas.Comunes;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura del contexto operativo de Faenas: perfil del usuario
    /// actual (sucursal, vendedor, paths, permisos) y catálogos ligeros
    /// (artículos de hacienda, tipos de faena, maquinistas). Fuente común para
    /// los filtros por sucursal/vendedor de las pantallas de Faenas.
    /// </summary>
    public interface IFaenasContextoService
    {
        /// <summary>
        /// Resuelve el usuario actual desde USUARIOSSIS, su perfil en USUAUTOR
        /// (sucursal y vendedor), parámetros regionales y tablas derivadas
        /// (DEPOSITOS, VENDEDORES). El IDUSUARIO sale del JWT via ISabioUsuarioContextoService,
        /// no del frontend.
        /// </summary>
        Task<FaenaContextoUsuarioDTO> ObtenerContextoAsync();

        /// <summary>
        /// Lookups agrupados para los selectores de las pantallas de Faenas:
        /// artículos HAC, tipos de despostada, maquinistas, expreses, días. El bloque `Contexto`
        /// viene embebido en la respuesta.
        /// </summary>
        Task<FaenasLookupsResponseDTO> ObtenerLookupsAsync();

        /// <summary>
        /// Resuelve el depósito a usar en un SP de Faenas a partir del origen de limitación explícito
        /// (SUCU|DEPO de la sucursal activa). Cada llamada resuelve la sucursal según la solicitación
        /// del request: <c>depositoSolicitado &gt; 0</c> devuelve ese depósito; <c>0</c> devuelve
        /// null (caller manda NULL al SP → SP aplica su default desde USUAUTOR por usuario).
        ///
        /// <b>Diferencia con VFP</b>: VFP usa globales mutables (<c>changecatalogo.xSUCURSAL</c>/
        /// <c>xDEPOSIT</c>) que el catálogo "Cambio de sucursal" reasigna — el global le llega al
        /// SP. El backend, en cambio, resuelve el depósito default desde USUAUTOR por usuario
        /// dentro del SP, ignorando el contexto activo. Para soportar multi-depósito
        /// (un usuario con varios depósitos) la limitación se decide <i>en el call-site</i> y se
        /// le pasa explícito al helper <see cref="SesionSucursal.AplicarLimitacion"/>.
        /// </summary>
        Task<short?> ResolverSucursalAsync(short depositoSolicitado);
    }
}
