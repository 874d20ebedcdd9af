/*
 * A single asynchronous read of the barcode configuration, with no arguments.
 */
using QuataTia.DTOs.ConfigCodigosBarra;

namespace SabioAPI.Interfaces;

public interface IBarcodesConfigService
{
    Task<ObtenerConfigCodigosBarraResponseDTO> ObtenerConfigDeCodBarAsync();
}
