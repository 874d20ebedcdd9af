/*
 * Builds the daily store activity diary for the database chosen by the alias argument. It reads
 * the period's statistics and order errors, keeps only rows with orders, and collects per-account
 * latest values for four event types into shared dictionaries.
 */
using QuataTia.DTOs.TiendaActividad;
using global::SabioDbContext.TiendaActividad;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Archivo diario de la actividad de la tienda.
/// </summary>
public sealed partial class TiendaActividadService
{
    public async Task<ServiceResult<TiendaActividadDiaryDTO>> ObtenerDiarioAsync(
        DateTime desde, DateTime hasta, string? @alias, bool verPrueba, CancellationToken ct)
    {
        var r = new ServiceResult<TiendaActividadDiaryDTO>();
        try
        {
            var (db, _) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, @alias, ct);
            await using (db)
            {
                // Fin bounds the statistics and TopeFin bounds the error and diary range.
                var periodo = TiendaSesionesUtils.Normalizar(desde, hasta);
                var hastaFin = periodo.Fin;
                var topeFin = periodo.TopeFin;
                var stats = await new TiendaActividadServices(db).ObtenerDiarioStatsAsync(periodo.Desde, hastaFin, topeFin, ct);
                var (filtroR, _) = await ObtenerFiltroAsync(db, ct);
                // verPrueba affects only the order errors here. The statistics query receives no
                // filter.
                var (pedDiaryR, pedGlobalR) = await ErroresPedidoAsync(db, alias, periodo.Desde, topeFin, verPrueba, filtroR, ct);

                // Muestra los que están: en SQL solo fs.Pedidos > 0 (no depende de cuenta marcada).
                var visibles = stats.Where(s => s.Pedidos > 0).ToList();

                var cuentasIds = visibles.Where(s => s.Ctacte.HasValue).Select(s => s.Ctacte!.Value).Distinct().ToArray();

                var ultDiary = new Dictionary<int, TiendaEventoDiaryDTO>();
                var ultDatos = new Dictionary<int, Dictionary<string, string>>();
                var ultJson = new Dictionary<(int Cuenta, string Tipo), (int Cant, decimal Importe)>();

                var s = new TiendaActividadServices(db);
                // ultDiary and ultDatos are keyed by account only, so COMPRA_CANCELADA, processed
                // last, wins for accounts that have it. ultJson keeps each type separately.
                foreach (var tipo in new[] { "PEDIDO", "PEDIDO_RECHAZADO", "COMPRA_GUARDADA", "COMPRA_CANCELADA" })
                {
                    (await s.ObtenerUltimosEventosAsync(tipo, cuentasIds))
                        .ToList()
                        .ForEach(g => ultDiary[g.Key] = new TiendaEventoDiaryDTO(g.Key, g.Cant, g.Importe));

                    (await s.ObtenerUltimosDatosTipoAsync(tipo, cuentasIds))
                        .ToList()
                        .ForEach(g => ultDatos[g.Key] = g.Datos);

                    (await s.ObtenerUltimosCantidadImporteAsync(tipo, cuentasIds))
                        .ToList().ForEach(g => ultJson[(g.Cuenta, tipo)] = (g.Cant, g.Importe));
                }

                // Rows for which ADiary returns null are dropped.
                var visiblesDiary = visibles.Select(s => SesionesDiaryMap.ADiary(s, periodo.Desde, topeFin))
                    .Where(d => d is not null).ToList()!;

                r.Result = new TiendaActividadDiaryDTO(visiblesDiary, ultDiary, ultDatos, ultJson, pedDiaryR, pedGlobalR);
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.ObtenerDiarioAsync", ex);
        }
        return r;
    }
}
