/*
 * Lists a tenant's internal users filtered by the request's criteria, and proposes a free login
 * when a requested one already belongs to another user. ListarAsync checks the permission unless
 * called as operator supervisor, then loads every user and the group map once. It filters in
 * memory and, when an inactivity window is asked for, joins one grouped query over documents. It
 * then caps the rows. ProponerLoginLibreAsync works on a context the caller owns and returns the
 * holder of the clashing login alongside the proposal.
 */
using System.Data;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    public async Task<UsuarioListadoResultDTO> ListarAsync(string alias, UsuarioListarRequestDTO request, CancellationToken ct, bool operadorSupervisor)
    {
        // El operador supervisor (modo operador) no consulta permisos contra la base del tenant.
        string? denegado = operadorSupervisor ? null : await FaltaPermisoAsync(alias, "ABMUSUARIO");
        // A denial returns before any tenant context is opened, so nothing is read from the
        // database.
        if (denegado != null)
        {
            return new UsuarioListadoResultDTO { Success = false, Mensaje = ParaElAgente(denegado) };
        }

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // The whole user table is read, and every filter below runs in memory; the duplicate test
        // scans all users for each candidate.
        List<UsuariosModel> todos = await db.Usuarios.AsNoTracking().ToListAsync(ct);
        Dictionary<short, List<string>> gruposDe = await GruposPorUsuarioAsync(db, ct);

        var r = new UsuarioListadoResultDTO { Success = true };

        // Detecciones que trabajan sobre todos los internos, una sola vez.
        Dictionary<string, int> porMail = todos
            .Select(u => MailNorm(u.Email))
            .Where(m => m.Contains('@', StringComparison.Ordinal))
            .GroupBy(m => m, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var seleccion = new List<UsuariosModel>();
        foreach (UsuariosModel u in todos)
        {
            string login = (u.Login ?? "").Trim();
            if (!request.IncluirSoporteYTienda && (EsSoporteSabio(login) || EsFantasmaB2B(u)))
            {
                // Every support or B2B entry is skipped, but only the first ten are named in
                // Excluidos.
                if (r.Excluidos.Count < 10) { r.Excluidos.Add(Nombrar(u)); }
                continue;
            }
            // A null Habili counts as false when compared to the Bloqueados filter.
            bool bloq = u.Habili ?? false;
            if (request.Bloqueados != null && bloq != request.Bloqueados.Value)
            {
                continue;
            }
            if (request.Supervisores != null && (u.Esroot ?? false) != request.Supervisores.Value)
            {
                continue;
            }
            // With SinClave set, only users whose Url is blank stay.
            if (request.SinClave && !string.IsNullOrWhiteSpace(u.Url))
            {
                continue;
            }
            // Duplicados keeps a user only if some other user number shares the mail and passes
            // EsMismaPersona on the names.
            if (request.Duplicados && !todos.Any(x => x.Numero != u.Numero
                                                      && MismoMailQue(MailNorm(u.Email), x.Email)
                                                      && EsMismaPersona(u.Nombre, x.Nombre)))
            {
                continue;
            }
            // Users missing from the group map count as having no groups.
            if (request.SinGrupos && gruposDe.GetValueOrDefault(u.Numero, new List<string>()).Count > 0)
            {
                continue;
            }
            seleccion.Add(u);
        }

        // The pattern is false for null, zero or negative months, and an empty selection skips the
        // query, leaving ConActividad unset.
        if (request.SinActividadMeses is > 0 && seleccion.Count > 0)
        {
            r.ConActividad = true;
            List<short> numeros = seleccion.Select(u => u.Numero).ToList();
            // One grouped query gives, per responsible user number, the document count and the
            // latest date.
            var actividad = await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Respon_Num != null && numeros.Contains(v.Respon_Num.Value))
                .GroupBy(v => v.Respon_Num!.Value)
                .Select(g => new
                {
                    Numero = g.Key,
                    Generados = g.Count(),
                    Ultimo = g.Max(x => (DateTime?)x.Fecha)
                })
                .ToListAsync(ct);
            var porNumero = actividad.ToDictionary(a => a.Numero);

            // DateTime.Today is midnight, so with 3 months the cutoff is midnight three months
            // before today.
            DateTime corte = DateTime.Today.AddMonths(-request.SinActividadMeses.Value);
            seleccion = seleccion.Where(u =>
            {
                var pu = porNumero.GetValueOrDefault(u.Numero);
                // A user stays when they have no documents at all, or when their latest date is
                // strictly before the cutoff.
                return pu == null || (pu.Ultimo != null && pu.Ultimo.Value < corte);
            }).ToList();

            // Activity rows repeat the plain row fields and add the document count and the last
            // date.
            r.Filas = seleccion.Select(u =>
            {
                var pu = porNumero.GetValueOrDefault(u.Numero);
                return new UsuarioListadoFilaDTO
                {
                    Numero = u.Numero,
                    Login = (u.Login ?? "").Trim(),
                    Nombre = (u.Nombre ?? "").Trim(),
                    Email = (u.Email ?? "").Trim(),
                    Bloqueado = u.Habili ?? false,
                    EsRoot = u.Esroot ?? false,
                    SinClave = string.IsNullOrWhiteSpace(u.Url),
                    CompartenElMail = porMail.GetValueOrDefault(MailNorm(u.Email)),
                    DobleDeNumero = todos.Any(x => x.Numero != u.Numero
                                                   && MismoMailQue(MailNorm(u.Email), x.Email)
                                                   && EsMismaPersona(u.Nombre, x.Nombre)),
                    Grupos = gruposDe.GetValueOrDefault(u.Numero, new List<string>()),
                    ComprobantesGenerados = pu?.Generados ?? 0,
                    UltimoComprobante = pu?.Ultimo
                };
            }).ToList();
        }
        else
        {
            // Without the activity step, null is passed where activity data would go.
            r.Filas = seleccion.Select(u => FilaDeListado(u, gruposDe, porMail, null)).ToList();
        }

        // Largest number of users sharing one mail, e.g. counts 3 and 1 give 3, reported; a top
        // count of 2 reports 0.
        int buzon = porMail.Values.Count == 0 ? 0 : porMail.Values.Max();
        r.BuzonCompartido = buzon > 2 ? buzon : 0;
        // The count is taken before the cap so the message can tell how many were left out.
        r.TotalSinTope = r.Filas.Count;
        // Tope 0 or below becomes 50, 500 becomes 200, 7 stays 7.
        int tope = Math.Clamp(request.Tope <= 0 ? 50 : request.Tope, 1, 200);
        if (r.Filas.Count > tope)
        {
            r.Filas = r.Filas.Take(tope).ToList();
        }
        r.Mensaje = r.TotalSinTope == 0
            ? "Ningún interno cumple esos criterios."
            : r.TotalSinTope + " interno(s) cumplen" + (r.Filas.Count < r.TotalSinTope ? "; van los primeros " + r.Filas.Count : "") + ".";
        return r;
    }

    /// <summary>Propone un login libre cuando el pedido ya está tomado por otro
    /// interno; devuelve también quién lo tiene.</summary>
    public async Task<(string Login, string? Tomado)> ProponerLoginLibreAsync(UsuarioDetalleDTO actual, string? pedido, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(pedido))
        {
            return (actual.Login, null);
        }
        string normalizado = LoginCorto(pedido);
        // A blank or empty short form, or one that folds to the current login, keeps the current
        // login with no holder.
        if (normalizado.Length == 0 || Fold(normalizado) == Fold(actual.Login))
        {
            return (actual.Login, null);
        }
        // All other users are read, so the current user never clashes with themselves.
        var es = await db.Usuarios.AsNoTracking().Where(u => u.Numero != actual.Numero)
            .Select(u => new { u.Numero, u.Login, u.Nombre })
            .ToListAsync(ct);
        // The clash test compares the trimmed login, ignoring case, with the short form; it does
        // not fold.
        var igual = es.FirstOrDefault(u => string.Equals((u.Login ?? "").Trim(), normalizado, StringComparison.OrdinalIgnoreCase));
        if (igual == null)
        {
            return (normalizado, null);
        }
        // Short forms of all other logins form the taken set, ignoring case, from which
        // PrimerLoginLibre picks a new login using the short form of the user's name.
        HashSet<string> tomados = es.Select(u => LoginCorto(u.Login)).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string nuevo = PrimerLoginLibre(normalizado, LoginCorto(actual.Nombre), tomados);
        // The holder is reported as their login, followed by their name in parentheses when one is
        // set.
        string quien = (igual.Login ?? "").Trim() + (string.IsNullOrWhiteSpace(igual.Nombre) ? "" : " (" + igual.Nombre.Trim() + ")");
        return (nuevo, quien);
    }
}
