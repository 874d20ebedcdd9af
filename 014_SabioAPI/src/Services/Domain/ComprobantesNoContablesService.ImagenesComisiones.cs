/*
 * Builds data for saving non-accounting movements: a movement's image attachments as base64 DTOs
 * in image-number order, and one commission amount per line. A line's commission comes from its
 * originating detail row when it names one, and otherwise from its price list.
 */
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
    // =========================================================
    // CONTEXTO COMPARTIDO DEL GRABADO DE No Contables.
    // Comision: batch con 2 lecturas totales.
    // =========================================================

    private static async Task<List<ImagenAdjuntaDTO>> ObtenerImagenesMovAsync(SabioDbContext.SabioDbContext db, int nconta)
    {
        // Link rows give only image numbers; each number is then read from Imagenes with its own
        // query below.
        var imagenes = await db.Img_Movnoconta.AsNoTracking()
            .Where(x => x.Nconta == nconta)
            .OrderBy(x => x.Imagen)
            .Select(x => x.Imagen)
            .ToListAsync();

        var resultado = new List<ImagenAdjuntaDTO>(imagenes.Count);

        foreach (int numero in imagenes)
        {
            var img = await db.Imagenes.AsNoTracking()
                .Where(i => i.Numero == numero)
                .Select(i => new { i.Imagen, i.Nombre })
                .FirstOrDefaultAsync();

            byte[]? bytes = img?.Imagen;

            // A number with no Imagenes row or with empty content is skipped, so the result can be
            // shorter than the link list; non-null bytes also mean img was found.
            if (bytes != null && bytes.Length > 0)
            {
                string base64 = Convert.ToBase64String(bytes);

                resultado.Add(new ImagenAdjuntaDTO
                {
                    Base64 = base64,
                    NombreArchivo = img!.Nombre,
                    ContentType = DetectarMimeImagenNoCon(bytes)
                });
            }
        }

        return resultado;
    }

    private static async Task<Dictionary<GrabarNoConLineaDTO, decimal>> ResolverComisionesAsync(
        SabioDbContext.SabioDbContext db,
        IReadOnlyCollection<GrabarNoConLineaDTO> lineas)
    {
        var origenes = lineas.Where(l => l.Ctrcom > 0).Select(l => l.Ctrcom).Distinct().ToList();
        // The query is skipped when no line has an origin; a null Comisi is stored as 0.
        Dictionary<int, decimal> deOrigen = origenes.Count == 0
            ? new Dictionary<int, decimal>()
            : await db.Detmovnoconart.AsNoTracking()
                .Where(d => origenes.Contains(d.Numint))
                .Select(d => new { d.Numint, d.Comisi })
                .ToDictionaryAsync(d => d.Numint, d => d.Comisi.GetValueOrDefault());

        var precios = await ListaPreciosLineaHelper.ObtenerAsync(db,
            lineas.Where((GrabarNoConLineaDTO l) => l.Codart != null)
                  .Select(l => (l.Codart, l.Lispre)),
            null, true);

        // Reference keys give each line object its own entry even when two lines compare equal.
        // Example: Ctrcom 12 with a detail row 12 takes that row's Comisi, while Ctrcom 12 with no
        // such row, or Ctrcom 0, takes the price-list commission.
        var comisiones = new Dictionary<GrabarNoConLineaDTO, decimal>(ReferenceEqualityComparer.Instance);
        foreach (var l in lineas)
            comisiones[l] = l.Ctrcom > 0 && deOrigen.TryGetValue(l.Ctrcom, out var d)
                ? d
                : ListaPreciosLineaHelper.De(precios, l.Codart, l.Lispre).Comision;
        return comisiones;
    }
}
