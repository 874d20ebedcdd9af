/*
 * Builds one diagnostic row per requested user number. Users with their depot names, group names
 * and three permission counts are loaded in separate no-tracking queries, then matched to each
 * user in memory by number. Rows come out ordered by login, and screen data is optionally added
 * afterwards, one user at a time.
 */
using Microsoft.EntityFrameworkCore;
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        public async Task<List<UsuarioDiagnosticoFilaDTO>> ArmarFilasAsync(
            SabioDbContext.SabioDbContext db,
            List<short> numeros,
            CancellationToken ct,
            bool incluirPantallas = false)
        {
            // An empty list returns at once, so no query is sent.
            if (numeros.Count == 0)
                return new List<UsuarioDiagnosticoFilaDTO>();

            // GroupJoin plus SelectMany over DefaultIfEmpty acts as a left join: a user whose
            // Deposi matches no depot still gets a row, with DepNombre null. Numbers absent from
            // Usuarios yield no row at all.
            var usuarios = await db.Usuarios.AsNoTracking()
                .Where(u => numeros.Contains(u.Numero))
                .GroupJoin(
                    db.Depositos.AsNoTracking(),
                    u => u.Deposi,
                    dep => dep.Numero,
                    (u, depJoin) => new { u, depJoin })
                .SelectMany(
                    t => t.depJoin.DefaultIfEmpty(),
                    (t, dep) => new { t.u, DepNombre = dep != null ? dep.Nombre : null })
                .ToListAsync(ct);

            // This is an inner join, so memberships pointing to a missing group are dropped; a
            // user in two groups gives two rows here.
            var gruposRows = await (
                from x in db.Usuxgru.AsNoTracking()
                join g in db.Grupos.AsNoTracking()
                    on x.Grupo equals g.Numero
                where numeros.Contains(x.Usuari)
                select new { x.Usuari, GrupNombre = g.Nombre }
            ).ToListAsync(ct);

            var permisosPorUsuario = await db.Perusuarios.AsNoTracking()
                .Where(p => numeros.Contains(p.Usuari))
                .GroupBy(p => p.Usuari)
                .Select(g => new { Usuari = g.Key, Cant = g.Count() })
                .ToListAsync(ct);

            // Counts Cuentas rows whose Permiso equals a requested user number; the next query
            // does the same for Vendedores.
            var permisosPorModelo = await db.Cuentas.AsNoTracking()
                .Where(c => numeros.Contains(c.Permiso))
                .GroupBy(c => c.Permiso)
                .Select(g => new { Permiso = g.Key, Cant = g.Count() })
                .ToListAsync(ct);

            var permisosPorVendedor = await db.Vendedores.AsNoTracking()
                .Where(v => numeros.Contains(v.Permiso))
                .GroupBy(v => v.Permiso)
                .Select(g => new { Permiso = g.Key, Cant = g.Count() })
                .ToListAsync(ct);

            var hoy = DateTime.UtcNow.Date;
            var resultado = new List<UsuarioDiagnosticoFilaDTO>();

            foreach (var t in usuarios.OrderBy(x => x.u.Login))
            {
                var u = t.u;
                var email = u.Email ?? "";
                var emailValido = FuncionesComunes.SonMailsValidos(email);
                // Whole days between today and the Activo date, truncated; an Activo 91 days back
                // gives 91, and a future date gives a negative value.
                int? diasActivo = u.Activo is not null
                    ? (int)(hoy - u.Activo.Value.Date).TotalDays
                    : null;

                // ClaveVencidaPortal is true when Activo is null, the email fails validation, or
                // more than 90 days have passed, so 91 days sets it and 90 does not. DepositoOk
                // needs both a positive Deposi and a matching depot. Missing counts default to 0.
                resultado.Add(new UsuarioDiagnosticoFilaDTO
                {
                    Numero = u.Numero,
                    Login = u.Login ?? "",
                    Nombre = u.Nombre ?? "",
                    EsRoot = u.Esroot ?? false,
                    Bloqueado = u.Habili ?? false,
                    TieneClaveUrl = !string.IsNullOrWhiteSpace(u.Url),
                    Email = u.Email,
                    EmailValido = emailValido,
                    Activo = u.Activo,
                    DiasActivo = diasActivo,
                    ClaveVencidaPortal = u.Activo is null
                        || !emailValido
                        || diasActivo > 90,
                    Deposi = u.Deposi,
                    DeposiNombre = t.DepNombre,
                    DepositoOk = u.Deposi > 0 && t.DepNombre != null,
                    Area = u.Area,
                    Unineg = u.Unineg,
                    Ptovta = u.Ptovta ?? 0,
                    Grupos = gruposRows
                        .Where(g => g.Usuari == u.Numero)
                        .Select(g => g.GrupNombre ?? "")
                        .Where(n => n.Length > 0)
                        .ToList(),
                    PermisosParticulares = permisosPorUsuario
                        .FirstOrDefault(p => p.Usuari == u.Numero)?.Cant ?? 0,
                    CuentasQueHeredan = permisosPorModelo
                        .FirstOrDefault(c => c.Permiso == u.Numero)?.Cant ?? 0,
                    VendedoresQueHeredan = permisosPorVendedor
                        .FirstOrDefault(v => v.Permiso == u.Numero)?.Cant ?? 0,
                    FantasmaB2B = EsFantasmaB2B(u),
                    EsSoporteSabio = EsSoporteSabio(u.Login),
                });
            }

            // Runs only after every row exists, filling each row in place with one awaited call
            // per user, in login order.
            if (incluirPantallas)
            {
                foreach (var fila in resultado)
                    fila.PantallasSeguridad =
                        await FotoPantallasUsuarioAsync(db, fila.Numero, ct);
            }

            return resultado;
        }
    }
}
