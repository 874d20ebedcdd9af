using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.ComprobantesCon;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Con qué se puede cobrar de contado una venta del comprobante en la empresa del usuario: la configuración
/// del comprobante y su autoasiento, como lo decide <see cref="ComprobantesContablesService.ObtenerMediosContadoVentaAsync"/>.
/// </summary>
public class VenComContadoService(ISabioDbContextFactory dbFactory, IHttpContextAccessor http, ISistemaConfigService sistemaConfig) : IVenComContadoService
{
    public async Task<VenComMediosContadoDTO> ObtenerMediosContadoAsync(string codigoComprobante)
    {
        // Sin la empresa en los claims no se abre ninguna base: no admite nada de contado.
        string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(http.HttpContext);
        if (string.IsNullOrEmpty(alias)) return new VenComMediosContadoDTO();
        var config = await sistemaConfig.GetConfigComprobanteContableAsync(alias, codigoComprobante);
        await using var db = dbFactory.CreateDbContext(alias);
        return await ComprobantesContablesService.ObtenerMediosContadoVentaAsync(db, codigoComprobante, config);
    }
}
