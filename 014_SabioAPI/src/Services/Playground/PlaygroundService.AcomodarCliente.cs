/*
 * Moves the demo customer's login onto a real debtor account in the database chosen by the alias.
 * It reads the row that holds the demo mail and stops if that row already has positive Numint and
 * Numero. Otherwise it picks the lowest-Numint account that passes the filters, settles a Permiso,
 * clears the old demo row and writes the demo credentials onto the chosen one. Any exception is
 * logged as a warning instead of being thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
{
    /// <summary>Acomoda el cliente de la demo en el cliente de la Playground antes del login.</summary>
    public async Task AcomodarClienteAsync(string alias)
    {
        try
        {
            await using SabioDbContext.SabioDbContext context = dbFactory.CreateDbContext(alias);

            // Lo que la demo ya tiene cargado.
            var actual = await context.Cuentas.AsNoTracking()
                .Where(c => c.Mail == "demo.cliente@melvaza.test")
                .Select(c => new { c.Numint, c.Numero, c.Permiso })
                .FirstOrDefaultAsync();
            // The pattern also fails on null, so a missing demo row goes on to the search.
            if (actual is { Numint: > 0, Numero: > 0 })
            {
                return;
            }

            // Left as an IQueryable, so Contains becomes a subquery inside the next SQL statement.
            IQueryable<short> deudores = context.Tipocuenta.Where(t => t.Esdeud == true).Select(t => t.Numero);

            // El cliente real: el mas viejo por Numint que cumple los filtros.
            var real = await context.Cuentas.AsNoTracking()
                .Where(c => c.Numint > 0 && c.Numero > 0
                    && deudores.Contains(c.Tipo)
                    && (c.Habili == null || c.Habili == false)
                    && (int)c.Regiva > 0
                    && c.Nombre != null)
                .OrderBy(c => c.Numint)
                .Select(c => new { c.Numint, c.Permiso })
                .FirstOrDefaultAsync();
            // With no eligible account, nothing is changed, not even the old demo row.
            if (real == null)
            {
                return;
            }

            // Example: demo Permiso 0 and real Permiso 3 gives 3.
            short permiso = actual != null && actual.Permiso > 0 ? actual.Permiso : real.Permiso;
            if (permiso <= 0)
            {
                // FirstOrDefaultAsync yields 0 when no such login exists, so permiso can stay 0.
                permiso = await context.Usuarios.AsNoTracking().Where(u => u.Login == "seldetia")
                    .Select(u => u.Numero).FirstOrDefaultAsync();
            }

            // La fila vieja de la demo deja de tener mail y contraseña.
            if (actual != null)
            {
                // Runs at once, before the new row receives the mail, so only one account carries
                // the demo mail afterwards.
                await context.Cuentas
                    .Where(c => c.Numint == actual.Numint)
                    .ExecuteUpdateAsync(u =>
                        u.SetProperty(c => c.Mail, (string?)null)
                         .SetProperty(c => c.Passwd, (string?)null));
            }

            string clave = EncriptadorWS.EncriptarCadena(ClaveDemo);
            // Activo gets today's date with no time part.
            await context.Cuentas
                .Where(c => c.Numint == real.Numint)
                .ExecuteUpdateAsync(u =>
                    u.SetProperty(c => c.Movil, TelefonoDemo)
                     .SetProperty(c => c.Mail, "demo.cliente@melvaza.test")
                     .SetProperty(c => c.BuscarPor, false)
                     .SetProperty(c => c.Busca, false)
                     .SetProperty(c => c.Validar, false)
                     .SetProperty(c => c.Passwd, clave)
                     .SetProperty(c => c.Permiso, permiso)
                     .SetProperty(c => c.Resenna, false)
                     .SetProperty(c => c.Activo, DateTime.Today));
        }
        catch (Exception error)
        {
            // Un paso que falla no frena la creación de la Playground.
            MyLogger.logger.Warning(error, "Playground: no se pudo acomodar el cliente de la tienda de la demo {Alias}", alias);
        }
    }
}
