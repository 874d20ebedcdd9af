/*
 * Builds the agenda view for the current company and user. It loads the user's unfinished or
 * recent alerts, maps each one into an item with names and mail addresses, runs the merge and link
 * steps on the list, and sorts it. When the user may delegate, it also returns the users and
 * groups they can choose, with each group's members. Mail and WhatsApp status complete the result,
 * and any exception is logged and turned into a generic error on the same DTO.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    public async Task<AgendaDTO> ObtenerAsync()
    {
        var dto = new AgendaDTO();

        try
        {
            var (empresa, usuario) = Contexto();
            // Only a null company stops here; the user value is used as given from this point on.
            if (empresa == null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            dto.Usuario = usuario;
            dto.UsaCrm = UsaCrm(empresa);
            dto.PuedeDelegar = await PuedeDelegarAsync(empresa);

            // The context belongs to this company and is disposed when the method returns, so
            // every query below must finish before that.
            using var db = dbFactory.CreateDbContext(empresa);

            // Cutoff at midnight 60 days back: finished alerts due before this date are left out.
            var desde = Ahora().Date.AddDays(-60);

            // This is an unchecked cast, so a user number outside the short range would wrap
            // before the comparison.
            var u = (short)usuario;
            var crm = dto.UsaCrm;

            // An alert qualifies if it is addressed to the user with priority Marca (or, with CRM
            // on, either CRM priority), or owned by the user with Marca. A null Comple counts as
            // 0. Example: Comple 100 due 90 days ago is excluded, while Comple 40 due then is
            // kept.
            var alertas = await db.Alertas.AsNoTracking()
                .Where(a => ((a.Usuari == u &&
                              (a.Priori == Marca ||
                               crm && (a.Priori == MarcaCrmTicket || a.Priori == MarcaCrmAlerta))) ||
                             (a.Propie == u && a.Priori == Marca)) &&
                            ((a.Comple ?? 0m) < 100m || a.Vencim >= desde))
                .ToListAsync();

            var usuarios = await db.Usuarios.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre, x.Email, x.Habili })
                .ToListAsync();

            // Both helpers scan the loaded user list and yield null when the number is not found.
            string NombreDe(int numero) => usuarios.FirstOrDefault(x => x.Numero == numero)?.Nombre?.Trim();
            string MailDe(int numero) => MailValido(usuarios.FirstOrDefault(x => x.Numero == numero)?.Email);

            foreach (var a in alertas)
            {
                var item = Mapear(a, usuario, empresa);
                // Alerts for which Mapear returns null are skipped.
                if (item == null) continue;

                item.ParaNombre = NombreDe(item.Para);
                item.ParaMail = MailDe(item.Para);
                item.CreadoPorNombre = NombreDe(item.CreadoPor);

                dto.Items.Add(item);
            }

            // Both steps run on the complete list before sorting, so the final order applies to
            // whatever they leave.
            JuntarLotes(dto.Items, usuario);
            await CompletarVinculosAsync(db, dto.Items);

            dto.Items = dto.Items
                .OrderBy(i => i.Hecho)          // los activos arriba, los cumplidos al fondo
                .ThenBy(i => i.FechaHora)       // y, dentro de cada grupo, por fecha
                .ToList();

            dto.MiMail = MailValido(usuarios.FirstOrDefault(x => x.Numero == usuario)?.Email);

            if (dto.PuedeDelegar)
            {
                // Keeps users whose Habili is not true (null counts as false) and whose number is
                // positive.
                var habilitados = usuarios.Where(x => !x.Habili.GetValueOrDefault() && x.Numero > 0).ToList();

                dto.Usuarios = habilitados
                    .Select(x => new AgendaOpcionDTO
                    {
                        Numero = x.Numero,
                        Nombre = x.Nombre?.Trim() ?? $"Usuario {x.Numero}",
                        Mail = MailValido(x.Email)
                    })
                    .OrderBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                var numerosHabilitados = habilitados.Select(x => x.Numero).ToHashSet();

                var usuxgru = await db.Usuxgru.AsNoTracking()
                    .Select(ug => new { ug.Grupo, ug.Usuari })
                    .ToListAsync();

                // Maps each group number to the distinct kept users in it; groups with none of
                // them get no entry.
                var integrantes = usuxgru
                    .Where(ug => numerosHabilitados.Contains(ug.Usuari))
                    .GroupBy(ug => ug.Grupo)
                    .ToDictionary(g => (int)g.Key, g => g.Select(x => (int)x.Usuari).Distinct().ToList());

                dto.Grupos = await db.Grupos.AsNoTracking()
                    .Select(g => new AgendaOpcionDTO { Numero = g.Numero, Nombre = g.Nombre })
                    .ToListAsync();

                // Groups without an entry keep the DTO's default Integrantes, and a null name
                // becomes "Grupo n".
                dto.Grupos = dto.Grupos
                    .Select(g => integrantes.TryGetValue(g.Numero, out var nums)
                        ? new AgendaOpcionDTO
                        {
                            Numero = g.Numero,
                            Nombre = g.Nombre?.Trim() ?? $"Grupo {g.Numero}",
                            Integrantes = nums.ToList()
                        }
                        : new AgendaOpcionDTO { Numero = g.Numero, Nombre = g.Nombre?.Trim() ?? $"Grupo {g.Numero}" })
                    .OrderBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }

            dto.AvisoMail = await mailer.AvisoConfiguracionAsync(empresa);
            dto.WhatsAppDisponible = selrovik.Disponible(empresa);
            dto.WhatsAppVinculado = selrovik.Vinculado(empresa, usuario);

            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "abrir la agenda");
            // The partly filled DTO is passed to Fallar with a 500 error.
            return Fallar(dto, CreateGenericError("No se pudo abrir la agenda. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }
}
