using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia;
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    /// <summary>
    /// Un usuario para <b>cada perfil</b> de <paramref name="perfiles"/>, con la <b>misma</b> clave
    /// (<see cref="ClaveDemo"/>) y el grupo cuyo nombre contiene las primeras letras del perfil, si existe.
    /// Los logins ya tomados se saltean; lo hecho y lo fallido va a <paramref name="r"/>.
    /// </summary>
    private async Task CrearUsuariosPerfilAsync(string alias, List<string> perfiles, Resultado r, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var grupos = await db.Grupos.AsNoTracking()
            .Select(g => new { g.Numero, g.Nombre })
            .ToListAsync(ct);
        // The profile users copy area, business unit, warehouse and point of sale from the
        // seldetia user; without that user every one gets 0.
        var preferidos = await db.Usuarios.AsNoTracking()
            .Where(u => u.Login == "seldetia")
            .Select(u => new { u.Area, u.Unineg, u.Deposi, u.Ptovta })
            .FirstOrDefaultAsync(ct);
        // Logins already in the base are read once, trimmed and compared without case; profiles
        // whose login is taken are skipped, so a second run creates nothing again.
        var yaTomados = (await db.Usuarios.AsNoTracking().Select(u => u.Login).ToListAsync(ct))
            .Select(l => (l ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var logins = new List<string>();   // "login (grupo X)" por perfil
        foreach (string perfil in perfiles)
        {
            string login = Login(perfil);
            // An empty login is skipped without being reported in Fallas.
            if (login.Length == 0 || yaTomados.Contains(login)) continue;
            // Only the first word of the profile picks the group, cut to five letters, and the
            // first group whose name contains it wins; "Administración general" looks for "Admin".
            string palabra = perfil.Split(' ')[0];   // el grupo se busca por las primeras 5 letras de esta palabra
            var grupo = grupos.FirstOrDefault(g => (g.Nombre ?? "").Contains(palabra[..Math.Min(5, palabra.Length)],
                StringComparison.OrdinalIgnoreCase));
            var creado = await usuarios.CrearUsuarioAsync(alias, new UsuarioGuardarDTO
            {
                Login = login, Nombre = "Demo " + perfil, ClavePlano = ClaveDemo, Habili = false,
                Area = preferidos?.Area ?? 0, Unineg = preferidos?.Unineg ?? 0,
                Deposi = preferidos?.Deposi ?? 0, Ptovta = preferidos?.Ptovta ?? 0,
                Grupos = grupo is null ? [] : [grupo.Numero],
                // sin vencimiento
                Activo = new DateTime(4000, 1, 1), ActualizarActivo = true
            }, ct);
            if (creado.Success)
                logins.Add(grupo is null ? login : $"{login} (grupo {grupo.Nombre?.Trim()})");
            else
                r.Fallas.Add($"usuario {login}: {creado.Mensaje}");
        }
        // Only successful creations are listed; nothing is added when every profile was skipped or
        // failed.
        if (logins.Count > 0)
            r.Hechos.Add($"Usuarios por perfil (clave {ClaveDemo}): {string.Join(", ", logins)}.");
    }
}
