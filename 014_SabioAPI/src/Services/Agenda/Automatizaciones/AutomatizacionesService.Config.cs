/*
 * Checks and normalizes a SELROVIK automation config before it is saved, editing the DTO in place
 * as it goes. It returns the first error message it finds, or null when the config is valid.
 * Earlier edits stay on the DTO even when a later check fails. It reads the responsible user and
 * the menu branches from the company database chosen by the alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public sealed partial class AutomatizacionesService
{
    /// <summary>Revisa la configuración que se quiere guardar para la plantilla SELROVIK: quién puede asignarla, el responsable y la rama del menú donde aparece. El responsable y la rama se buscan en la empresa del alias. Devuelve un mensaje con lo que está mal, o nulo si está todo bien.</summary>
    public async Task<string?> ValidarConfigAsync(
        AutomatizacionConfigDTO config,
        AutomatizacionConfigDTO? anterior,
        AutomatizacionUsuario? usuario,
        string? alias)
    {
        // Only the SELROVIK template is checked; any other template passes with no changes.
        if (config.Plantilla != "SELROVIK")
        {
            return null;
        }

        // Choosing the creator as responsible is stored as 0, meaning no responsible. For example,
        // CreadoPor 7 and Responsable 7 becomes Responsable 0.
        if (config.Responsable == config.CreadoPor)
        {
            config.Responsable = 0;
        }

        config.Rama = string.IsNullOrWhiteSpace(config.Rama) ? null : config.Rama.Trim();

        // A new config counts as a change when it has a responsible or is shown in the menu. An
        // existing config is compared field by field with the previous one. The branch is compared
        // only while Menu is on, ignoring case.
        bool quiereCambiarAParaOtro = anterior is null
            ? config.Responsable > 0 || config.Menu
            : config.Responsable != anterior.Responsable
                || config.Menu != anterior.Menu
                || (config.Menu && !string.Equals(config.Rama, anterior.Rama, StringComparison.OrdinalIgnoreCase));

        if (quiereCambiarAParaOtro && !PuedeAsignar(usuario))
        {
            return "Asignarla a otra persona o mostrarla en el menú lo hace quien administra la Seguridad (o el supervisor): reparte permisos.";
        }

        if (config.Responsable > 0)
        {
            await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

            short numero = (short)config.Responsable;

            var responsable = await dbContext.Usuarios
                .AsNoTracking()
                .Where(x => x.Numero == numero)
                .Select(x => new { x.Nombre, x.Login, x.Habili })
                .FirstOrDefaultAsync();

            if (responsable is null)
            {
                return "Ese usuario no existe en esta empresa: elegí otro.";
            }

            // Habili true marks a disabled user. A disabled user is rejected only when newly
            // chosen, so a previously saved responsible still passes.
            if (responsable.Habili == true && config.Responsable != anterior?.Responsable)
            {
                return "Ese usuario está deshabilitado: elegí otro.";
            }

            // When Nombre is blank, the trimmed Login is used instead, and that may be null.
            config.ResponsableNombre = string.IsNullOrWhiteSpace(responsable.Nombre)
                ? responsable.Login?.Trim()
                : responsable.Nombre.Trim();
        }
        else
        {
            config.ResponsableNombre = null;
        }

        if (config.Menu && config.Rama is not null)
        {
            await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

            // All codes are loaded and matched in memory after trimming, so stored codes with
            // padding still match.
            List<string> codigos = await dbContext.Arbol
                .AsNoTracking()
                .Select(a => a.Codigo)
                .ToListAsync();

            string? codigo = codigos
                .Select(c => (c ?? string.Empty).Trim())
                .FirstOrDefault(c => string.Equals(c, config.Rama, StringComparison.OrdinalIgnoreCase));

            if (codigo is null)
            {
                return "Esa rama del menú ya no existe: elegí otra.";
            }

            // The stored spelling replaces the typed one, so "ventas" is saved as "VENTAS" if that
            // is the code.
            config.Rama = codigo;
        }

        return null;
    }
}
