using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Enlace del clic de anuncio con el ticket.
/// </summary>
public static class CrmAnunciosClics
{
    // Atomico: la guarda va en el WHERE, no un read-modify-write.
    public static async Task VincularTicketAsync(SabioDbContext.SabioDbContext db,
        int ticket, int cuenta, string conversacion, string contactoRed,
        CancellationToken ct = default)
    {
        var enTicket = ticket;
        // A cuenta of zero or less is stored as null, not as account 0.
        var deCuenta = cuenta > 0 ? cuenta : (int?)null;

        // Only clics still unlinked are claimed, so a clic already tied to another ticket keeps
        // it; a blank conversation links nothing.
        if (!string.IsNullOrWhiteSpace(conversacion))
            await db.Crm_Clics_Anuncios
                .Where(c => c.Conversacion == conversacion && c.Ticket == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.Ticket, (int?)enTicket)
                    .SetProperty(c => c.Cuenta, deCuenta), ct);

        // El clic mas reciente ya ligado al ticket.
        await ApuntarTicketAsync(db, ticket, await db.Crm_Clics_Anuncios.AsNoTracking()
            .Where(c => c.Ticket == ticket)
            .OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Numero)
            .Select(c => (int?)c.Numero)
            .FirstOrDefaultAsync(ct), contactoRed, ct);
    }

    /// <summary>Enlaza el clic al ticket y guarda el contacto de red del ticket
    /// si aun no tiene uno.</summary>
    public static async Task ApuntarTicketAsync(SabioDbContext.SabioDbContext db,
        int ticket, int? clic, string contactoRed, CancellationToken ct)
    {
        // A null clic leaves Clicanuncio untouched, so no existing link is erased.
        if (clic is int numero)
            await db.Crm_Relaciones.Where(r => r.Numero == ticket)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Clicanuncio, numero), ct);

        var red = string.IsNullOrWhiteSpace(contactoRed) ? null : contactoRed.Trim();
        // The Contactored null guard means the first handle recorded is kept and later ones are
        // ignored.
        if (red != null)
        {
            // Trimmed handle is cut to 80 characters; a 95-character handle keeps its first 80.
            red = red.Length <= 80 ? red : red[..80];
            await db.Crm_Relaciones
                .Where(r => r.Numero == ticket && r.Contactored == null)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Contactored, red), ct);
        }
    }

    /// <summary>
    /// Frees every clic of the ticket so a later link can claim them; Clicanuncio on the ticket is
    /// not reset.
    /// </summary>
    public static Task SoltarTicketAsync(SabioDbContext.SabioDbContext db,
        int ticket, CancellationToken ct = default)
        => db.Crm_Clics_Anuncios.Where(c => c.Ticket == ticket)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Ticket, (int?)null), ct);
}
