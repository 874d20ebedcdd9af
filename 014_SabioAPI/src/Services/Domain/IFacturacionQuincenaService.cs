using QuataTia.DTOs.FacturacionQuincena;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Fortnightly billing. The lookups, query, detail, billing, preview and progress calls all belong
/// to one screen.
/// </summary>
public interface IFacturacionQuincenaService
{
    /// <summary>Combos de filtros.</summary>
    Task<FacturacionQuincenaLookupsResponse> ObtenerLookupsAsync();

    /// <summary>Grilla de la facturación según el filtro.</summary>
    Task<FacturacionQuincenaConsultaResponse> ConsultarAsync(FacturacionQuincenaConsultaDTO filtro);

    /// <summary>Detalle del comprobante seleccionado.</summary>
    Task<FacturacionQuincenaDetalleResponse> ConsultarDetalleAsync(FacturacionQuincenaDetalleDTO filtro);

    /// <summary>Factura un comprobante o el lote completo.</summary>
    Task<FacturacionQuincenaFacturarResponse> FacturarAsync(FacturacionQuincenaFacturarDTO pedido);

    /// <summary>
    /// Takes the same DTO as FacturarAsync, so the preview is built from exactly the request that
    /// would be billed.
    /// </summary>
    Task<FacturacionQuincenaVistaPreviaResponse> PrevisualizarAsync(FacturacionQuincenaFacturarDTO pedido);

    /// <summary>
    /// Synchronous and without parameters: it returns the current billing progress without a query.
    /// </summary>
    FacturacionQuincenaProgresoResponse ObtenerProgreso();
}
