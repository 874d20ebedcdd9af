using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
{
    /// <summary>
    /// Registra un disparo de la automatización si está activa. Con clave, solo si ya pasó
    /// el tiempo de espera desde su último salto.
    /// Devuelve true si registró el disparo, false si no.
    /// </summary>
    private async Task<bool> IntentarDispararAsync(Fila fila, string? alias, int esperaMinutos, string? clave)
    {
        // candado por tenant + automatización: dos disparos del mismo alias no se atropellan
        var candado = Candado(alias, fila.Codigo);
        // The lock spans the whole read-modify-write of Memo2, so concurrent triggers of one
        // automation cannot overwrite each other's Veces or Saltos. It is released in finally,
        // even on early returns or errors.
        await candado.WaitAsync();
        try
        {
        await using var ctx = _dbFactory.CreateDbContext(alias);

        var config = await ctx.Parametros
            .FirstOrDefaultAsync(p => p.Empres == fila.Empres && p.Codigo == fila.Codigo);
        // A missing parameter row counts as inactive, the same as Boole1 being null or false, so
        // nothing is recorded.
        if (config?.Boole1 != true)
            return false;

        // If Memo2 cannot be read, the state starts fresh: zero triggers and no keys.
        var estado = AutomatizacionJson.Leer<AutomatizacionEstadoDTO>(config.Memo2)
                     ?? new AutomatizacionEstadoDTO();
        var ahora = DateTime.UtcNow;

        // con clave: respetar el tiempo de espera desde su último salto
        if (clave != null
            && estado.Saltos.TryGetValue(clave, out var hasta)
            && hasta.AddMinutes(esperaMinutos) > ahora)
            return false;

        // limpiar la memoria de saltos: olvidar los que ya cumplieron su espera
        estado.Saltos = estado.Saltos
            .Where(s => s.Value.AddMinutes(esperaMinutos) > ahora)
            .ToDictionary(s => s.Key, s => s.Value);

        // The key is written after the purge, so the new entry cannot be dropped. With a null key,
        // no entry is stored and there is no wait.
        if (clave != null)
            estado.Saltos[clave] = ahora;

        estado.Veces++;
        estado.UltimoSalto = ahora;
        config.Memo2 = AutomatizacionJson.Escribir(estado);
        await ctx.SaveChangesAsync();
        return true;
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// Usuario para las acciones de una automatización (enviar mail, cambiar fila):
    /// datos, habilitación y permisos concedidos. Un root no necesita permisos.
    /// </summary>
    public async Task<AutomatizacionUsuario> UsuarioAsync(string? alias, short numero)
    {
        using var ctx = _dbFactory.CreateDbContext(alias);
        var usuario = await ctx.Usuarios
            .AsNoTracking()
            .Where(x => x.Numero == numero)
            .Select(x => new { x.Nombre, x.Email, x.Habili, x.Esroot })
            .FirstOrDefaultAsync();

        // A root user, or a number with no user row, gets no permission lookup and an empty
        // permission set.
        var esRoot = usuario?.Esroot == true;

        var permisos = esRoot || usuario == null
            ? new Dictionary<string, bool>()
            : await _sistemaConfig.GetPermisosDeUsuarioAsync(alias, numero);

        // Habili true means disabled, so a missing user is never enabled. Only the first address
        // from Email is used.
        return new AutomatizacionUsuario
        {
            Numero     = numero,
            Nombre     = usuario?.Nombre?.Trim() ?? $"Usuario {numero}",
            Email      = CuboEnvioAgenda.Destinatarios(usuario?.Email).Item1.FirstOrDefault(),
            EsRoot     = esRoot,
            Habilitado = usuario != null && usuario.Habili != true,
            Permisos   = permisos
                .Where(p => p.Value)
                .Select(p => p.Key.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// (número, nombre, login) de los usuarios habilitados del tenant actual, para el cálculo de
    /// condiciones. El nombre cae al login si falta.
    /// </summary>
    private async Task<IReadOnlyList<(int numero, string nombre, string? login)>> ListarUsuariosAsync()
    {
        var tenant = Contexto().Item1;
        // Without a current tenant, the list is empty and no query runs.
        if (tenant is null)
            return [];

        await using var ctx = _dbFactory.CreateDbContext(tenant);

        var usuarios = await ctx.Usuarios
            .AsNoTracking()
            .Where(u => u.Habili == null || u.Habili == false)
            .Select(u => new { u.Numero, u.Nombre, u.Login }).ToListAsync();

        // The name falls back to the trimmed login, then to "Usuario" plus the number.
        return usuarios
            .Select(u => ((int)u.Numero,
                          !string.IsNullOrWhiteSpace(u.Nombre) ? u.Nombre.Trim() : u.Login?.Trim() ?? $"Usuario {u.Numero}",
                          u.Login?.Trim()))
            .ToList();
    }
}
