/*
 * Builds the option lists for the implementations form and records that a demo's access was sent
 * to the client. OpcionesAsync first fills flags and templates that need no database, then reads
 * users and implementations from the database picked by alias, and finally tries to add the
 * commercial plan stages. A missing table fails the whole call, while a failure loading the stages
 * only leaves TiposPlan unset. MarcarAccesoEnviadoAsync checks that the implementation exists and
 * reads its ficha. It adds an "ENVIADO" event only when access was generated but not yet marked
 * sent, then returns the ficha read again.
 */
using System.Globalization;
using Comunes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Versiones;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// Las implementaciones de productos a clientes.
/// </summary>
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    public async Task<ImplementacionesOpcionesDTO> OpcionesAsync(string alias, int usuario, bool puedeCrearDemos,
        CancellationToken ct)
    {
        // These values come from configuration and the static catalog. They are set before the
        // database work, but a missing-table failure discards them along with everything else.
        ImplementacionesOpcionesDTO opciones = new()
        {
            Success = true,
            Usuario = usuario,
            PuedeCrearDemos = puedeCrearDemos,
            PostgresDisponible = PostgresDisponible(),
            IaDeDemosCargada = !string.IsNullOrWhiteSpace(PlaygroundRutas.Config(configuracion).IaDemos.ClaveAnthropic),
        };
        opciones.Plantillas = PlaygroundCatalogo.Modelos.Select(m => new ImplementacionOpcionDTO
        {
            Clave = m.Id,
            Nombre = $"{m.Rubro} · {m.Subrubro}",
            Detalle = m.Descripcion,
        }).ToList();

        try
        {
            // Los implementadores son los usuarios que no están marcados como Habili.
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            // A null Habili counts as not marked, so users with no value are kept as implementers.
            var usuarios = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Habili == null || u.Habili == false)
                .Select(u => new { u.Numero, u.Nombre })
                .ToListAsync(ct);

            // The user number becomes an invariant-culture key, so 1234 is "1234" with no group
            // separator. Names are trimmed first, so a name of only spaces is dropped, and the
            // rest sort by EsAr without regard to case.
            opciones.Implementadores = usuarios
                .Select(u => new ImplementacionOpcionDTO
                {
                    Clave = u.Numero.ToString(CultureInfo.InvariantCulture),
                    Nombre = (u.Nombre ?? string.Empty).Trim()
                })
                .Where(o => o.Nombre.Length > 0)
                .OrderBy(o => o.Nombre, StringComparer.Create(EsAr, ignoreCase: true))
                .ToList();

            // Los demos que ya son una implementación abierta se sacan de la lista: no pueden
            // abrirse dos fichas de la misma base.
            var abiertas = await db.Implementaciones
                .AsNoTracking()
                .Where(i => i.Alias != null && i.Alias != "")
                .Select(i => new { i.Alias, i.Estado })
                .ToListAsync(ct);

            // Only aliases whose state counts as open block a demo. Trimming and the
            // case-insensitive set make "Demo1 " and "demo1" the same alias.
            HashSet<string> vinculadas = abiertas
                .Where(i => ImplementacionEstados.Abierta(i.Estado))
                .Select(i => i.Alias.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Newest demos come first. The detail shows the type name, the alias and the expiry as
            // day/month.
            opciones.DemosLibres = Demos().Values
                .Where(d => !vinculadas.Contains(d.Alias))
                .OrderByDescending(d => d.Creada)
                .Select(d => new ImplementacionOpcionDTO
                {
                    Clave = d.Alias,
                    Nombre = d.Nombre,
                    Detalle = $"{PlaygroundTipos.Nombre(d.Tipo)} · {d.Alias} · vence el {d.Vence:dd/MM}",
                })
                .ToList();
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            // A new DTO is returned, so templates and flags already filled are not sent.
            return new ImplementacionesOpcionesDTO { Success = false, Error = CreateParameterError(MsgSinTablas) };
        }

        // Y las etapas del plan comercial, las mismas que el embudo de CRM.
        try
        {
            // Stage names are passed through CrmEtapas.SinPrefijo before being shown.
            CrmComercialCatalogosDTO catalogo = await comercial.ObtenerCatalogosAsync(alias, ct);
            opciones.TiposPlan = catalogo.Tipos
                .Select(t => new ImplementacionOpcionDTO { Clave = t.Numero.ToString(CultureInfo.InvariantCulture), Nombre = CrmEtapas.SinPrefijo(t.Nombre) })
                .ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Sin las etapas comerciales el formulario anda igual.
        }

        return opciones;
    }

    /// <summary>
    /// Anota el paso "mandé el acceso al cliente" de un demo, como un evento más del rastro.
    /// Si ya estaba anotado, devuelve la ficha sin sumar otro evento.
    /// </summary>
    public async Task<ImplementacionFichaDTO> MarcarAccesoEnviadoAsync(
        string alias, int numero, int usuario, CancellationToken ct)
    {
        try
        {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            // Checked on its own so an unknown number gives a not-found error before FichaAsync is
            // called.
            bool hay = await db.Implementaciones.AsNoTracking().AnyAsync(i => i.Numero == numero, ct);
            if (!hay)
            {
                return Falla(CreateNotFoundError($"No hay una implementación {numero}."));
            }

            ImplementacionFichaDTO actual = await FichaAsync(alias, numero, ct);
            // Sending requires a generated access. A ficha without Demo data fails here too.
            if (actual.Demo?.AccesoGenerado is null)
            {
                return Falla(CreateParameterError("Primero hay que armarle el acceso."));
            }
            if (actual.Demo.AccesoEnviado is not null)
            {
                // Ya estaba marcado: no se anota un evento de "se lo mandé" por segunda vez.
                return actual;
            }

            // The event is saved first and the ficha is then read again, so the result includes
            // the new event.
            await AgregarEventoAsync(db, numero, "ENVIADO", "Le mandó el acceso al cliente.", usuario, ct);
            await db.SaveChangesAsync(ct);

            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            // A missing table is reported as a parameter error rather than as a logged 500.
            return Falla(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo anotar el acceso enviado de la {Numero} de {Alias}", numero, alias);
            return Falla(CreateGenericError("No se pudo anotar que el acceso se mandó.", ex, 500));
        }
    }
}
