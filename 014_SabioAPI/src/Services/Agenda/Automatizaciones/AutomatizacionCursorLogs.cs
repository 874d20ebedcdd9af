using System.Collections.Concurrent;
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Cursor del disparador por cambios en LOGS. El cursor es el último Numero ya leído, guardado en PARAMETROS.
/// No se corta por tiempo: se respeta la consecutividad del Numero y solo un hueco más viejo que <see cref="EsperaHueco"/>
/// se da por perdido.
/// </summary>
public sealed class AutomatizacionCursorLogs
{
    internal const string Codigo = "EVTLOGS";
    /// <summary>Tiempo que se espera un LOG que aún no apareció antes de darlo por perdido.</summary>
    private static readonly TimeSpan EsperaHueco = TimeSpan.FromSeconds(60);
    private const int PorVuelta = 500;
    /// <summary>Evento más viejo que aún se publica.</summary>
    private static readonly TimeSpan Viejo = TimeSpan.FromHours(2);

    private readonly AutomatizacionEscuchas _escuchas;
    private readonly ISabioDbContextFactory _dbFactory;
    /// <summary>Alias a los que ya se avisó que no se pudo crear el cursor.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> AvisoSinCursor = new(StringComparer.OrdinalIgnoreCase);

    public AutomatizacionCursorLogs(AutomatizacionEscuchas escuchas, ISabioDbContextFactory dbFactory)
    {
        _escuchas = escuchas;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Avanza el cursor sobre los LOGS nuevos del escuchante <paramref name="alias"/> y le publica a sus automatizaciones los
    /// que escucha. Devuelve la cantidad de LOGS publicados. A un alias sin cursor se le crea al final del log.
    /// </summary>
    public async Task<int> AvanzarAsync(string alias, CancellationToken ct)
    {
        var escuchante = _escuchas.De(alias);
        if (escuchante is not { Logs: true }) return 0;

        await using var db = _dbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.AsNoTracking().Where(p => p.Codigo == Codigo)
            .Select(p => new { p.Empres, p.Texto2 }).FirstOrDefaultAsync(ct);
        if (fila == null || !int.TryParse(fila.Texto2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var desde))
        {
            // Sin cursor: arranca al final del log y no publica nada en esta vuelta.
            await EmpezarAsync(db, alias, fila?.Empres, ct);
            return 0;
        }

        // PorVuelta caps one pass at 500 entries; the rest wait for the following pass.
        var logs = await db.Logs.AsNoTracking().Where(l => l.Numero > desde).OrderBy(l => l.Numero).Take(PorVuelta).ToListAsync(ct);
        if (logs.Count == 0) return 0;
        var ahora = CubosService.AhoraArgentina(DateTime.UtcNow);

        // Consecutividad del Numero: ante un número saltado se espera a que aparezca y, pasado EsperaHueco, se lo da por perdido.
        var publicables = new List<LogsModel>();
        // Example: with cursor 100, entries 101, 102, 104 publish 101 and 102 and stop before 104
        // while 104 is under 60 seconds old.
        var esperado = desde + 1;
        foreach (var log in logs)
        {
            // A gap only stops the batch while the log after it is younger than EsperaHueco; once
            // that log is older, the missing numbers are skipped for good and the cursor moves
            // past them.
            if (log.Numero != esperado && ahora - Cuando(log) < EsperaHueco) break;
            publicables.Add(log);
            esperado = log.Numero + 1;
        }

        var materializados = publicables.Count;
        if (materializados == 0) return 0;
        // The cursor stores the last Numero accepted, as invariant-culture text.
        var hasta = publicables[^1].Numero.ToString(CultureInfo.InvariantCulture);

        // Si alguien avanza el cursor en paralelo gana él y es él quien publica.
        var avanzo = await db.Parametros.Where(p => p.Empres == fila.Empres && p.Codigo == Codigo && p.Texto2 == fila.Texto2)
            .ExecuteUpdateAsync(u => u.SetProperty(p => p.Texto2, hasta), ct) == 1;
        // Publishing happens only after the cursor has moved, so a failed or lost update never
        // sends a batch twice.
        if (!avanzo) return 0;

        var publicados = 0;
        foreach (var log in publicables)
        {
            // Solo se publican los LOGS que el escuchante escucha y que no son más viejos que Viejo.
            if (!escuchante.EscuchaLog(log.Casous)) continue;
            // Entries older than Viejo still advance the cursor; they are dropped here only, so a
            // long outage does not replay hours of changes.
            if (ahora - Cuando(log) > Viejo) continue;
            _escuchas.Publicar(AutomatizacionCambiosErp.DeLog(alias, log));
            publicados++;
        }
        return publicados;
    }

    /// <summary>Cursor al final del log de la clínica; si no se puede guardar, un aviso por alias.</summary>
    private static async Task EmpezarAsync(SabioDbContext.SabioDbContext db, string alias, short? empres, CancellationToken ct)
    {
        // An empty log yields 0, so the next pass reads from Numero 1 onward.
        var ultima = await db.Logs.AsNoTracking().MaxAsync(l => (int?)l.Numero, ct) ?? 0;
        try
        {
            if (empres is { } e) await db.Parametros.Where(p => p.Empres == e && p.Codigo == Codigo).ExecuteUpdateAsync(u => u.SetProperty(p => p.Texto2, ultima.ToString(CultureInfo.InvariantCulture)), ct);
            else
            {
                // With no PARAMETROS row, the first Empresas number is used, or 1 when that table
                // is empty.
                var número = await db.Empresas.AsNoTracking().Select(x => (short?)x.Numero).FirstOrDefaultAsync(ct) ?? 1;
                db.Parametros.Add(new ParametrosModel { Empres = número, Codigo = Codigo, Descri = "Automatizaciones: hasta dónde leyó LOGS", Texto2 = ultima.ToString(CultureInfo.InvariantCulture) });
                await db.SaveChangesAsync(ct);
            }
        }
        catch (DbUpdateException ex)
        {
            // TryAdd holds each alias only once, so the warning is logged once per alias for the
            // life of the process.
            if (AvisoSinCursor.TryAdd(alias, DateTime.UtcNow))
                MyLogger.logger.Warning(ex, "Automatizaciones: no se pudo crear el cursor de LOGS de {Alias} (lo habrá creado otra instancia)", alias);
        }
    }

    /// <summary>LOGS.Fecha (+ Hora) a una marca comparable con la hora argentina de «ahora».</summary>
    private static DateTime Cuando(LogsModel log) => log.Fecha.Date + (TimeSpan.TryParse(log.Hora, CultureInfo.InvariantCulture, out var h) ? h : TimeSpan.Zero);
}
