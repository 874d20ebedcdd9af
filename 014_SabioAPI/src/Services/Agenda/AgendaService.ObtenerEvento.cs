/*
 * Loads one agenda entry by number for the current user and returns it as a DTO, or null when it
 * cannot be shown. The row is mapped first; when its creator opens a batch send, every row of that
 * batch is loaded too. Names and emails for all users involved come from a single query, and a
 * multi-row batch gets a sorted team list. Any exception is logged and also yields null.
 */
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        public async Task<AgendaItemDTO?> ObtenerAsync(int numero)
        {
            try
            {
                var (alias, usuario) = Contexto();
                if (alias == null || numero <= 0) return null;
                using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
                AlertasModel? alerta = await db.Alertas.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
                // Because && binds tighter than ||, the row is rejected for ownership only when
                // the user is neither its assignee nor its creator.
                if (alerta == null || !EsDeLaAgenda(alerta.Priori, UsaCrm(alias)) || alerta.Usuari != usuario && alerta.Propie != usuario) return null;
                AgendaItemDTO? item = Mapear(alerta, usuario, alias);
                if (item == null) return null;
                // Un envío en lote sólo se despliega para quien lo creó.
                List<AlertasModel> filas = alerta.Priori == Marca && item.Lote > 0 && alerta.Propie == usuario
                    ? await FilasDelLoteAsync(db, alerta)
                    : [alerta];
                // Batch assignees plus assignee and creator, deduplicated, so one query resolves
                // every name needed below.
                List<short> numeros = filas.Select(f => f.Usuari).Append(alerta.Usuari).Append(alerta.Propie).Distinct().ToList();
                var nombres = await db.Usuarios.AsNoTracking()
                    .Where(x => numeros.Contains(x.Numero))
                    .Select(x => new { x.Numero, x.Nombre, x.Email })
                    .ToListAsync();
                // Returns null when no user row matches the number.
                string? NombreDe(int n) => nombres.FirstOrDefault(x => x.Numero == n)?.Nombre;
                string? MailDe(int n) => nombres.FirstOrDefault(x => x.Numero == n)?.Email;
                item.ParaNombre = NombreDe(item.Para);
                item.ParaMail = MailDe(item.Para);
                item.CreadoPorNombre = NombreDe(item.CreadoPor);
                if (filas.Count > 1)
                {
                    // Rows that Mapear returns null for are dropped by OfType.
                    List<AgendaItemDTO> lote = filas.Select(f => Mapear(f, usuario, alias)).OfType<AgendaItemDTO>().ToList();
                    // The current user is listed first, then the rest by name, ignoring case.
                    item.Equipo = lote
                        .Select(i => new AgendaPersonaDTO { Usuario = i.Para, Nombre = NombreDe(i.Para), Hecho = i.Hecho })
                        .OrderBy(d => d.Usuario == usuario ? 0 : 1)
                        .ThenBy(d => d.Nombre, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                    // A creator who is not this row's assignee sees a batch summary instead: with
                    // 3 rows and one pending, Hecho is false and ParaNombre reads "3 personas".
                    if (alerta.Usuari != usuario)
                    {
                        item.Hecho = lote.All(i => i.Hecho);
                        item.ParaNombre = $"{lote.Count} personas";
                        item.Respuesta = null;
                    }
                }
                await CompletarVinculosAsync(db, [item]);
                return item;
            }
            catch (Exception ex)
            {
                // The caller gets the same null for a failure as for a missing entry.
                Registrar(ex, $"leer el evento N° {numero}");
                return null;
            }
        }
    }
}
