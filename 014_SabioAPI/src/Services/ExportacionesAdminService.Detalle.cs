using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    // El detalle de ObtenerDetalleAsync con el alias que pasa quien llama (como ExcelDeInformeAsync).
    public async Task<ExportacionDetalleDTO?> DetalleAsync(string alias, int numero, CancellationToken ct = default)
    {
        _aliasExplicito = alias.ToLower();
        return await ObtenerDetalleAsync(numero);
    }
}
