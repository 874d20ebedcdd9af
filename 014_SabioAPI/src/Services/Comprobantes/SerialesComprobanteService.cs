/*
 * resolves serial numbers for vouchers per tenant, where the tenant alias comes from the "Alias"
 * claim of the current request's user, lowercased. Each call opens its own database context for
 * that alias and hands the work to SerialesComprobanteHelper. A lookup first loads the voucher's
 * configuration and only queries the database when that voucher uses serial numbers.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Comprobantes;

// implementación de ISerialesComprobanteService · ver el contrato para los detalles de lo que hace
public class SerialesComprobanteService : ServiceErrorBase, ISerialesComprobanteService
{
    ISabioDbContextFactory _sabioDbContextFactory;
    ISistemaConfigService _sistemaConfigService;
    IHttpContextAccessor _httpContextAccessor;

    public SerialesComprobanteService(ISabioDbContextFactory sabioDbContextFactory
        , ISistemaConfigService sistemaConfigService
        , IHttpContextAccessor httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _httpContextAccessor = httpContextAccessor;
    }

    // el alias (cliente) sale del JWT · nunca lo manda el cliente del lado browser
    private string Alias => _httpContextAccessor.HttpContext?.User?
        .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

    public async Task<List<SerialDisponibleDTO>> DisponiblesAsync(string codart, short deposito)
    {
        var alias = Alias;
        // without a tenant or an article code, an empty list is returned and no database is
        // opened.
        if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(codart))
            return new List<SerialDisponibleDTO>();
        try
        {
            // the helper's task is awaited inside the await using scope, so the context is
            // disposed only after the query finishes.
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            return await SerialesComprobanteHelper.DisponiblesAsync(db, codart, deposito);
        }
        catch (Exception e)
        {
            MyLogger.logger.Error(e, "SerialesComprobanteService.DisponiblesAsync: {Codart}/{Deposito}", codart, deposito);
            // errors are logged with the article and depot, then rethrown to the caller.
            throw;
        }
    }

    public async Task<SerialEscaneadoDTO> BuscarAsync(string texto, string codigoComprobante,
        bool contable, string? codart)
    {
        var alias = Alias;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(texto)
            || string.IsNullOrWhiteSpace(codigoComprobante))
            return new SerialEscaneadoDTO();
        try
        {
            // the contable flag picks which configuration source to read for the same voucher
            // code.
            ComprobanteConfigDTO config = contable
                ? await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, codigoComprobante)
                : await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigoComprobante);
            if (!config.ConNrosSerie)
                return new SerialEscaneadoDTO();

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            return await SerialesComprobanteHelper.BuscarAsync(db, texto, config, codart);
        }
        catch (Exception e)
        {
            MyLogger.logger.Error(e, "SerialesComprobanteService.BuscarAsync: {Compro} {Texto}", codigoComprobante, texto);
            // unlike DisponiblesAsync, a failure is not rethrown but returned as a DTO with a
            // user-facing Error message.
            return new SerialEscaneadoDTO { Error = "No se pudo buscar el número de serie. Probá de nuevo." };
        }
    }
}
