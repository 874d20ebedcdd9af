/*
 * Handles listing, viewing, saving, copying, deleting and previewing print styles (Estiloimpresion
 * rows) for the tenant database named by the caller's "Alias" claim. Every public method first
 * reads that alias and stops early without it. Each method then opens its own context through the
 * factory and disposes it in a finally block, so no context is shared between calls. Saving
 * funnels through GrabarAsync, which both copy and modify reuse. The preview resolves an
 * accounting entry, pulls report data for it, and renders the stored FastReport layout (Rptxml) to
 * PDF bytes.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.EstilosImpresion;
using SabioDbContext;
using FastReport;
using FastReport.Export.Pdf;
using FastReport.Utils;
using System.Data;

namespace SabioAPI.Services.Domain;

public class EstilosImpresionService : ServiceErrorBase, IEstilosImpresionService
{
    /// <summary>
    /// Creates a fresh tenant context per call from the alias; the service never holds a context
    /// between calls.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IPkSequenceService _pkSequenceService;
    private readonly IReportesConDbContextService _reportesService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;

    public EstilosImpresionService(
        ISabioDbContextFactory dbFactory,
        IHttpContextAccessor contextAccessor,
        IPkSequenceService pkSequenceService,
        IReportesConDbContextService reportesService,
        IUseCaseEventLogService useCaseEventLogService)
    {
        _dbFactory = dbFactory;
        _contextAccessor = contextAccessor;
        _pkSequenceService = pkSequenceService;
        _reportesService = reportesService;
        _useCaseEventLogService = useCaseEventLogService;
    }

    public async Task<EstilosImpresionListadoResponseDTO> ListarAsync(short? desdeNumero, string? filtro)
    {
        var response = new EstilosImpresionListadoResponseDTO();
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        // With no lower bound given, styles numbered below 50 are left out of the list.
        var desde = desdeNumero ?? 50;
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            var q = db.Estiloimpresion.AsNoTracking().Where(e => e.Numero >= desde);
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                // Both sides are upper-cased so the match ignores case; for example " fac "
                // becomes "FAC" and matches "Factura A".
                var f = filtro.Trim().ToUpper();
                q = q.Where(e => e.Nombre.ToUpper().Contains(f));
            }
            response.Items = await q.OrderBy(e => e.Nombre).Select(e => new EstiloImpresionItemDTO
            {
                Numero = e.Numero,
                Nombre = e.Nombre,
                Tabla = e.Tabla,
                Tipcom = e.Tipcom,
                Tipimp = e.Tipimp
            }).ToListAsync();
            // Total is the count of rows returned, not a separate count query, so it always equals
            // Items.Count.
            response.Total = response.Items.Count;
            return response;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<EstiloImpresionDetalleDTO?> ObtenerAsync(short numero)
    {
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            // A missing alias and a missing row both yield null, so callers cannot tell the two
            // apart.
            return null;
        }
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            var e = await db.Estiloimpresion.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == numero);
            return e is null ? null : MapDetalle(e);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<EstilosImpresionLookupsDTO> ObtenerLookupsAsync()
    {
        var dto = new EstilosImpresionLookupsDTO();
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            // Without an alias the caller gets an empty lookup set, not an error.
            return dto;
        }
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            // The five queries are awaited one after another because an EF Core context does not
            // allow concurrent operations.
            dto.TiposImpresion = await db.Tipoimpresion.AsNoTracking().OrderBy(t => t.Numero)
                .Select(t => new EstiloImpresionLookupItemDTO { Numero = t.Numero, Nombre = t.Nombre ?? "" })
                .ToListAsync();
            dto.Tablas = await db.Tablas_Compro.AsNoTracking().OrderBy(t => t.Codigo)
                .Select(t => new EstiloImpresionLookupItemDTO { Codigo = t.Codigo, Nombre = t.Descri ?? t.Codigo })
                .ToListAsync();
            dto.Orientaciones = await db.Orientaciones.AsNoTracking().OrderBy(o => o.Numero)
                .Select(o => new EstiloImpresionLookupItemDTO { Numero = o.Numero, Nombre = o.Nombre ?? "" })
                .ToListAsync();
            dto.TiposHoja = await db.Tipo_Hoja.AsNoTracking().OrderBy(t => t.Numero)
                .Select(t => new EstiloImpresionLookupItemDTO { Numero = t.Numero, Nombre = t.Nombre ?? "" })
                .ToListAsync();
            dto.TiposComprobante = await db.Tipocom.AsNoTracking().OrderBy(t => t.Numero)
                .Select(t => new EstiloImpresionLookupItemDTO { Numero = t.Numero, Nombre = t.Nombre ?? "" })
                .ToListAsync();
            return dto;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<EstiloImpresionAbmResponseDTO> GrabarAsync(EstiloImpresionGrabarRequestDTO request)
    {
        var response = new EstiloImpresionAbmResponseDTO();
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        // The name check runs before the print-type check, so a request failing both reports only
        // the missing name.
        if (request?.Estilo is null || string.IsNullOrWhiteSpace(request.Estilo.Nombre))
        {
            response.Success = false;
            response.Error = CreateParameterError("Nombre requerido.");
            return response;
        }
        // Only print type 3 can be saved; this also applies to copies, since CopiarAsync saves
        // through here.
        if (request.Estilo.Tipimp != 3)
        {
            response.Success = false;
            response.Error = CreateParameterError("Sólo se permite impresión tipo Windows (3).");
            return response;
        }

        try
        {
            var db = _dbFactory.CreateDbContext(alias);
            try
            {
                // A positive Numero means upsert at that number, creating the row if it does not
                // exist; zero or negative takes the next sequence value, cast to short.
                var numero = request.Estilo.Numero > 0 ? request.Estilo.Numero : (short)await _pkSequenceService.GetNextAsync(db, typeof(EstiloimpresionModel));
                var entity = await db.Estiloimpresion.FirstOrDefaultAsync(e => e.Numero == numero);
                if (entity is null)
                {
                    entity = new EstiloimpresionModel { Numero = numero };
                    db.Estiloimpresion.Add(entity);
                }
                // Numero is set only when the entity is created, so MapToEntity never changes the
                // key.
                MapToEntity(request.Estilo, entity);
                await db.SaveChangesAsync();
                // Falls back to user 0 when the UserId claim is missing or not a short.
                var usuari = TryGetUsuariFromJwt();
                // Logging runs after SaveChangesAsync, so an exception here reaches the catch
                // below with the style already stored.
                await _useCaseEventLogService.AppendLogForCurrentRequestAsync(db, usuari, $"Alta/modificación estilo {numero}", numero);
                response.Success = true;
                response.Numero = numero;
                response.Mensaje = "Estilo grabado.";
                return response;
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "EstilosImpresionService.GrabarAsync");
            response.Success = false;
            // The catch also covers context creation, so any failure in the save path becomes a
            // 500 error response instead of an exception.
            response.Error = CreateGenericError("Error al grabar estilo.", ex, 500);
            return response;
        }
    }

    /// <summary>
    /// Identical to GrabarAsync; whether it creates or updates depends only on the Numero in the
    /// request.
    /// </summary>
    public Task<EstiloImpresionAbmResponseDTO> ModificarAsync(EstiloImpresionGrabarRequestDTO request)
        => GrabarAsync(request);

    /// <summary>
    /// Unlike GrabarAsync there is no catch, so database exceptions propagate to the caller.
    /// </summary>
    public async Task<EstiloImpresionAbmResponseDTO> EliminarAsync(short numero)
    {
        var response = new EstiloImpresionAbmResponseDTO();
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            var entity = await db.Estiloimpresion.FirstOrDefaultAsync(e => e.Numero == numero);
            if (entity is null)
            {
                response.Success = false;
                response.Error = CreateNotFoundError("Estilo no encontrado.");
                return response;
            }
            db.Estiloimpresion.Remove(entity);
            await db.SaveChangesAsync();
            response.Success = true;
            response.Mensaje = "Estilo eliminado.";
            return response;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<EstiloImpresionAbmResponseDTO> CopiarAsync(EstiloImpresionCopiarRequestDTO request)
    {
        // ObtenerAsync also returns null without an alias, which this reports as a missing origin.
        var origen = await ObtenerAsync(request.NumeroOrigen);
        if (origen is null)
        {
            return new EstiloImpresionAbmResponseDTO
            {
                Success = false,
                Error = CreateNotFoundError("Estilo origen no encontrado.")
            };
        }
        // An existing destination is overwritten; a destination of 0 or less gets a new sequence
        // number. The origin's Rptxml travels with the copy, and if it is empty, an existing
        // destination keeps its own layout.
        origen.Numero = request.NumeroDestino;
        return await GrabarAsync(new EstiloImpresionGrabarRequestDTO { Estilo = origen });
    }

    /// <summary>
    /// Returns false without an alias or when the style is missing, true after saving.
    /// </summary>
    public async Task<bool> ActualizarRptxmlAsync(short numero, string rptxml)
    {
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return false;
        }
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            var e = await db.Estiloimpresion.FirstOrDefaultAsync(x => x.Numero == numero);
            if (e is null)
            {
                return false;
            }
            // The layout is stored as given, including empty text, unlike MapToEntity, which keeps
            // the old layout when the new one is blank.
            e.Rptxml = rptxml;
            await db.SaveChangesAsync();
            return true;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Every failure path returns an empty array, so callers must treat zero bytes as no preview.
    /// </summary>
    public async Task<byte[]> PreviewPdfAsync(short numero, EstiloImpresionPreviewFiltroDTO filtro)
    {
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return Array.Empty<byte>();
        }
        var estilo = await ObtenerAsync(numero);
        if (estilo is null || string.IsNullOrWhiteSpace(estilo.Rptxml))
        {
            return Array.Empty<byte>();
        }
        var asiento = filtro.Asiento;
        // An explicit positive Asiento wins; only when it is missing and CodCom is given is the
        // latest entry for that voucher code looked up.
        if (asiento <= 0 && !string.IsNullOrEmpty(filtro.CodCom))
        {
            asiento = await ResolverUltimoAsientoAsync(alias, estilo.Tabla, estilo.Tipcom, filtro.CodCom);
        }
        // Also catches a lookup that found nothing: for example Asiento 0 with a CodCom that
        // matches no rows resolves to 0 and returns empty.
        if (asiento <= 0)
        {
            return Array.Empty<byte>();
        }
        var dataSet = await _reportesService.GetReportDataAsync(alias, asiento, numero, estilo.Tabla, estilo.Tipcom, filtro.CodCom);
        if (dataSet is null || dataSet.Tables.Count == 0)
        {
            return Array.Empty<byte>();
        }
        // This is a static FastReport setting, so it applies to every report rendered in the
        // process, not only this one.
        Config.EnableScriptSecurity = true;
        using var report = new Report();
        report.RegisterData(dataSet);
        // Each registered table's data source is enabled so the layout can bind to it by table
        // name.
        foreach (DataTable table in dataSet.Tables)
        {
            var ds = report.GetDataSource(table.TableName);
            if (ds is not null)
            {
                ds.Enabled = true;
            }
        }
        report.LoadFromString(estilo.Rptxml!);
        SabioAPI.Tools.FastReportRuntime.AjustarRecorteTexto(report);
        // Prepare builds the pages from data and layout; Export then writes them into the memory
        // stream returned as bytes.
        report.Prepare();
        using var pdfExport = new PDFExport();
        using var ms = new MemoryStream();
        report.Export(pdfExport, ms);
        return ms.ToArray();
    }

    public async Task<EstiloImpresionAbmResponseDTO> ImportarModeloAsync(short numero)
    {
        var response = new EstiloImpresionAbmResponseDTO();
        var original = await ObtenerAsync(numero);
        if (original is null)
        {
            response.Success = false;
            response.Error = CreateNotFoundError("Estilo no encontrado.");
            return response;
        }
        // The template is taken from the lowest-numbered style with the same table and voucher
        // type that has a layout, which can be this style itself.
        var modelo = await BuscarPlantillaExistenteAsync(original.Tabla, original.Tipcom);
        if (string.IsNullOrWhiteSpace(modelo))
        {
            response.Success = false;
            response.Error = CreateParameterError("No hay plantilla modelo para esta tabla/tipo. Copie un estilo existente o diseñe con el editor XML/copilot.");
            return response;
        }
        // The return value is not checked, so success is reported even if the update finds no row.
        await ActualizarRptxmlAsync(numero, modelo);
        response.Success = true;
        response.Numero = numero;
        response.Mensaje = "Plantilla importada desde estilo existente.";
        return response;
    }

    private async Task<string?> BuscarPlantillaExistenteAsync(string tabla, short tipcom)
    {
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return null;
        }
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            // Blank layouts are skipped; with no candidate, or without an alias, the result is
            // null.
            return await db.Estiloimpresion.AsNoTracking()
                .Where(e => e.Tabla == tabla && e.Tipcom == tipcom && e.Rptxml != null && e.Rptxml != "")
                .OrderBy(e => e.Numero)
                .Select(e => e.Rptxml)
                .FirstOrDefaultAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private async Task<int> ResolverUltimoAsientoAsync(string alias, string tabla, short tipcom, string codCom)
    {
        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            // Table names match case-insensitively; MOVCONTABLES yields the highest Asient for the
            // voucher code, MOVNOCONTABLES the highest Numint.
            if (tabla.Equals("MOVCONTABLES", StringComparison.OrdinalIgnoreCase))
            {
                return await db.Movcontables.AsNoTracking().Where(m => m.Compro == codCom).OrderByDescending(m => m.Asient).Select(m => m.Asient).FirstOrDefaultAsync();
            }
            if (tabla.Equals("MOVNOCONTABLES", StringComparison.OrdinalIgnoreCase))
            {
                return await db.Movnocontables.AsNoTracking().Where(m => m.Compro == codCom).OrderByDescending(m => m.Numint).Select(m => m.Numint).FirstOrDefaultAsync();
            }
            // Any other table, or no matching rows, resolves to 0, which PreviewPdfAsync treats as
            // no entry.
            return 0;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private string? TryGetAlias()
    {
        // The alias is lowercased before it picks the tenant database; it is null when there is no
        // HTTP context, user or Alias claim.
        return _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }

    private short TryGetUsuariFromJwt()
    {
        var claim = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        return short.TryParse(claim, out var u) ? u : (short)0;
    }

    private static EstiloImpresionDetalleDTO MapDetalle(EstiloimpresionModel e) => new()
    {
        Numero = e.Numero,
        Nombre = e.Nombre,
        Tipimp = e.Tipimp,
        Tabla = e.Tabla,
        Orient = e.Orient,
        Tiphoj = e.Tiphoj,
        Hleft = e.Hleft,
        Hright = e.Hright,
        Htop = e.Htop,
        Hbotto = e.Hbotto,
        Genret = e.Genret,
        Tipcom = e.Tipcom,
        Rptxml = e.Rptxml
    };

    private static void MapToEntity(EstiloImpresionDetalleDTO dto, EstiloimpresionModel e)
    {
        // Nombre and Tabla are trimmed before storage; the other fields are copied as they are.
        e.Nombre = dto.Nombre.Trim();
        e.Tipimp = dto.Tipimp;
        e.Tabla = dto.Tabla.Trim();
        e.Orient = dto.Orient;
        e.Tiphoj = dto.Tiphoj;
        e.Hleft = dto.Hleft;
        e.Hright = dto.Hright;
        e.Htop = dto.Htop;
        e.Hbotto = dto.Hbotto;
        e.Genret = dto.Genret;
        e.Tipcom = dto.Tipcom;
        // Si el cliente mandó Rptxml con contenido, actualizar; si no, conservar el existente.
        if (!string.IsNullOrWhiteSpace(dto.Rptxml))
        {
            e.Rptxml = dto.Rptxml;
        }
    }
}
