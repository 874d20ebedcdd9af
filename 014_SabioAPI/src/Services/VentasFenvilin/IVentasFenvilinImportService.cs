/*
 * Runs one import pass configured by a scheduled-job item, returning its result DTO.
 */
using Comunes.Models;
using QuataTia.DTOs.VentasFenvilin;

namespace SabioAPI.Services.VentasFenvilin;

public interface IVentasFenvilinImportService
{
    Task<VentasFenvilinImportResultDTO> ImportarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken);
}
