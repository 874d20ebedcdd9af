using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>
/// Hoja de comprobante en borrador de la carga de facturas.
/// </summary>
public interface IHojaBorradorVenComService
{
    /// <summary>Arma la hoja desde la propuesta y la factura editada.</summary>
    Task<CargaFacturaHojaDTO> ArmarAsync(string idPropuesta, CargaFacturaPreviewDTO factura);
    /// <summary>
    /// que selects what to search and texto is the text searched for.
    /// </summary>
    Task<CargaFacturaHojaBusquedaDTO> BuscarAsync(CargaFacturaPreviewDTO factura, string que, string texto);
    /// <summary>
    /// Takes the same proposal id and invoice as ArmarAsync, plus the change to apply to the sheet.
    /// </summary>
    Task<CargaFacturaHojaCambioResponse> CambiarAsync(string idPropuesta, CargaFacturaPreviewDTO factura, CargaFacturaHojaCambioRequest cambio);
}
