/*
 * Reads CRM data through per-alias database contexts: one method maps a ticket number to a channel
 * key, the other lists the deduplicated contacts linked to a company account for the current user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        public async Task<string?> ObtenerTicketDbNamePorNumeroAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
        {
            // Takes the first relation row with this number; if none exists, both arguments below
            // are null.
            var canal = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticketNumero)
                .Select(r => new { r.Canal, r.Titulo })
                .FirstOrDefaultAsync();
            return CrmCanalClave.DeTicket(canal?.Canal, canal?.Titulo);
        }

        public async Task<List<CuentaAgendaItemDTO>> ContactosDeEmpresaAsync(int empresa)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            // Returns an empty list without touching the database when the user has no alias or
            // the company id is unusable.
            if (string.IsNullOrEmpty(alias) || empresa <= 0 || empresa == EmpresaIndefinidaId)
                return new List<CuentaAgendaItemDTO>();
            using var db = _dbContextFactory.CreateDbContext(alias);
            // Joins links to accounts, excludes the company's own row, sorts by name and caps at
            // TopeBusqueda.
            var rows = await (from cc in db.Crm_Contactos.AsNoTracking()
                              join c in db.Cuentas.AsNoTracking() on cc.Contacto equals c.Numint
                              where cc.Cuenta == empresa && cc.Contacto != empresa
                              orderby c.Nombre
                              select new { c.Numint, c.Nombre, c.Movil, c.Tipo })
                .Take(TopeBusqueda)
                .ToListAsync();
            // The cap applies before deduplication, so fewer rows can remain; grouping keeps each
            // Numint's first, name-ordered row, and blank mobiles become null.
            var d = rows.GroupBy(p => p.Numint)
                .Select(g => g.First())
                .Select(p => new CuentaAgendaItemDTO
                {
                    Numint = p.Numint,
                    Nombre = p.Nombre ?? "",
                    Movil = string.IsNullOrWhiteSpace(p.Movil) ? null : p.Movil.Trim(),
                    Tipo = p.Tipo,
                })
                .ToList();
            return d;
        }
    }
}
