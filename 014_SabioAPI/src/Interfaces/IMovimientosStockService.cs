using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>Comprobantes de stock para la pantalla "Movimientos de mercadería".</summary>
public interface IMovimientosStockService
{
    /// <summary>Configuración de presentación del comprobante.</summary>
    Task<ComprobanteStockConfigDTO> ObtenerConfigAsync(string codigoComprobante);

    /// <summary>Los talonarios vigentes para el comprobante, opcionalmente por letra.</summary>
    Task<List<MovStockTalonarioDTO>> ObtenerTalonariosAsync(string codigoComprobante, string? letra = null);

    /// <summary>Datos del movimiento ya grabado, por NROINT. Solo lectura.</summary>
    Task<MovStockGrabadoDTO?> ObtenerPorNrointAsync(int nroint);

    /// <summary>Próximo número de comprobante para el comprobante y talonario.</summary>
    Task<MovStockProximoNroDTO> ObtenerProximoNroAsync(string codigoComprobante, short talonario);

    /// <summary>Consulta de movimientos para la pantalla "Movimientos de mercadería".</summary>
    Task<MovStockConsultaResponseDTO> ConsultarAsync(MovStockConsultaFiltrosDTO filtros);

    /// <summary>Graba un movimiento de stock.</summary>
    Task<GrabarMovStockResponse> GrabarAsync(GrabarMovStockRequest request);
}
