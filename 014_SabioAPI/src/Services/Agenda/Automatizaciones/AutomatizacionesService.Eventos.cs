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
    /// <summary>Revisa un evento histórico a mano: tiene que decir al menos una orden o consulta de Sage 300 (no el mensaje que manda el propio programa) y tiene que haber al menos un destinatario con correo y habilitado, en la empresa del alias. Devuelve el mensaje de error, o nulo si está bien.</summary>
    public async Task<string?> ValidarEventoManualAsync(AutomatizacionEventoDTO e, string? alias)
    {
        // A null list counts as empty, and blank entries are dropped before the count check.
        List<string> sentencias = (e.Sentencias ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToList();

        if (sentencias.Count == 0)
        {
            return "Escribí al menos una orden o consulta de Sage 300 (sin ;).";
        }

        // Any single statement matching the detector rejects the whole event.
        if (sentencias.Any(AutomatizacionDetector.OrigenEntrante))
        {
            return "Las sentencias de Sage 300 no pueden ser sqlAfter_save ni sqlRun_program: ese mensaje lo manda el programa, no el calendario.";
        }

        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

        // An empty Destinatarios matches no users, so the check below returns the error.
        List<(string? Login, bool? Habili)> usuarios = await dbContext.Usuarios
            .AsNoTracking()
            .Where(u => e.Destinatarios.Contains(u.Numero))
            .Select(u => new ValueTuple<string?, bool?>(u.Login, u.Habili))
            .ToListAsync();

        // A user passes only if not disabled and its Login contains "@", taken as an email
        // address.
        return usuarios.Any(u => u.Habili != true && u.Login is not null && u.Login.Contains("@"))
            ? null
            : "Tiene que haber al menos un destinatario habilitado, con correo, entre los de esta tarea.";
    }
}
