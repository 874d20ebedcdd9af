using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Administración comercial: el resumen de las oportunidades abiertas, vencidas y su reparto por estado y por responsable;
/// la única escritura es dar de alta a un usuario como responsable.
/// </summary>
public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
{
    public async Task<CrmComercialResumenDTO> ObtenerResumenAsync(string alias, CrmOportunidadesFiltroDTO filtro, CancellationToken ct)
    {
        await _acceso.ExigirUsarAsync(alias, ct);

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        Catalogos catalogos = await LeerCatalogosAsync(db, ct);
        CrmOportunidadesFiltroDTO filtrado = new()
        {
            Tipo = filtro.Tipo,
            Responsable = filtro.Responsable,
            Estado = filtro.Estado,
            Cuenta = filtro.Cuenta,
            Texto = filtro.Texto,
            DiasSinActividad = filtro.DiasSinActividad,
            // El resumen es sobre las abiertas: las realizadas no se cuentan.
            IncluirRealizadas = false
        };

        // The owner in the filter is translated before the query, since Filtrar compares against
        // owner numbers.
        await TraducirResponsableAsync(db, filtrado, ct);

        var filas = await Filtrar(Base(db), filtrado)
            .Select(f => new { f.Estado, f.Responsable, f.Fecven, f.Horven })
            .ToListAsync(ct);
        // Overdue is judged against the server's local clock, so the counts depend on the time
        // zone the service runs in.
        DateTime ahora = DateTime.Now;
        // A null state or owner is counted under 0, so each row lands in exactly one bucket of
        // each split.
        var agendadas = filas.Select(f => new
        {
            Estado = f.Estado ?? 0, Responsable = f.Responsable ?? 0,
            Vencida = EstaVencida(f.Fecven, f.Horven, null, ahora)
        }).ToList();

        var porEstado = catalogos.Estados.Select(e => new CrmComercialConteoDTO { Numero = e.Key, Nombre = e.Value, Cantidad = agendadas.Count(f => f.Estado == e.Key), Vencidas = agendadas.Count(f => f.Estado == e.Key && f.Vencida) }).ToList();
        // States missing from the catalog are still reported, after the catalog ones, so the split
        // adds up to Abiertas; state 0 is labelled as having no state.
        porEstado.AddRange(agendadas.Where(f => !catalogos.Estados.ContainsKey(f.Estado)).GroupBy(f => f.Estado)
            .Select(g => new CrmComercialConteoDTO { Numero = g.Key, Nombre = g.Key == 0 ? "(sin estado)" : $"Estado {g.Key}", Cantidad = g.Count(), Vencidas = g.Count(f => f.Vencida) }));
        // Owner numbers missing from the catalog fall under "Sin responsable"; the largest groups
        // come first, with ties ordered by name.
        var porResponsable = agendadas.GroupBy(f => f.Responsable)
            .Select(g => new CrmComercialConteoDTO { Numero = g.Key, Nombre = catalogos.Responsables.TryGetValue(g.Key, out var r) ? r.Nombre : "Sin responsable", Cantidad = g.Count(), Vencidas = g.Count(f => f.Vencida) })
            .OrderByDescending(c => c.Cantidad).ThenBy(c => c.Nombre).ToList();

        return new CrmComercialResumenDTO { Abiertas = agendadas.Count, Vencidas = agendadas.Count(f => f.Vencida), PorEstado = porEstado, PorResponsable = porResponsable };
    }

    /// <summary>
    /// Da de alta como responsable a un usuario del sistema, que llega con su número en negativo; un número no negativo ya es un responsable
    /// y se devuelve tal cual. Devuelve el número de responsable.
    /// </summary>
    internal static async Task<int> AltaResponsableAsync(SabioDbContext.SabioDbContext db, string alias, int responsable, CancellationToken ct)
    {
        short numeroUsuario;
        string nombre;
        if (responsable >= 0)
            return responsable;

        // A user arrives as a negative number; magnitudes above SinResponsable are rejected before
        // the cast to short.
        if (-responsable > SinResponsable)
            throw new InvalidOperationException("Elegí el responsable.");

        numeroUsuario = (short)-responsable;
        string? nombreUsuario = await db.Usuarios.AsNoTracking().Where(u => u.Numero == numeroUsuario && u.Habili != true).Select(u => u.Nombre).FirstOrDefaultAsync(ct);
        nombre = nombreUsuario?.Trim() ?? throw new InvalidOperationException("Ese usuario no existe o está deshabilitado.");
        if (nombre.Length == 0)
            throw new InvalidOperationException("Ese usuario no tiene nombre: cargáselo en Usuarios para hacerlo responsable.");

        // Names are cut to 40 characters before the key is built, so the key matches the stored
        // name.
        if (nombre.Length > 40)
            nombre = nombre[..40];
        string clave = ClaveNombre(nombre);

        int siguiente;
        // El candado de la numeración compartida frena el alta paralela de otro responsable.
        using (IDisposable candado = await CrmNumeracionCandado.TomarAsync(alias, ct))
        {
            // Los responsables ya dados de alta -aun dados de baja- mandan.
            var existentes = await db.Responsables_Relaciones.AsNoTracking()
                .Select(r => new { r.Numero, r.Nombre, r.Deshab })
                .ToListAsync(ct);
            // An owner already holding the user's name key is reused instead of creating a new one.
            var existente = existentes.FirstOrDefault(r => ClaveNombre(r.Nombre) == clave);
            var estrategia = db.Database.CreateExecutionStrategy();
            if (existente != null)
            {
                if (existente.Deshab > 0)
                    throw new InvalidOperationException($"{existente.Nombre?.Trim()} está dado de baja como responsable: elegí otro.");

                return existente.Numero;
            }

            // The next number is the highest existing one plus one: with 1, 2 and 5 taken it is 6,
            // and with no owners it is 1. Gaps are never filled.
            siguiente = existentes.Count == 0 ? 1 : existentes.Max(r => r.Numero) + 1;
            if (siguiente > SinResponsable)
                throw new InvalidOperationException("No hay más números libres para responsables.");

            // The execution strategy may run the delegate again on a transient failure, so the
            // duplicate-key check sits inside it and is repeated on every attempt.
            await estrategia.ExecuteAsync(async () =>
            {
                // No se registra un maestro repetido: si entre la consulta y el alta se cargó el mismo nombre se usa ése.
                if (await db.Responsables_Relaciones.AnyAsync(r => r.Clave == clave, ct))
                {
                    // The existing number replaces the computed one, so the caller gets the owner
                    // that already holds this key.
                    siguiente = await db.Responsables_Relaciones.Where(r => r.Clave == clave).Select(r => r.Numero).FirstAsync(ct);
                    return;
                }

                // El mínimo campo vivo: número y texto; el resto queda como lo trae el motor.
                await db.Database.ExecuteSqlRawAsync("INSERT INTO Responsables_Relaciones (Numero, Nombre, Clave) VALUES ({0}, {1}, {2})", siguiente, nombre, clave);
            });
        }

        return siguiente;
    }
}
