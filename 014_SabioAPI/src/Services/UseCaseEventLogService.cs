/*
 * Writes audit rows into the LOGS table for use-case events. Each entry point resolves a use-case
 * code, either from the request header or from an argument, and cuts it to 10 characters. It then
 * makes sure a matching USECASE row exists, takes the row key from the PK sequence service, and
 * fills the origin machine and user from BuhoEquipoCabecera headers or from the API host. The
 * single-entry methods save at once and silently skip logging when no code or use case is
 * available. The batch method only adds rows to the context's change tracker, so a later save by
 * the caller writes them, and it throws instead of skipping.
 */
using System.Net;
using System.Security.Principal;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.BuhoV2;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Inserta filas en LOGS usando PK de PKSEQUEN y la transacción EF del request.
/// </summary>
public class UseCaseEventLogService : IUseCaseEventLogService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IPkSequenceService _pkSequenceService;

    public UseCaseEventLogService(
        IHttpContextAccessor httpContextAccessor,
        IPkSequenceService pkSequenceService)
    {
        _httpContextAccessor = httpContextAccessor;
        _pkSequenceService = pkSequenceService;
    }

    /// <summary>
    /// The code comes only from the request header; a missing or blank header gives null, and the
    /// core method then writes nothing.
    /// </summary>
    public Task AppendLogForCurrentRequestAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string obsolmedorn,
        int? pknume = null,
        string? pktext = null,
        CancellationToken cancellationToken = default)
    {
        var headerCode = UseCaseHeaderReader.GetEffectiveUseCaseCode(_httpContextAccessor.HttpContext);
        var casous = NormalizeCasous(headerCode);
        return AppendLogCoreAsync(db, usuari, casous, obsolmedorn, pknume, pktext, cancellationToken);
    }

    public Task AppendLogWithUseCaseCodeAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string useCaseCode,
        string obsolmedorn,
        int? pknume = null,
        string? pktext = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike the header-based method, a blank explicit code is a caller error rather than a
        // silent skip.
        if (string.IsNullOrWhiteSpace(useCaseCode))
        {
            throw new ArgumentException("Código de caso de uso requerido.", nameof(useCaseCode));
        }

        var casous = NormalizeCasous(useCaseCode);
        return AppendLogCoreAsync(db, usuari, casous, obsolmedorn, pknume, pktext, cancellationToken);
    }

    public async Task AgregarPendientesAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string useCaseCode,
        IReadOnlyList<LogAuditoriaFila> filas,
        CancellationToken cancellationToken = default)
    {
        if (filas.Count == 0)
        {
            return;
        }

        // An explicit code wins; a blank one falls back to the header, and if that is also blank,
        // to "IAIMPORTAR", which is applied after normalization and already fits in 10 characters.
        var codigoUc = NormalizeCasous(string.IsNullOrWhiteSpace(useCaseCode)
            ? UseCaseHeaderReader.GetEffectiveUseCaseCode(_httpContextAccessor.HttpContext)
            : useCaseCode) ?? "IAIMPORTAR";

        var useCaseOk = await AsegurarUseCaseAsync(db, codigoUc, cancellationToken);
        if (!useCaseOk)
        {
            throw new InvalidOperationException("No se pudo registrar la auditoría en LOGS.");
        }

        var (winnet, winuse) = OrigenParaLog();
        // Taken once, so every row of the batch shares the same date and time.
        var ahora = DateTime.Now;

        foreach (var fila in filas)
        {
            // Each row draws its own key; rows are only added to the tracker here and are written
            // by whatever save the caller runs next on this context.
            var numero = await _pkSequenceService.GetNextAsync<LogsModel>(db, cancellationToken);
            var obs = fila.Obsolmedorn ?? "";
            // Observations longer than 10000 characters are cut to their first 10000.
            if (obs.Length > 10000)
            {
                obs = obs[..10000];
            }

            // A row that carries its own Winnet also supplies its own Winuse, even when that is
            // null, so both values come from one source; otherwise both come from OrigenParaLog.
            db.Logs.Add(new LogsModel
            {
                Numero = numero,
                Casous = codigoUc,
                Fecha = ahora.Date,
                Hora = ahora.ToString("HH:mm:ss"),
                Usuari = usuari,
                Pknume = fila.Pknume,
                Pktext = TruncatePkText(fila.Pktext),
                Observ = obs,
                Winuse = fila.Winnet != null ? fila.Winuse : winuse,
                Winnet = fila.Winnet ?? winnet
            });
        }
    }

    private async Task AppendLogCoreAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string? codigoUc,
        string obsolmedorn,
        int? pknume,
        string? pktext,
        CancellationToken cancellationToken)
    {
        // A null code means no use case was resolved, so logging is skipped without error.
        if (codigoUc is null)
        {
            return;
        }

        // If the use case could not be created, the event is dropped rather than failing the
        // request.
        var useCaseOk = await AsegurarUseCaseAsync(db, codigoUc, cancellationToken);
        if (!useCaseOk)
        {
            return;
        }

        var numero = await _pkSequenceService.GetNextAsync<LogsModel>(db, cancellationToken);
        var pktextTruncado = TruncatePkText(pktext);
        var (winnet, winuse) = OrigenParaLog();
        var ahora = DateTime.Now;

        var log = new LogsModel
        {
            Numero = numero,
            Casous = codigoUc,
            Fecha = DateTime.Today,
            Hora = ahora.ToString("HH:mm:ss"),
            Usuari = usuari,
            Pknume = pknume,
            Observ = obsolmedorn,
            Pktext = pktextTruncado,
            Winuse = winuse,
            Winnet = winnet
        };

        db.Logs.Add(log);
        // Saves at once, which also writes any other pending changes tracked by the same context.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true when a USECASE row with this code exists or was just created. A new row copies
    /// Rama and Nodo from the first use case whose Nodo equals the code; if there is none, Rama is
    /// empty and Nodo is the code itself. The new row is hidden.
    /// </summary>
    private static async Task<bool> AsegurarUseCaseAsync(
        SabioDbContext.SabioDbContext db,
        string codigoUc,
        CancellationToken cancellationToken)
    {
        var existe = await db.Usecase
            .AsNoTracking()
            .AnyAsync(u => u.Codigo == codigoUc, cancellationToken);

        if (existe)
        {
            return true;
        }

        var padre = await db.Usecase
            .AsNoTracking()
            .Select(u => new { u.Rama, u.Nodo })
            .FirstOrDefaultAsync(u => u.Nodo == codigoUc, cancellationToken);

        var useCase = new UsecaseModel
        {
            Codigo = codigoUc,
            Descri = "Agregado por Sistema para LOGS",
            Esnodo = false,
            Rama = padre?.Rama ?? string.Empty,
            Nodo = padre?.Nodo ?? codigoUc,
            Oculta = true
        };

        db.Usecase.Add(useCase);

        try
        {
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // Detaching keeps a later SaveChangesAsync on the same context from retrying the
            // failed insert, for example the caller's save of batch rows.
            db.Entry(useCase).State = EntityState.Detached;
            MyLogger.logger.Warning(ex, "No se pudo crear el USECASE {Casous} para auditoría.", codigoUc);
            return false;
        }
    }

    /// <summary>
    /// Trims and keeps at most 10 characters: "  ABCDEFGHIJKL " becomes "ABCDEFGHIJ"; null or
    /// whitespace gives null.
    /// </summary>
    private static string? NormalizeCasous(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
        {
            return null;
        }

        var trimmed = headerValue.Trim();
        return trimmed.Length <= 10 ? trimmed : trimmed[..10];
    }

    /// <summary>
    /// Null and empty pass through unchanged; longer text is cut to 20 characters.
    /// </summary>
    private static string? TruncatePkText(string? pktext)
    {
        if (string.IsNullOrEmpty(pktext))
        {
            return pktext;
        }
        return pktext.Length <= 20 ? pktext : pktext[..20];
    }

    /// <summary>
    /// Origen desde cabeceras BUHO (IApiService) o, si no aplica, desde el servidor API.
    /// </summary>
    private (string? Winnet, string? Winuse) OrigenParaLog()
    {
        // Values from the carrier headers take precedence and are used as received.
        var carrier = BuhoEquipoCabecera.Leer(_httpContextAccessor.HttpContext?.Request);
        if (carrier is not null)
        {
            return (carrier.Winnet, carrier.Winuse);
        }
        return (TruncateWinnet(GetHostNameForLog()), TruncateWinuse(GetProcessUserForLog()));
    }

    /// <summary>
    /// Uses the DNS host name, falling back to the machine name when it is blank or the lookup
    /// throws; returns null if both fail.
    /// </summary>
    private static string? GetHostNameForLog()
    {
        try
        {
            var host = Dns.GetHostName();
            if (string.IsNullOrWhiteSpace(host))
            {
                host = Environment.MachineName;
            }
            return string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        }
        catch
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Null and empty pass through; otherwise at most 50 characters are kept.
    /// </summary>
    private static string? TruncateWinnet(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        return value.Length <= 50 ? value : value[..50];
    }

    /// <summary>
    /// On Windows the current identity name is tried first; if it is blank or the call throws, the
    /// first non-blank of USER, LOGNAME and Environment.UserName is used, capped at 20 characters.
    /// </summary>
    private static string? GetProcessUserForLog()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                if (!string.IsNullOrWhiteSpace(id?.Name))
                {
                    return TruncateWinuse(id.Name.Trim());
                }
            }
            catch
            {
            }
        }

        try
        {
            var raw = FirstNonEmpty(
                Environment.GetEnvironmentVariable("USER"),
                Environment.GetEnvironmentVariable("LOGNAME"),
                Environment.UserName);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            return TruncateWinuse(raw.Trim());
        }
        catch
        {
            return null;
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }
        return null;
    }

    private static string? TruncateWinuse(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        return value.Length <= 20 ? value : value[..20];
    }
}
