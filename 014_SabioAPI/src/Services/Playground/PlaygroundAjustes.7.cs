using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundAjustes
{
    // Corre las FECHAS de un modelo Playground: los comprobantes y los parámetros de período
    // (FECASIENTO, FECIVA) se mueven por el hueco que hay entre la fecha más reciente de
    // Movcontables y AYER, de modo que el último comprobante quede justo de ayer.
    public async Task<string> AlinearAhoraAsync(string alias, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // Only dates up to 31 days past today count, so farther-future entries don't cap the
        // shift. With no rows, the nullable max comes back null.
        var quedo = await db.Movcontables
            .Where(m => m.Fecha <= DateTime.Today.AddDays(31))
            .MaxAsync(m => (DateTime?)m.Fecha, ct);
        if (!quedo.HasValue)
            return "No tiene comprobantes: no hay fechas que correr.";
        // Time of day is dropped. Example: today is the 10th and the newest entry is the 1st, so
        // yesterday (the 9th) minus the 1st gives 8 days.
        var dias = (int)(DateTime.Today.AddDays(-1) - quedo.Value.Date).TotalDays;
        // The shift only moves forward. If the newest entry is already yesterday or later, nothing
        // changes.
        if (dias <= 0)
            return "Las fechas ya están al día.";
        // Parámetros de período a correr.
        var periodos = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == "FECASIENTO" || p.Codigo == "FECIVA")
            .Select(p => new { p.Empres, p.Codigo, p.Fecha1, p.Fecha2 })
            .ToListAsync(ct);
        // A retry reruns the whole lambda, but dias and periodos were computed outside it, so a
        // retry applies the same shift.
        var strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            // Las transacciones viajan por CONEXIÓN: se crean EN el
            // lambda (la reintentable), no afuera de ExecuteAsync.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // The interpolated values become parameters. In PostgreSQL, date plus integer adds
            // days. Every row is shifted, with no company filter.
            _ = await db.Database.ExecuteSqlAsync(
                $"UPDATE movcontables SET m_fecha=m_fecha + CAST({dias} AS INTEGER), m_fecdoc=m_fecdoc + CAST({dias} AS INTEGER), m_feccom=m_feccom + CAST({dias} AS INTEGER), m_fecvenc=m_fecvenc + CAST({dias} AS INTEGER)", ct);
            _ = await db.Database.ExecuteSqlAsync(
                $"UPDATE movivas SET fi_fecha=fi_fecha + CAST({dias} AS INTEGER), fiva2=fiva2 + CAST({dias} AS INTEGER), fi_feccom=fi_feccom + CAST({dias} AS INTEGER), fi_fecvenc=fi_fecvenc + CAST({dias} AS INTEGER)", ct);
            foreach (var item in periodos)
            {
                // Null dates stay null.
                var p1 = item.Fecha1.HasValue ? item.Fecha1.Value.AddDays(dias) : (DateTime?)null;
                var p2 = item.Fecha2.HasValue ? item.Fecha2.Value.AddDays(dias) : (DateTime?)null;
                _ = await db.Database.ExecuteSqlAsync(
                    $"UPDATE parametros SET fecha1=CAST({FechaSql(p1)} AS DATE), fecha2=CAST({FechaSql(p2)} AS DATE) WHERE empres={item.Empres} AND codigo={item.Codigo}", ct);
            }
            // If any update throws, nothing is committed and disposing the transaction rolls it
            // back.
            await tx.CommitAsync(ct);
        });
        return $"Se corrieron las fechas {dias} días: el último comprobante quedó de ayer.";
    }

    /// <summary>Una fecha de período como texto para el CAST a DATE del UPDATE (null queda null).</summary>
    private static string? FechaSql(DateTime? fecha) => fecha?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
