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
    /// <summary>Los usuarios que se pueden elegir como responsable de una tarea, en la empresa donde hay que mandar el mensaje. Los que están inhabilitados quedan afuera.</summary>
    public async Task<List<AutomatizacionOpcionDTO>> ObtenerUsuariosDestinoAsync(string? alias)
    {
        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

        List<short> seguridadesD = await dbContext.Cuentas
            .AsNoTracking()
            .Select(c => c.Permiso)
            .Distinct()
            .ToListAsync();

        List<short> seguridadesVendedores = await dbContext.Vendedores
            .AsNoTracking()
            .Select(v => v.Permiso)
            .Distinct()
            .ToListAsync();

        // Only positive Permiso values from Cuentas and Vendedores count; if none are positive the
        // set is empty and the filter below lets every enabled user through.
        HashSet<short> plantillas = seguridadesD.Concat(seguridadesVendedores).Where(n => n > 0).ToHashSet();

        // Habili true means disabled, so null and false are both kept as enabled.
        var usuarios = await dbContext.Usuarios
            .AsNoTracking()
            .Where(u => u.Habili == null || u.Habili == false)
            .Select(u => new { u.Numero, u.Nombre, u.Login })
            .ToListAsync();

        // A user is kept when its Numero does not appear among the collected Permiso values, or when
        // that set is empty.
        var opciones = usuarios
            .Where(u => plantillas is not { Count: > 0 } || !plantillas.Contains(u.Numero))
            .ToList();

        // A blank Nombre falls back to the trimmed Login, then to "Usuario {Numero}", so the sort
        // key is always text.
        return opciones
            .Select(u => new AutomatizacionOpcionDTO
            {
                Numero = u.Numero,
                Nombre = string.IsNullOrWhiteSpace(u.Nombre) ? u.Login?.Trim() ?? $"Usuario {u.Numero}" : u.Nombre.Trim(),
            })
            .OrderBy(u => u.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Los usuarios habilitados de la empresa del que pregunta: número, nombre y login.</summary>
    public async Task<IReadOnlyList<(int NUMERO, string NOMBRE, string LOGIN)>> UsuariosAsync()
        => [.. (await ListarUsuariosAsync()).Select(u => (u.numero, u.nombre, u.login ?? string.Empty))];
}
