/*
 * Weighing operations: config and search lookups, works and deliveries by account, pending
 * weighings, and steps that record tare, gross, a linked remittance and an audit of manual
 * entries. GrabarTaraAsync takes no numint, while the gross and link steps take one.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Balanza;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.Domain;

public interface IBalanzaService
{
    Task<BalanzaConfigResponse> ObtenerConfigAsync();
    /// <summary>
    /// id is optional and defaults to zero, so callers may pass only entidad, texto and padre.
    /// </summary>
    Task<BalanzaBuscarResponse> BuscarAsync(string entidad, string texto, int padre, int id = 0);
    Task<BalanzaObrasResponse> ObtenerObrasAsync(int cuenta);
    Task<EntregaObraResponse> ObtenerEntregaObraAsync(int obra, int cuenta);
    Task<PesajesPendientesResponse> ObtenerPendientesAsync();
    Task<PesajeResponse> ObtenerPesajeAsync(int numint);
    Task<GrabarPesajeResponse> GrabarTaraAsync(GrabarTaraRequest request);
    Task<GrabarPesajeResponse> GrabarBrutoAsync(int numint, GrabarBrutoRequest request);
    Task<GrabarPesajeResponse> VincularRemitoAsync(int numint, VincularRemitoRequest request);
    Task<GrabarPesajeResponse> AuditarCargaManualAsync(AuditoriaPesajeManualRequest request);
}
