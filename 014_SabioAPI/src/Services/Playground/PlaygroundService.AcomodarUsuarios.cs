using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Playground
{
    public sealed partial class PlaygroundService : ServiceErrorBase, SabioAPI.Interfaces.IPlaygroundService
    {
        /// <summary>
        /// Acomoda, en el esquema del alias, al vendedor de la tienda de la demo para que el
        /// POS pueda entrar. Si el ya marcado sigue vigente no toca nada; si no, elige entre
        /// los habilitados al que tiene más clientes (a igualdad, el de menor número), le pone
        /// la clave demo y desmarca a los demás. Nunca revienta: cualquier error solo se registra.
        /// </summary>
        private async Task AcomodarUsuariosDemoAsync(string alias)
        {
            // The catch wraps everything, including encryption and context creation, so the caller
            // never sees an exception from here.
            try
            {
                // Clave demo cifrada para el vendedor elegido.
                string clave = Comunes.EncriptadorWS.EncriptarCadena(ClaveDemo);

                // The context is created for this alias's schema, so every query and update below
                // touches only this store.
                await using SabioDbContext.SabioDbContext datos =
                    dbFactory.CreateDbContext(alias);

                var vendedoresDemo = await datos.Vendedores
                    .AsNoTracking()
                    .Where(v => v.Mail != null && v.Mail.StartsWith(MailVendedorDemo))
                    .Select(v => new { v.Numero, v.Passwd, v.Activo, v.Permiso, v.Deshab })
                    .ToListAsync();

                // Exactly one marked salesperson is required; with none or with several, the
                // selection below runs again so that only one keeps the demo mail.
                var demo = vendedoresDemo.Count == 1 ? vendedoresDemo[0] : null;

                // Ya quedó acomodado en una corrida anterior y sigue vigente: no se toca nada.
                if (demo != null && demo.Numero > 0 && demo.Permiso != 0
                    && demo.Deshab != true
                    && demo.Activo > DateTime.Today
                    && EsClaveDemo(demo.Passwd))
                {
                    return;
                }

                // Cantidad de clientes por vendedor en esta tienda.
                Dictionary<short, int> clientes = (await datos.Cuentas
                        .AsNoTracking()
                        .Where(c => c.Vended > 0)
                        .GroupBy(c => c.Vended)
                        .Select(g => new { Vendedor = g.Key, N = g.Count() })
                        .ToListAsync())
                    .ToDictionary(x => x.Vendedor, x => x.N);

                // Vendedores habilitados; se elige el de más clientes.
                var activos = await datos.Vendedores
                    .AsNoTracking()
                    .Where(v => v.Numero > 0 && v.Deshab != true)
                    .Select(v => new { v.Numero, v.Permiso })
                    .ToListAsync();

                // Most customers first, then the lowest number, so repeated runs over the same
                // data pick the same salesperson. A salesperson with no customers counts as 0 and
                // can still be chosen.
                var elegido = activos
                    .OrderByDescending(v => clientes.TryGetValue(v.Numero, out int n) ? n : 0)
                    .ThenBy(v => v.Numero)
                    .FirstOrDefault();

                // There is no enabled salesperson, so nothing is changed and the previous marks
                // stay as they are.
                if (elegido == null)
                {
                    return;
                }

                short permiso = elegido.Permiso;
                // A permission of 0 fails the validity check above and would force a new selection
                // on every run, so a nonzero value is looked up here. If neither user exists, the
                // result stays 0.
                if (permiso == 0)
                {
                    // Sin permiso propio: se toma el del usuario -100 o, si no está, el de seldetia.
                    permiso = await datos.Usuarios
                        .AsNoTracking()
                        .Where(u => u.Numero == -100 || u.Login == "seldetia")
                        .OrderBy(u => u.Numero == -100 ? 0 : 1)
                        .Select(u => u.Numero)
                        .FirstOrDefaultAsync();
                }

                // Los demás vendedores marcados como demo pierden la marca: mail y clave
                // quedan vacíos, así solo el elegido entra con la clave demo.
                await datos.Vendedores
                    .Where(v => v.Mail != null && v.Mail.StartsWith(MailVendedorDemo)
                        && v.Numero != elegido.Numero)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(v => v.Mail, (string)null)
                        .SetProperty(v => v.Passwd, (string)null));

                // This runs after the unmarking, whose filter excludes the chosen number, so the
                // chosen salesperson is never cleared by it. Each ExecuteUpdateAsync writes
                // straight to the database without SaveChanges.
                await datos.Vendedores
                    .Where(v => v.Numero == elegido.Numero)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(v => v.Mail, MailVendedorDemo + alias + MailVendedorDemoCola)
                        .SetProperty(v => v.Passwd, clave)
                        .SetProperty(v => v.Activo, ACTIVO_DEMO)
                        .SetProperty(v => v.Permiso, permiso));
            }
            catch (Exception ex)
            {
                // El acomodo es accesorio: nunca revienta la aprovisión.
                Comunes.MyLogger.logger.Warning(ex,
                    "Playground: no se pudo acomodar el vendedor de la tienda de la demo {Alias}", alias);
            }
        }
    }
}
