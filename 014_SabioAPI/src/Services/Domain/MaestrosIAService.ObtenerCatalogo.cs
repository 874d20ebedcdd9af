/*
 * Builds a catalogue for the database chosen by alias. After a permission check, it reads account
 * types with usage counts, several lookup tables, enabled sellers, the fifteen localities most
 * used by accounts, and the users whose number appears as a permission of some account or seller.
 * All reads are no-tracking and run one after another on a single context. Problems are not
 * thrown; they are appended as text to the DTO's Avisos list, both when access is denied and when
 * the data looks ambiguous.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Devuelve los catálogos de una base de Sabio con los códigos reales
    /// (localidades, zonas, vendedores, monedas, tipos de cuenta...).
    /// </summary>
    public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
    {
        /// <summary>
        /// The operadorSupervisor flag is only passed on to the permission check; the result is
        /// never null.
        /// </summary>
        public async Task<CuentaCatalogoDTO> ObtenerAsync(string? alias, bool operadorSupervisor = false, CancellationToken ct = default)
        {
            var dto = new CuentaCatalogoDTO();
            // When reading is not allowed, the caller gets an empty DTO whose only content is one
            // warning.
            if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
            {
                dto.Avisos.Add(SinLectura(PermisoVerClientes, "el maestro de cuentas"));
                return dto;
            }
            // The context is disposed when the method ends, and queries are awaited one at a time
            // because a single EF Core context does not allow concurrent operations.
            await using var db = _db.CreateDbContext(alias);

            // Tipos de cuenta con recuento de cuántas cuentas usa cada uno de ellos
            var porTipo = await db.Cuentas.AsNoTracking()
                .GroupBy(c => c.Tipo)
                .Select(g => new { Tipo = g.Key, Cuantas = g.Count() })
                .ToListAsync(ct);

            var tipos = await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre, t.Esdeud })
                .ToListAsync(ct);

            // Each type gets its account count from porTipo, or 0 if no account uses it. For
            // example, a group {Tipo 3, Cuantas 120} gives type 3 a count of 120, and an unused
            // type 4 gets 0. Only an explicit true in Esdeud marks a debtor type.
            dto.Tipos = tipos.OrderBy(t => t.Numero).Select(t => new CuentaTipoDTO(
                t.Numero,
                (t.Nombre ?? "").Trim(),
                t.Esdeud == true,
                porTipo.FirstOrDefault(p => p.Tipo == t.Numero)?.Cuantas ?? 0)).ToList();

            dto.RegimenesIva = await OpcionesAsync(db.Regiva.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.RegimenesIibb = await OpcionesAsync(db.Regibr.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.RegimenesGanancias = await OpcionesAsync(db.Reggan.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.Identificaciones = await OpcionesAsync(db.Identificadores.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.Actividades = await OpcionesAsync(db.Actividades.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.Zonas = await OpcionesAsync(db.Zonas.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.Categorias = await OpcionesAsync(db.Categorias.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);
            dto.Monedas = await OpcionesAsync(db.Monedas.AsNoTracking(), x => x.Numero, x => x.Nombre, ct);

            // Vendedores habilitados, ordenados por nombre
            dto.Vendedores = await db.Vendedores.AsNoTracking()
                .Where(v => v.Deshab != true)
                .OrderBy(v => v.Nombre)
                .Select(v => new MaestroOpcionDTO((int)v.Numero, (v.Nombre ?? "").Trim()))
                .ToListAsync(ct);

            // Localidades: tabla grande. Traemos solo las más usadas en cuentas
            dto.LocalidadesTotal = await db.Localidades.AsNoTracking().CountAsync(ct);

            // Accounts with no locality form their own group and can take one of the 15 slots.
            var usadas = await db.Cuentas.AsNoTracking()
                .GroupBy(c => c.Locali)
                .Select(g => new { Locali = g.Key, Cuantas = g.Count() })
                .OrderByDescending(g => g.Cuantas)
                .Take(15)
                .ToListAsync(ct);

            var idsUsadas = usadas.Select(u => u.Locali).ToList();
            // Names are fetched only for the selected ids; Contains becomes an IN filter in SQL.
            var nombres = await db.Localidades.AsNoTracking()
                .Where(l => idsUsadas.Contains(l.Numero))
                .Select(l => new { l.Numero, l.Nombre })
                .ToListAsync(ct);

            // The original frequency order is kept. A null locality becomes 0 and, finding no
            // name, is dropped by the length filter, so fewer than 15 entries can result.
            dto.LocalidadesFrecuentes = usadas
                .Select(u => {
                    var n = nombres.FirstOrDefault(x => x.Numero == u.Locali);
                    return new MaestroOpcionDTO(u.Locali ?? 0, (n?.Nombre ?? "").Trim());
                })
                .Where(o => o.Nombre.Length > 0)
                .ToList();

            // Permisos usados por cuentas y por vendedores
            var permisosDeCuentas = await db.Cuentas.AsNoTracking()
                .Select(c => c.Permiso)
                .Distinct()
                .ToListAsync(ct);

            var permisosDeVendedores = await db.Vendedores.AsNoTracking()
                .Select(v => v.Permiso)
                .Distinct()
                .ToListAsync(ct);

            // Merges both permission sets; the second Distinct removes values present in both
            // sources.
            var todas = permisosDeCuentas.Concat(permisosDeVendedores).Distinct().ToList();

            // Usuarios cuyo número figura como permiso de alguna cuenta o vendedor
            dto.PlantillasWeb = await db.Usuarios.AsNoTracking()
                .Where(u => todas.Contains(u.Numero))
                .OrderBy(u => u.Numero)
                .Select(u => new MaestroOpcionDTO(
                    (int)u.Numero,
                    (u.Login ?? "").Trim() + " — " + (u.Nombre ?? "").Trim()))
                .ToListAsync(ct);

            // Regímenes: advertir si hay más de uno deudor (multi-régimen mezclado)
            var deudores = dto.Tipos.Where(t => t.EsDeudor).ToList();
            // Relies on dto.Tipos already being filled above. With debtor types 2 A and 7 B, the
            // warning lists "2 A, 7 B".
            if (deudores.Count > 1)
                dto.Avisos.Add($"Esta base tiene más de un tipo de cuenta deudor: {string.Join(", ", deudores.Select(t => $"{t.Numero} {t.Nombre}"))}. Preguntá cuál antes de crear un cliente.");

            // Aviso de vendedores si no hay ninguno
            if (dto.Vendedores.Count == 0)
                dto.Avisos.Add("No hay vendedores habilitados: una cuenta nueva va a quedar sin vendedor asignado.");

            // Warnings added here do not stop the catalogue from being returned.
            return dto;
        }
    }
}
