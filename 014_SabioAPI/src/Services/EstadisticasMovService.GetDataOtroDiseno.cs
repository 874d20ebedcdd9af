/*
 * Loads movement rows dated within the requested range and replaces nullable columns with empty
 * strings or zero. It then passes them to EstadisticasMovAggregator with the client filters and
 * the credit-note flag, and wraps the aggregated items and totals in a response.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
{
    public async Task<EstadisticasMovConsultaResponseDTO> GetDataAsync(EstadisticasMovConsultaRequestDTO request)
    {
        var desde = request.FechaDesde();
        var hasta = request.FechaHasta();
        // Excluded codes are trimmed and uppercased, and blank entries are dropped, so " ab1 "
        // becomes "AB1". Included codes are passed on as received.
        string[] excluidos = [.. request.CodigosClienteExcluidos
            .Select(c => c.Trim().ToUpper())
            .Where(c => !string.IsNullOrWhiteSpace(c))];

        using var context = new SabioDbContext.SabioDbContext();

        // Both date bounds are inclusive, and the filter runs in the database before rows are
        // loaded into memory.
        var projections = await context.Movimientos
            .Where(m => m.FechaMov >= desde && m.FechaMov <= hasta)
            .Select(m => new MovProjection(
                m.FechaMov,
                m.Cliente ?? "",
                m.ClienteNombre ?? "",
                m.Agente ?? "",
                m.AgenteNombre ?? "",
                m.Tipo ?? "",
                m.Codigo ?? "",
                m.Descripcion ?? "",
                m.CantidadMov ?? 0m,
                m.TotalPreciosRefMov ?? 0m,
                m.TotalPrecioMov ?? 0m,
                m.Origen ?? ""))
            .ToListAsync();

        var resultado = EstadisticasMovAggregator.Agregar(projections, excluidos, request.CodigosClienteIncluidos, request.RestarNotasCredito);

        // RowsAffected counts aggregated items, not the raw movement rows loaded.
        return new EstadisticasMovConsultaResponseDTO(
            ExecutionTime: DateTime.UtcNow,
            RowsAffected: resultado.Items.Count,
            Message: $"Se encontraron {resultado.Items.Count} artículo(s) {(request.RestarNotasCredito ? "(notas de crédito restadas) " : "")}en SCSMOV para el período {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}.",
            Items: resultado.Items,
            TotalColumns: resultado.TotalColumns,
            TotalCantidad: resultado.TotalCantidad);
    }
}
