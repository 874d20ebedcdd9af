using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para Tarjetas de Crédito - Liquidación
    /// Portado de IprtsSgbd/Procs/detalle_tar.prg de Visual FoxPro
    /// </summary>
    public interface ITarjetasLiquidacionService
    {
        /// <summary>
        /// Obtiene cupones pendientes de liquidar (TLFUTURO)
        /// Portado de detalle_tar.prg para tipo=1
        /// </summary>
        Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesPendientesAsync(
            SabioDbContext.SabioDbContext db,
            CuponesLiquidacionFiltrosDTO filtros,
            bool soloReales = true);

        /// <summary>
        /// Obtiene cupones ya liquidados por asiento (TLFLIQUIDADOS)
        /// Portado de detalle_tar.prg para tipo=2
        /// </summary>
        Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesLiquidadosAsync(
            SabioDbContext.SabioDbContext db,
            int asiento);

        /// <summary>
        /// Obtiene las marcas de tarjeta para dropdown
        /// </summary>
        Task<List<MarcaTarjetaItemDTO>> ObtenerMarcasTarjetaAsync(
            SabioDbContext.SabioDbContext db);

        /// <summary>
        /// Consulta tarjetas con filtros (TLFCUPONES_R / TLFCUPONES_T)
        /// Portado de consultaTarjetas.prg
        /// </summary>
        Task<ConsultaTarjetasResponseDTO> ConsultarTarjetasAsync(
            SabioDbContext.SabioDbContext db,
            ConsultaTarjetasFiltrosDTO filtros,
            bool soloReales = true);

        /// <summary>
        /// Obtiene los movimientos asociados a un cupón (MOV_TARJETA)
        /// Portado de movtar.prg
        /// </summary>
        Task<List<MovimientoCuponTarjetaDTO>> ObtenerMovimientosCuponAsync(
            SabioDbContext.SabioDbContext db,
            int numint);

        /// <summary>
        /// Elimina un movimiento de cupón de tarjeta (MOV_TARJETA)
        /// Portado de movtar.prg botEliminar
        /// </summary>
        Task<ResponseModelDTO> EliminarMovimientoCuponAsync(
            SabioDbContext.SabioDbContext db,
            int numint,
            int asient,
            short reglon);

        /// <summary>
        /// Modifica datos de un cupón (TARJETAS)
        /// Portado de modcupon.prg botAceptar
        /// </summary>
        Task<ResponseModelDTO> ModificarCuponAsync(
            SabioDbContext.SabioDbContext db,
            CuponModificarRequestDTO request);
    }
}
