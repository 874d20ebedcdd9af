using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    public async Task<PrecargaComprobanteDTO> PrepararPrecargaAsync(int numero, bool contable, AccionFilasRequestDTO request)
    {
        // This is built before the try so that every failure response still carries the number,
        // the filters and the file. Null filters become an empty list.
        var resp = new PrecargaComprobanteDTO { NroExportacion = numero, Contable = contable, Filtros = request.Filtros ?? [], NroArchivo = request.NroArchivo };
        try
        {
            var alias = GetAlias();
            await using var dbContext = _dbFactory.CreateDbContext(alias);

            // 1) Comprobantes de la exportación según el destino (PARNOC no contable / PARCON contable → parámetro COMPRO).
            var paso = await dbContext.Exportaciones.AsNoTracking().Where(e => e.Numero == numero)
                .Select(e => new { e.Parnoc, e.Parcon }).FirstOrDefaultAsync();
            var compro = contable ? paso?.Parcon : paso?.Parnoc;
            // A missing export and an empty PARCON/PARNOC both return the same configuration
            // message.
            if (paso is null || !HayTexto(compro))
            {
                return FallaPrecarga(resp, contable
                    ? "El esquema no tiene configurado el comprobante contable (PARCON)."
                    : "El esquema no tiene configurado el comprobante no contable (PARNOC).");
            }
            var filtrosNorm = await ObtenerParametrosEntradaAsync(numero, FiltrosDeJson(request.Filtros), dbContext);

            var filas = TiparFilas(request);
            var columnas = request.Columnas.Select(c => c.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var comproParametro = ParametroPrecarga(compro!, "COMPRO", "NNN");
            // Accounting takes the whole COMPRO value as one code. Non-accounting splits it on '|'
            // and drops blank entries, so "A| |B" gives ["A","B"].
            resp.Comprobantes = contable ? [comproParametro] : comproParametro.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var existentes = await dbContext.Comprobantes.AsNoTracking().Where(c => resp.Comprobantes.Contains(c.Codigo)).Select(c => c.Codigo).ToListAsync();
            // Codes missing from Comprobantes are reported here, but they do not stop the preload
            // from being built.
            resp.ComprobantesInvalidos = resp.Comprobantes.Where(c => !existentes.Contains(c)).ToList();
            // CtaCte is set only when the normalized filters contain CTACTE.
            if (filtrosNorm.TryGetValue("CTACTE", out var ctacte))
            {
                resp.CtaCte = (int)AFiltroNumero(ctacte);
            }

            string? error = contable
                ? await ArmarRenglonesContableAsync(dbContext, compro!, filas, columnas, resp)
                : await ArmarRenglonesNoContableAsync(dbContext, compro!, filtrosNorm, filas, columnas, resp);
            if (error is not null)
            {
                return FallaPrecarga(resp, error);
            }

            // The result is cached only when it succeeds. The "N" format gives 32 hex digits with
            // no dashes, and the key is scoped by alias.
            resp.Success = true;
            resp.Id = Guid.NewGuid().ToString("N");
            await _cache.SetAsync(ClavePrecarga(alias, resp.Id), resp, VigenciaPrecarga);
            return resp;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, $"Error en PrepararPrecargaAsync(num={numero}, contable={contable})");
            return FallaPrecarga(resp, $"No se pudo armar el comprobante: {ex.Message}");
        }
    }

    public async Task<List<RamaMenuDTO>> RamasAsync()
    {
        await using var dbContext = _dbFactory.CreateDbContext(GetAlias());
        var menu = await dbContext.Arbol.AsNoTracking().OrderBy(a => a.Label)
            .Select(a => new { a.Codigo, a.Label }).ToListAsync();
        // A null Label falls back to Codigo, and both are trimmed.
        return menu.Select(m => new RamaMenuDTO { Codigo = m.Codigo.Trim(), Etiqueta = (m.Label ?? m.Codigo).Trim() }).ToList();
    }
}
