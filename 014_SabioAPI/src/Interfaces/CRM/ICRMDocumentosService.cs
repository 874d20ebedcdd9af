using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>Lectura de documentacion y accesos remotos de las cuentas.</summary>
public interface ICRMDocumentosService
{
    Task<List<CrmDocumentoResumenDTO>> ListarPorCuentaAsync(int cuenta);
    /// <summary>
    /// Takes both the document number and the account, so the document is looked up inside that
    /// account. Null when there is none.
    /// </summary>
    Task<CrmDocumentoDetalleDTO?> ObtenerDetalleAsync(int numero, int cuenta);
    Task<List<AccesoRemotoDTO>> ObtenerAccesosRemotosAsync(int cuenta);
}
