/*
 * Fills in the display text of the links attached to agenda items. It collects the link ids of
 * each kind and runs one read-only query for each kind that has ids. Each link's Texto is then set
 * from the fetched name or title, or from a label plus the id when nothing matched. The links are
 * changed in place, so callers see the new text on the same items they passed in.
 */
#region using
using Comunes.Interfaces;
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
#endregion

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService :
        ServiceErrorBase, IAgendaService
    {
        public async Task ResolverTextosVinculosAsync(SabioDbContext.SabioDbContext db,
            IReadOnlyList<AgendaItemDTO> items)
        {
            // Links of kind Ninguno, or with an id of zero or less, are dropped here and never get
            // Texto assigned.
            var vinculos = items
                .SelectMany(i => i.Vinculos)
                .Where(v => v.Tipo !=
                    AgendaVinculo.Ninguno
                    && v.Id > 0)
                .ToList();

            // With nothing to resolve, the method returns before any database round trip.
            if (vinculos.Count == 0)
                return;

            var clienteIds = vinculos
                .Where(v =>
                    v.Tipo == AgendaVinculo.Cliente)
                .Select(v => v.Id)
                .Distinct().ToList();

            // Usuario and Vendedor numbers are compared as short, so ids above 32767 are filtered
            // out before the cast, which would otherwise wrap (40000 would become -25536). Such
            // links then match nothing and get the fallback text, such as "Usuario #40000".
            var usuarioIds = vinculos
                .Where(v =>
                    v.Tipo == AgendaVinculo.Usuario
                    && v.Id <= 32767)
                .Select(v => (short)v.Id)
                .Distinct().ToList();

            var vendedorIds = vinculos
                .Where(v =>
                    v.Tipo == AgendaVinculo.Vendedor
                    && v.Id <= 32767)
                .Select(v => (short)v.Id)
                .Distinct().ToList();

            var ticketIds = vinculos
                .Where(v =>
                    v.Tipo == AgendaVinculo.Ticket)
                .Select(v => v.Id)
                .Distinct().ToList();

            var tareaIds = vinculos
                .Where(v =>
                    v.Tipo == AgendaVinculo.Tarea)
                .Select(v => v.Id)
                .Distinct().ToList();

            // Each lookup skips its query when its id list is empty. Otherwise Contains is turned
            // into a SQL IN list, and only the key and the text column are fetched.
            var clientes =
                clienteIds.Count == 0
                ? []
                : await db.Cuentas
                    .AsNoTracking()
                    .Where(c =>
                        clienteIds.Contains(c.Numint))
                    .Select(c => new
                    {
                        c.Numint,
                        c.Nombre
                    }).ToListAsync();

            var usuarios =
                usuarioIds.Count == 0
                ? []
                : await db.Usuarios
                    .AsNoTracking()
                    .Where(u =>
                        usuarioIds.Contains(u.Numero))
                    .Select(u => new
                    {
                        u.Numero,
                        u.Nombre
                    }).ToListAsync();

            var vendedores =
                vendedorIds.Count == 0
                ? []
                : await db.Vendedores
                    .AsNoTracking()
                    .Where(v =>
                        vendedorIds.Contains(v.Numero))
                    .Select(v => new
                    {
                        v.Numero,
                        v.Nombre
                    }).ToListAsync();

            var tickets =
                ticketIds.Count == 0
                ? []
                : await db.Crm_Relaciones
                    .AsNoTracking()
                    .Where(t =>
                        ticketIds.Contains(t.Numero))
                    .Select(t => new
                    {
                        t.Numero,
                        t.Titulo
                    }).ToListAsync();

            var tareas =
                tareaIds.Count == 0
                ? []
                : await db.Mov_Relaciones
                    .AsNoTracking()
                    .Where(m =>
                        tareaIds.Contains(m.Numero))
                    .Select(m => new
                    {
                        m.Numero,
                        m.Despro
                    }).ToListAsync();

            // The list holds the same link objects as the items, so setting Texto here updates the
            // caller's DTOs.
            foreach (var v in vinculos)
            {
                // Each link searches its fetched list linearly. When no row matches, the text
                // falls back to a label and the id, such as "Cliente #12". Comprobante runs no
                // query and builds its text from Extra, so Extra "Factura" with id 15 gives
                // "Factura #15". Tarea passes the found Despro, or null, to TextoTarea. Any other
                // kind gets null.
                v.Texto = v.Tipo switch
                {
                    AgendaVinculo.Cliente =>
                        clientes.FirstOrDefault(
                            c => c.Numint == v.Id)
                            ?.Nombre?.Trim()
                        ?? $"Cliente #{v.Id}",

                    AgendaVinculo.Usuario =>
                        usuarios.FirstOrDefault(
                            u => u.Numero == v.Id)
                            ?.Nombre.Trim()
                        ?? $"Usuario #{v.Id}",

                    AgendaVinculo.Vendedor =>
                        vendedores.FirstOrDefault(
                            x => x.Numero == v.Id)
                            ?.Nombre.Trim()
                        ?? $"Vendedor #{v.Id}",

                    AgendaVinculo.Comprobante =>
                        $"{v.Extra} #{v.Id}",

                    AgendaVinculo.Ticket =>
                        tickets.FirstOrDefault(
                            t => t.Numero == v.Id)
                            ?.Titulo.Trim()
                        ?? $"Ticket #{v.Id}",

                    AgendaVinculo.Tarea =>
                        TextoTarea(v.Id,
                            tareas.FirstOrDefault(
                                t => t.Numero == v.Id)
                                ?.Despro),

                    _ => null
                };
            }
        }

        /// <summary>
        /// Turns any sequence into a list once, then delegates with it.
        /// </summary>
        private Task CompletarVinculosAsync(SabioDbContext.SabioDbContext db, IEnumerable<AgendaItemDTO> items) =>
            ResolverTextosVinculosAsync(db, items.ToList());
    }
}
