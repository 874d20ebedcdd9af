using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;


namespace SabioAPI.Services.Agenda;

#nullable disable
public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    public async Task<AgendaContactoDTO> EventosDeContactoAsync(string mail, CancellationToken ct = default)
    {
        AgendaContactoDTO resultado = new AgendaContactoDTO();
        try
        {
            (string Alias, int usuario) = Contexto();
            if (Alias == null)
                return AgendaService.Fallar(resultado, ServiceErrorBase.CreateUnauthorizedError(
                    "No se pudo identificar la empresa o el usuario."));
            string origen = (mail ?? string.Empty).Trim();
            string dir = origen.ToLowerInvariant();
            if (!MailReglas.DireccionValida(dir) || dir.Length > 120)
                return resultado;
            using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(Alias);
            List<int> hijos = await AgendaService.ClientesRecientesAsync(dir, Alias, db, ct);
            // The stored detail text is searched for these client-link fragments, so their shape
            // has to match how the detail payload writes the link type and id.
            List<string> marcas = hijos.Select(n => $"\"T\":{(int)AgendaVinculo.Cliente},\"I\":{n}").ToList();
            // The text filter only has room for three client fragments. Missing ones fall back to
            // the address so the SQL stays valid, and any extra clients are matched only in memory
            // by DelContacto.
            string c1 = marcas.ElementAtOrDefault(0) ?? dir;
            string c2 = marcas.ElementAtOrDefault(1) ?? dir;
            string c3 = marcas.ElementAtOrDefault(2) ?? dir;
            short u = (short)usuario;
            DateTime desde = AgendaService.Ahora().Date.AddDays(-60);
            List<AlertasModel> candidatas = await db.Alertas
                .AsNoTracking()
                .Where(a =>
                    (a.Usuari == u || a.Propie == u)
                    && a.Priori == Marca
                    && a.Detall != null
                    && ((a.Comple ?? 0M) < 100M || a.Vencim >= desde)
                    && (a.Detall.Contains(origen)
                        || a.Detall.Contains(dir)
                        || a.Detall.Contains(c1)
                        || a.Detall.Contains(c2)
                        || a.Detall.Contains(c3)))
                .ToListAsync(ct);
            // Contains is a rough text match, so every row is parsed again and checked against the
            // contact. Rows that don't parse drop out through OfType.
            List<AgendaItemDTO> reales = candidatas
                .Select(f => (Fila: f, P: AgendaService.LeerPayload(f.Detall)))
                .Where(r => AgendaService.DelContacto(r.P, hijos, dir))
                .Select(r => Mapear(r.Fila, usuario, Alias))
                .OfType<AgendaItemDTO>()
                .OrderBy(i => i.Mails.Contains(dir, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(i => i.Numero)
                .DistinctBy(i => i.Lote > 0 ? i.Lote : i.Numero)
                .ToList();
            DateTime ahora = AgendaService.Ahora();
            List<AgendaItemDTO> pendientes = reales.Where(i => i.FechaHora >= ahora).OrderBy(i => i.FechaHora).Take(5).ToList();
            // This yields at most five events. For example, with two upcoming events, the three
            // most recent others are added after them.
            resultado.Eventos = pendientes
                .Concat(reales.Except(pendientes).OrderByDescending(i => i.FechaHora).Take(5 - pendientes.Count))
                .ToList();
            return resultado;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            AgendaService.Registrar(ex, "buscar los eventos de un contacto del mail");
            return AgendaService.Fallar(resultado, ServiceErrorBase.CreateGenericError(
                "No se pudieron leer los eventos con ese contacto. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }

    /// <summary>El evento es del contacto si lo tiene entre sus mails o está atado a uno de sus clientes.</summary>
    private static bool DelContacto(Payload p, List<int> clientes, string dir) =>
        p != null && ((p.M?.Any(m => string.Equals(m.Trim(), dir, StringComparison.OrdinalIgnoreCase)) ?? false)
            || (p.V?.Any(v => v.T == (int)AgendaVinculo.Cliente && clientes.Contains(v.I)) ?? false));
}
