/*
 * Gets a user's open follow-ups, using the cached list under the alias-and-user key until it
 * expires and otherwise rebuilding it from incomplete alerts whose detail payload carries an Sc
 * value.
 */
using SabioAPI.Services.Mcp;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    private async Task<List<SeguimientoAbierto>> SeguimientosAbiertosAsync(string alias, int usuario, CancellationToken ct = default)
    {
        // Si no hay copia viva en memoria se reconstruye de las alertas no completadas.
        string clave = ClaveUsuario(alias, usuario);
        // An expired entry is not returned; it is rebuilt and overwritten below.
        if (Seguimientos.TryGetValue(clave, out (List<SeguimientoAbierto> Lista, DateTime Vence) vivo) && vivo.Vence > DateTime.UtcNow)
            return vivo.Lista;
        var usuarioCorto = (short)usuario;
        await using var db = dbFactory.CreateDbContext(alias);
        List<AlertasModel> alertas = await db.Alertas
            .AsNoTracking()
            .Where(a => a.Usuari == usuarioCorto && a.Priori == Marca && (a.Comple ?? 0) < 100 && a.Detall != null && a.Detall.Contains("\"Sc\""))
            .ToListAsync(ct);
        // Details that fail to parse become an empty Payload, so they drop out at the Sc check.
        List<SeguimientoAbierto> reconstruido = alertas
            .Select(a => (Alerta: a, Payload: LeerPayload(a.Detall) ?? new Payload()))
            .Where(x => x.Payload.Sc is not null)
            .Select(x => new SeguimientoAbierto(x.Alerta.Numero, x.Alerta.Asunto?.Trim() ?? string.Empty, x.Payload.Sb ?? string.Empty, x.Payload.Sc!))
            .ToList();
        // Pruning runs only past the cap and removes only expired entries, so the cache can stay
        // above it.
        if (Seguimientos.Count > MaxSeguimientosEnMemoria)
        {
            DateTime ahora = DateTime.UtcNow;
            foreach (KeyValuePair<string, (List<SeguimientoAbierto>, DateTime)> v in Seguimientos.Where(p => p.Value.Item2 <= ahora).ToList())
                Seguimientos.TryRemove(v);
        }
        // An empty list is cached too, so users without follow-ups are not queried again until
        // expiry.
        Seguimientos[clave] = (reconstruido, DateTime.UtcNow.Add(VidaSeguimientos));
        return reconstruido;
    }
}
