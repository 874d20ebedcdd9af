/*
 * Lists comprobante types and talonarios for the company named in the caller's JWT, each method
 * opening its own context from the factory for that alias. ListarAsync filters and sorts Tahasta
 * rows into ComprobanteTipoListDTO. GetTalonariosForComproConfigAsync reads Talonarios, optionally
 * narrowed by _taleproc, and resolves currency and class names from lookup tables.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    // Otro diseño (fuera del build): ListarAsync lee una tabla TAHASTA (TipoComprobante/Tipi/LbaseInstrume/Htransfactivos)
    // para ComprobanteTipoListDTO, que es la lista de filas de COMPROBANTES (Codigo/Descri/Tipo/Tabla/Etique);
    // GetTalonariosForComproConfigAsync es otra forma de ListarTalonariosAsync (_taleproc, PAISTALONA, TALONARIOS Tipo/Moneda/Usados).
    public sealed partial class ComprobantesAdminService
    {
        public async Task<List<ComprobanteTipoListDTO>> ListarAsync(string? search, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            // Without an alias no database is opened and the list comes back empty.
            if (string.IsNullOrEmpty(alias)) return new();
            await using var context = _sabioDbContextFactory.CreateDbContext(alias);
            var query = context.Tahasta.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The term is trimmed and lowercased once, and each of the three columns is
                // lowercased in the query, so the match is a case-insensitive substring: " fac "
                // finds "Factura".
                var s = search.Trim().ToLower();
                query = query.Where(t => t.TipoComprobante.ToLower().Contains(s) || t.Descri.ToLower().Contains(s) || t.Tipi.ToLower().Contains(s));
            }
            return await query.Select(t => new ComprobanteTipoListDTO { TipoComprobante = t.TipoComprobante, Tipi = t.Tipi, Descri = t.Descri, LbaseInstrume = t.LbaseInstrume, TransferenciaConActivos = t.Htransfactivos }).OrderBy(t => t.TipoComprobante).ThenBy(t => t.Tipi).ToListAsync(cancellationToken);
        }

        public async Task<List<TalonarioListDTO>> GetTalonariosForComproConfigAsync(string compro, bool todos, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias)) return new();
            await using var context = _sabioDbContextFactory.CreateDbContext(alias);
            var query = context.Talonarios.AsNoTracking().AsQueryable();
            if (!todos)
            {
                var supported = await _taleproc.GetSupportedNumerosForComproAsync(compro, cancellationToken);
                query = query.Where(t => supported.Contains(t.Numero));
            }
            var talonarios = await query.ToListAsync(cancellationToken);
            // Both lookup tables are loaded whole into dictionaries; a currency or class id with
            // no row maps to an empty string below.
            var moneda = await context.Monedas.AsNoTracking().ToDictionaryAsync(m => m.Numero, m => m.Simbol, cancellationToken);
            var paisTalona = await context.PaisTalona.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Descri, cancellationToken);
            // Disponibles is Hasta minus Usados floored at zero: Hasta 100 with Usados 40 gives
            // 60, and with Usados 120 gives 0. The list is sorted by Nombre in memory.
            return talonarios.Select(t => new TalonarioListDTO
            {
                Numero = t.Numero,
                Nombre = t.Nombre,
                Tipo = t.Tipo.ToString(),
                Moneda = moneda.TryGetValue(t.Moneda, out var me) ? me : string.Empty,
                Letra = t.Letra,
                Reemplazable = t.Reemplazable,
                Classdoc = paisTalona.TryGetValue(t.Classdoc, out var p) ? p : string.Empty,
                Origen = string.Empty,
                Desde = t.Desde,
                Hasta = t.Hasta,
                Usados = t.Usados,
                Disponibles = Math.Max(0, t.Hasta - t.Usados)
            }).OrderBy(t => t.Nombre).ToList();
        }
    }
}
