/*
 * Finds up to eight of the newest Movcontables rows matching a voucher number or an entry number.
 * A second query on the distinct Compro codes found then supplies each row's voucher type.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    public static async Task<List<AgendaVinculoOpcionDTO>> ObtenerMovimientosPorCorreoAsync(string q, int? nro, SabioDbContext.SabioDbContext db)
    {
        // A row matches when its trimmed Nrocom equals q, or when Asient equals nro; since default
        // for int? is null, that second test applies whenever nro has a value, including 0.
        var lstAll = await db.Movcontables
            .AsNoTracking()
            .Where(m =>
                m.Nrocom!.Trim() == q
                || (nro != default && m.Asient == nro))
            .OrderByDescending(m => m.Fecha)
            .Take(8)
            .Select(m => new
            {
                m.Asient,
                m.Compro,
                m.Nrocom,
                m.Fecha
            })
            .ToListAsync();
        if (lstAll.Count == 0)
        {
            // Returning here skips the second query when nothing matched.
            return [];
        }
        List<string> codigos = lstAll.Select(m => m.Compro).Distinct().ToList();
        var tipos = await db.Comprobantes.AsNoTracking().Where(c =>
            codigos.Contains(c.Codigo!))
            .Select(c => new { c.Codigo, c.Tipo })
            .ToListAsync();

        // A Compro with no Comprobantes row gets Cobranzas. Otherwise the Tipo of the first
        // matching row is cast to TipoComprobante.
        return
            [
                .. lstAll.Select(m => new AgendaVinculoOpcionDTO(
                    m.Asient,
                    m.Compro,
                    m.Nrocom,
                    m.Fecha,
                    !tipos.Exists(t => t.Codigo == m.Compro) ? TipoComprobante.Cobranzas : (TipoComprobante)tipos.First(t => t.Codigo == m.Compro).Tipo)
                )
            ];
    }
}
