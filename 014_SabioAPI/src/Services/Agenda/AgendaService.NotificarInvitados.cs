/*
 * Sends calendar cancellation mails for agenda alert rows whose payload has Pm set. It parses the
 * payload of each row marked with Marca and loads the names and addresses of the row owners and
 * the acting user in one query. It then clears the stored Iv flag of the affected rows
 * concurrently. Finally it mails a CANCEL .ics to each chosen recipient, one at a time, logging
 * failed sends instead of stopping.
 */
using System.Net.Mail;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        async Task NotificarInvitados(string alias, bool soloInvitados, int usuario, bool sacado, IReadOnlyList<AlertasModel> filas, CancellationToken ct)
        {
            // Rows whose Priori differs from Marca get a null payload, which the Pm filter drops,
            // so every kept pair has a non-null payload.
            var leidas = filas.Select(f => (fila: f, pl: f.Priori == Marca ? LeerPayload(f.Detall) : null))
                .Where(x => x.pl?.Pm == true).Select(x => (x.fila, x.pl)).ToList();
            if (leidas.Count == 0) return;

            List<(short Numero, string Nombre, string? Email)> datos;
            using (var db = dbFactory.CreateDbContext(alias))
            {
                // One query covers every row owner plus the acting user, and Distinct keeps
                // repeated numbers out of the Contains list.
                var nums = leidas.Select(y => y.fila.Usuari).Append((short)usuario).Distinct().ToList();
                var lista = await db.Usuarios.AsNoTracking().Where(x => nums.Contains(x.Numero))
                    .Select(x => new { x.Numero, x.Nombre, x.Email }).ToListAsync();
                datos = lista.Select(x => (x.Numero, Nombre: x.Nombre?.Trim() ?? $"Usuario {x.Numero}", Email: MailValido(x.Email))).ToList();
            }
            // If the acting user is not found, the mail names "Alguien" as the sender and suMail
            // stays null.
            var quien = datos.Where(x => x.Numero == usuario).Select(x => x.Nombre).FirstOrDefault() ?? "Alguien";
            var suMail = datos.Where(x => x.Numero == usuario).Select(x => x.Email).FirstOrDefault();

            // A row that still exists no longer counts its invitation as sent.
            async Task CancelarEnviados((AlertasModel fila, Payload? pl) x)
            {
                await using var db = dbFactory.CreateDbContext(alias);
                var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == x.fila.Numero && a.Priori == Marca);
                if (LeerPayload(fila?.Detall) is not { Iv: true } p) return;
                p.Iv = false;
                fila!.Detall = Serializar(p);
                await db.SaveChangesAsync();
            }
            // Each update opens its own context because the updates run concurrently.
            await Task.WhenAll(leidas.Where(x => x.pl!.Iv).Select(CancelarEnviados));
            foreach (var (fila, pl) in leidas)
            {
                var porMail = !soloInvitados && (pl!.U?.Contains("por mail", StringComparison.OrdinalIgnoreCase) ?? false);
                // This check uses the payload read at the start, so a row whose Iv was just
                // cleared in the database is still mailed here.
                if (!pl!.Pm || !porMail && !pl.Iv) continue;
                var destinos = new List<string>();
                // When Lo is above zero, only the row numbered Lo mails the invited list; with Lo
                // = 7, rows 5 and 6 add no one. When sacado is set, no list is added at all.
                if (!sacado && (pl.Lo <= 0 || fila.Numero == pl.Lo)) destinos.AddRange(porMail ? (pl.M ?? new()) : Invitados(pl, suMail));
                if (porMail && pl.Mu)
                {
                    var suya = datos.Where(x => x.Numero == fila.Usuari).Select(x => x.Email).FirstOrDefault();
                    // Only the owner's address is checked against the list, so repeats already
                    // inside M or the invited list stay.
                    if (suya != null && !destinos.Contains(suya, StringComparer.OrdinalIgnoreCase)) destinos.Add(suya);
                }
                if (destinos.Count == 0) continue;
                var item = Mapear(fila, fila.Usuari, alias);
                if (item == null) continue;

                var titulo = item.Titulo.Length > 0 ? item.Titulo : "Evento";
                var ics = new AgendaAdjunto("cancelado.ics", Encoding.UTF8.GetBytes(AgendaIcs.Cancelacion(item, suMail)), "text/calendar; method=CANCEL; charset=UTF-8");
                var cuerpo = CuerpoCancelado(titulo, item.FechaHora, quien, sacado);
                foreach (var c in destinos)
                {
                    // Each recipient gets a separate mail, and CancellationToken.None means ct
                    // does not stop these sends.
                    var nota = await mailer.EnviarDeAsync(alias, usuario, [c], suMail, $"Cancelado: {titulo}", cuerpo, [ics], CancellationToken.None);
                    if (nota.Error != null) MyLogger.logger.Warning("Agenda · no salió la cancelación del evento {Numero} a {Mail} (empresa {Alias}): {Motivo}", fila.Numero, c, alias, nota.Error);
                }
            }
        }
    }
}
