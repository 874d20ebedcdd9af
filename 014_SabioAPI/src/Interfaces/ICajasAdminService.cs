using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>Cajas de medios de cobro/pago (tabla Cajas, PK Numero) por alias.</summary>
public interface ICajasAdminService
{
    /// <summary>
    /// Lists the payment and collection boxes for the given alias.
    /// </summary>
    Task<List<CajaListDTO>> ListarAsync(string alias, CancellationToken cancellationToken = default);
    Task<CajaOpResultDTO> CrearAsync(CajaSaveDTO dto, CancellationToken cancellationToken = default);
    Task<CajaOpResultDTO> ModificarAsync(CajaSaveDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// The key is the short Numero, the primary key of Cajas.
    /// </summary>
    Task<CajaOpResultDTO> EliminarAsync(short numero, CancellationToken cancellationToken = default);
}
