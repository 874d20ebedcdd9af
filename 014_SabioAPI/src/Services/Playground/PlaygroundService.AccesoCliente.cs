/*
 * Gives a prospect a login to a playground demo database by creating or updating one fixed client
 * user there. The method reads the demo's record and stops early if the demo is not connected or
 * holds a real client's data. Otherwise it reads the support user and writes the client user
 * through the user-management service. It returns the alias, login, the new plain password, the
 * expiry and a portal URL, and any exception becomes a logged 500 error.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService
{
    // Arma (o rehace) el usuario con el que un prospecto entra a la demo: copia área, unidad de negocio,
    // depósito, punto de venta y correo del usuario de soporte, le da una clave nueva y devuelve la URL del portal.
    public async Task<PlaygroundAccesoClienteDTO> CrearAccesoClienteAsync(string alias, string? nombre, string? urlPortal, CancellationToken ct = default)
    {
        var ficha = LeerFicha(alias);

        // Both the record and the company config for its alias must exist, so a record without
        // config counts as not connected.
        if (ficha == null || empresas.ObtenerConfigPorAlias(ficha.Alias) == null)
        {
            return new()
            {
                Success = false,
                Error = CreateNotFoundError($"No hay una demo «{alias}» conectada.")
            };
        }

        // The type check runs before any database is opened, so a base with client data is never
        // touched here.
        if (PlaygroundTipos.EsDeCliente(TipoDe(ficha)))
        {
            return new()
            {
                Success = false,
                Error = CreateParameterError("Esa base tiene los datos reales de un cliente: no se le da acceso a un prospecto.")
            };
        }

        try
        {
            // The user service comes from a new scope that lives only for this call, and the
            // alias-specific context is disposed with it.
            using var scope = _scopes.CreateScope();
            var usuarios = scope.ServiceProvider.GetRequiredService<IGestionUsuariosService>();
            await using var db = dbFactory.CreateDbContext(ficha.Alias);

            var soporte = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Login == "sysamos")
                .Select(u => new { u.Area, u.Unineg, u.Deposi, u.Ptovta, u.Email })
                .FirstOrDefaultAsync(ct);

            // Without the support row there are no values to copy, so nothing is written.
            if (soporte == null)
            {
                return new()
                {
                    Success = false,
                    Error = CreateParameterError("La demo no tiene su usuario de soporte: no puedo armar el del cliente.")
                };
            }

            // The cast to short? makes a missing row come back as null instead of 0, so null means
            // create and any number means modify.
            var numero = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Login == LoginCliente)
                .Select(u => (short?)u.Numero)
                .FirstOrDefaultAsync(ct);

            var clave = ClaveNueva();
            // The name falls back from the argument to the prospect and then to the demo name, and
            // it is cut to 40 characters, so a 45-character name keeps its first 40.
            var nombreUsuario = (nombre ?? ficha.Prospecto ?? ficha.Nombre).Trim();

            var usuario = new UsuarioGuardarDTO
            {
                Login = LoginCliente,
                Nombre = nombreUsuario.Length > 40 ? nombreUsuario.Substring(0, 40) : nombreUsuario,
                ClavePlano = clave,
                Habili = false,
                Esroot = true,
                Area = soporte.Area.GetValueOrDefault(),
                Unineg = soporte.Unineg.GetValueOrDefault(),
                Deposi = soporte.Deposi,
                Ptovta = soporte.Ptovta.GetValueOrDefault(),
                Email = string.IsNullOrWhiteSpace(soporte.Email) ? null : soporte.Email.Trim(),
                Activo = new DateTime(4000, 1, 1),
                ActualizarActivo = true
            };

            // Calling again for the same demo updates the same user number with a freshly
            // generated password.
            var resultado = numero is short existente
                ? await usuarios.ModificarUsuarioAsync(ficha.Alias, existente, usuario, ct)
                : await usuarios.CrearUsuarioAsync(ficha.Alias, usuario, ct);

            if (!resultado.Success)
            {
                return new()
                {
                    Success = false,
                    Error = CreateParameterError("No se pudo armar el usuario del cliente: " + resultado.Mensaje)
                };
            }

            // The stack's front URL is considered only when HayStack is true.
            var stack = PlaygroundRutas.HayStack ? Config().Stack : null;

            // The URL comes from the stack front URL when it is set, otherwise from the trimmed
            // urlPortal, otherwise it is null.
            return new()
            {
                Success = true,
                Url = !string.IsNullOrEmpty(stack?.UrlFront)
                    ? stack.UrlFront.Trim()
                    : !string.IsNullOrWhiteSpace(urlPortal) ? urlPortal.Trim() : null,
                Alias = ficha.Alias,
                Usuario = LoginCliente,
                Clave = clave,
                Vence = ficha.Vence
            };
        }
        catch (Exception ex)
        {
            // The log uses the alias as requested, not the record's alias.
            MyLogger.logger.Error(ex, "Playground: no se pudo armar el acceso del cliente a la demo {Alias}", alias);

            return new()
            {
                Success = false,
                Error = CreateGenericError("No se pudo armar el acceso del cliente.", ex, 500)
            };
        }
    }
}
