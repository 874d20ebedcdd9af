/*
 * Builds a preloaded voucher from rows picked in an export grid and, on success, caches it under a
 * fresh id. PrepararPrecargaAsync reads the export's PARCON or PARNOC setting, resolves the
 * voucher codes and checks them against Comprobantes. It then hands the typed rows to
 * ArmarRenglonesAsync through the accounting or non-accounting wrapper, which turns each row into
 * a line and checks that every article exists. Preload failures, including exceptions, come back
 * as a failed response instead of propagating. RamasAsync separately lists the menu tree branches
 * sorted by label.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    public async Task<PrecargaComprobanteDTO> PrepararPrecargaAsync(int numero, bool contable, AccionFilasRequestDTO request)
    {
        // Built before the try so the catch can still return it with the request's filters echoed
        // as "Key=Value" strings.
        var resp = new PrecargaComprobanteDTO { NroExportacion = numero, Contable = contable, Filtros = FiltrosDeJson(request.Filtros).Select(f => $"{f.Key}={f.Value}").ToList(), NroArchivo = request.NroArchivo };
        try
        {
            var alias = GetAlias();
            await using var dbContext = _dbFactory.CreateDbContext(alias);

            // 1) Comprobantes de la exportación según el destino (PARNOC no contable / PARCON contable → parámetro COMPRO).
            var paso = await dbContext.Exportaciones.AsNoTracking().Where(e => e.Numero == numero)
                .Select(e => new { e.Parnoc, e.Parcon }).FirstOrDefaultAsync();
            // paso is null when no export has this number; either that or an empty setting ends
            // the preload here.
            var compro = contable ? paso?.Parcon : paso?.Parnoc;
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
            // Accounting mode keeps the whole parameter as one code; otherwise it is split on '|',
            // trimmed and stripped of empties, so "FAC| NC|" gives ["FAC","NC"].
            resp.Comprobantes = contable ? [comproParametro] : comproParametro.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var existentes = await dbContext.Comprobantes.AsNoTracking().Where(c => resp.Comprobantes.Contains(c.Codigo)).Select(c => c.Codigo).ToListAsync();
            // Unknown codes are only reported here and do not stop the preload.
            resp.ComprobantesInvalidos = resp.Comprobantes.Where(c => !existentes.Contains(c)).ToList();
            if (filtrosNorm.TryGetValue("CTACTE", out var ctacte))
            {
                resp.CtaCte = (int)AFiltroNumero(ctacte);
            }

            // Only the non-accounting path receives the normalized filters, so only it can fall
            // back to a CODART filter.
            string? error = contable
                ? await ArmarRenglonesContableAsync(dbContext, compro!, filas, columnas, resp)
                : await ArmarRenglonesNoContableAsync(dbContext, compro!, filtrosNorm, filas, columnas, resp);
            if (error is not null)
            {
                return FallaPrecarga(resp, error);
            }

            resp.Success = true;
            // A 32-character hex id with no hyphens, which together with the alias forms the cache
            // key.
            resp.Id = Guid.NewGuid().ToString("N");
            await _cache.SetAsync(ClavePrecarga(alias, resp.Id), resp, VigenciaPrecarga);
            return resp;
        }
        catch (Exception ex)
        {
            // Logs the export number and mode, then turns the exception into a failed response
            // carrying its message.
            MyLogger.logger.Error(ex, $"Error en PrepararPrecargaAsync(num={numero}, contable={contable})");
            return FallaPrecarga(resp, $"No se pudo armar el comprobante: {ex.Message}");
        }
    }

    public async Task<List<RamaMenuDTO>> RamasAsync()
    {
        await using var dbContext = _dbFactory.CreateDbContext(GetAlias());
        var menu = await dbContext.Arbol.AsNoTracking().OrderBy(a => a.Label)
            .Select(a => new { a.Codigo, a.Label }).ToListAsync();
        // A null Label falls back to the code, and both are trimmed for display.
        return menu.Select(m => new RamaMenuDTO { Codigo = m.Codigo.Trim(), Etiqueta = (m.Label ?? m.Codigo).Trim() }).ToList();
    }
    // Renglones de la precarga, uno por fila de la grilla, con las columnas del informe: CODART, CANTID,
    // PRESEN, DESCRI y, si el informe las trae, PRECIO, DESCUE e IVA (sin la columna quedan null y el
    // comprobante toma los del artículo). El origen es NUMINT (renglón no contable) o ASIENT/REGLON
    // (renglón contable), como PasarReglasCalculo.CrearLinea. Devuelve el error que impide la precarga, o null.
    private static Task<string?> ArmarRenglonesContableAsync(SabioDbContext.SabioDbContext db, string compro,
        List<Dictionary<string, object?>> filas, HashSet<string> columnas, PrecargaComprobanteDTO resp) =>
        ArmarRenglonesAsync(db, filas, columnas, resp, null);

    // Un informe no contable filtrado por un artículo puede no traer CODART: se toma el del filtro.
    private static Task<string?> ArmarRenglonesNoContableAsync(SabioDbContext.SabioDbContext db, string compro,
        Dictionary<string, object> filtros, List<Dictionary<string, object?>> filas, HashSet<string> columnas, PrecargaComprobanteDTO resp) =>
        ArmarRenglonesAsync(db, filas, columnas, resp, filtros.TryGetValue("CODART", out var codart) ? Convert.ToString(codart)?.Trim() : null);

    private static async Task<string?> ArmarRenglonesAsync(SabioDbContext.SabioDbContext db, List<Dictionary<string, object?>> filas,
        HashSet<string> columnas, PrecargaComprobanteDTO resp, string? codartFiltro)
    {
        // An empty grid fails before any database query.
        if (filas.Count == 0)
            return "No hay filas para armar el comprobante.";
        foreach (var fila in filas)
        {
            // The row's own CODART wins; the filter value is used only when the row has none, and
            // the accounting path passes null, so every accounting row needs CODART.
            var codart = HayTexto(Texto(fila, "CODART")) ? Texto(fila, "CODART") : codartFiltro;
            // Returns on the first such row, so lines added for earlier rows stay in
            // resp.Renglones.
            if (!HayTexto(codart))
                return "Hay filas sin artículo (columna CODART).";
            var numint = (int)Numero(fila, "NUMINT", columnas);
            // Origin choice: NUMINT=45 gives origin 45 with asiento and renglón 0; NUMINT=0,
            // REGLON=3, ASIENT=120 gives CtrAsiOrigen 120 and CtrRegOrigen 3.
            var reglon = (short)Numero(fila, "REGLON", columnas);
            resp.Renglones.Add(new RenglonPrecargaDTO
            {
                CodArt = codart!,
                Cantidad = Numero(fila, "CANTID", columnas),
                Presen = Numero(fila, "PRESEN", columnas),
                Precio = columnas.Contains("PRECIO") ? Numero(fila, "PRECIO", columnas) : null,
                Descuento = columnas.Contains("DESCUE") ? Numero(fila, "DESCUE", columnas) : null,
                Iva = columnas.Contains("IVA") ? Numero(fila, "IVA", columnas) : null,
                Descripcion = Texto(fila, "DESCRI"),
                NumintOrigen = numint,
                CtrAsiOrigen = numint == 0 && reglon > 0 ? (int)Numero(fila, "ASIENT", columnas) : 0,
                CtrRegOrigen = numint == 0 && reglon > 0 ? reglon : (short)0
            });
        }
        // Article existence is checked once, after all rows, over distinct codes.
        var codigos = resp.Renglones.Select(r => r.CodArt).Distinct().ToList();
        var existen = await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo!)).Select(a => a.Codigo!.Trim()).ToListAsync();
        // Database codes are trimmed and compared ignoring case, so a stored "abc " still matches
        // "ABC".
        var faltan = codigos.Where(c => !existen.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        // Missing codes are joined with ", " into one error message.
        return faltan.Count == 0 ? null : "Artículos inexistentes: " + string.Join(", ", faltan);
    }
}
