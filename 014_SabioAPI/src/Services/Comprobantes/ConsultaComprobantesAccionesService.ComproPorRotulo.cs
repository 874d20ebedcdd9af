using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    public async Task CompletarInformacionArticuloAsync(
        List<LineaCarritoConArticuloDTO> lineas,
        SabioDbContext.SabioDbContext db)
    {
        List<string> codigos = lineas
            .Select(l => l.Articulo.CodigoArticulo)
            .Where(c => c.Length > 0)
            .Distinct()
            .ToList();

        // With no non-empty codes there is nothing to look up, so the database is not queried.
        if (codigos.Count == 0)
        {
            return;
        }

        List<(string Codigo, short Unidad, decimal? Cantid)> datos = await db.Articulos
            .AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new ValueTuple<string, short, decimal?>(a.Codigo, a.Unidad, a.Cantid))
            .ToListAsync();

        // Keys are trimmed codes. If several articles share a trimmed code, only the first one
        // read is kept.
        Dictionary<string, (string Codigo, short Unidad, decimal? Cantid)> mapArt =
            datos.GroupBy(a => a.Codigo.Trim())
                 .ToDictionary(g => g.Key, g => g.First());

        foreach (LineaCarritoConArticuloDTO linea in lineas)
        {
            // Lines whose code has no matching article keep their current unit and package
            // quantity.
            if (mapArt.TryGetValue(linea.Articulo.CodigoArticulo.Trim(), out (string Codigo, short Unidad, decimal? Cantid) art))
            {
                linea.Articulo.Unidad = art.Unidad;
                // A missing package quantity is stored as 0.
                linea.Articulo.UnidadesPresentacion = art.Cantid ?? 0m;
            }
        }
    }

    /// <summary>
    /// según movcontables.asient, obtiene el o los comprobantes asociados
    /// si el movcontable tiene varios posibles comprobantes, intenta desambiguar usando el rotulo
    /// </summary>
    /// <param name="asient">Asiento</param>
    /// <param name="rotulo">Texto tipo Factura__0003_-_00073983_(Misma_empresa) (4)</param>
    /// <param name="db">contexto</param>
    /// <returns>comprobante</returns>
    public async Task<(string Compro, string Tabla)?> ObtenerComproPorAsienteRotuloAsync(
        int asient,
        string rotulo,
        SabioDbContext.SabioDbContext db)
    {
        List<(string Compro, string Tabla)> candidatas = (await db.V_Comprobantes_Base
            .AsNoTracking()
            .Where(x => x.Asient == asient)
            .Select(x => new { x.Compro, x.Tabla })
            .ToListAsync())
            .Select(x => (x.Compro, x.Tabla))
            .ToList();

        List<string> comprosPantalla = candidatas
            .Where(x => EsTablaComprobanteVentas(x.Tabla) || EsTablaComprobanteNotaCredito(x.Tabla))
            .Select(x => (x.Compro ?? string.Empty).Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Continues only when the entry has at least one distinct non-empty sales or credit-note
        // document, compared ignoring case. Zero such documents give null.
        if (comprosPantalla.Count == 0)
        {
            return null;
        }

        // All candidates are checked against the label, not only the sales and credit-note ones.
        List<(string Compro, string Tabla)> crudas = candidatas
            .Where(x => TablaCoincideConRotulo(rotulo, x.Tabla))
            .ToList();

        // A document is returned only when exactly one candidate's table matches the label.
        if (crudas.Count == 1) return crudas[0];

        return null;
    }

    /// <summary>Origen de facturas de venta: FACTURA, VENTAS y las tablas FAC_*.</summary>
    private static bool EsTablaComprobanteVentas(string? tabla)
    {
        var t = (tabla ?? string.Empty).Trim().ToUpperInvariant();
        return t is "FACTURA" or "VENTAS" || t.StartsWith("FAC_", StringComparison.Ordinal);
    }

    /// <summary>Origen de notas de crédito: las tablas NCR_*.</summary>
    private static bool EsTablaComprobanteNotaCredito(string? tabla)
    {
        return (tabla ?? string.Empty).Trim().ToUpperInvariant().StartsWith("NCR", StringComparison.Ordinal);
    }

    /// <summary>
    /// El rótulo empieza con el nombre del origen ("Factura__0003_-_00073983_(Misma_empresa) (4)"):
    /// coincide cuando su primera palabra y la raíz de la tabla (lo anterior al primer '_') empiezan
    /// una con la otra, sin distinguir mayúsculas (FACTURA y FAC_ con "Factura").
    /// </summary>
    private static bool TablaCoincideConRotulo(string? rotulo, string? tabla)
    {
        var palabra = (rotulo ?? string.Empty).Trim().Split('_', ' ')[0];
        var raiz = (tabla ?? string.Empty).Trim().Split('_')[0];
        if (palabra.Length == 0 || raiz.Length == 0)
        {
            return false;
        }

        return palabra.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)
               || raiz.StartsWith(palabra, StringComparison.OrdinalIgnoreCase);
    }
}
