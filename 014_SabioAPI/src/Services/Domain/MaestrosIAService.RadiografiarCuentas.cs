/*
 * Searches accounts by free-text terms and builds a summary record for each match. Each non-blank
 * term adds a case-insensitive ILike filter across six account fields. The filtered query goes to
 * FichasAsync, which takes a capped page ordered by name, resolves code columns against lookup
 * tables and counts ledger movements per account. It then derives portal access from
 * MotivoSinPortal's result and passes the finished list to MarcarChoquesAsync before returning it.
 */
using System.IO.Compression;
using System.Linq.Expressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    public async Task<List<CuentaRadiografiaDTO>> RadiografiarCuentasAsync(SabioDbContext.SabioDbContext db, string?[]? terminos, int tope, CancellationToken ct)
    {
        IQueryable<CuentasModel> consulta = db.Cuentas.AsNoTracking();
        // A null or empty array, or one holding only blank terms, leaves the query unfiltered, so
        // the first rows by name come back.
        if (terminos is { Length: > 0 })
            foreach (string? termino in terminos)
                if (!string.IsNullOrWhiteSpace(termino))
                {
                    // The trimmed term is wrapped in wildcards to match anywhere: " 2030 " becomes
                    // "%2030%".
                    string patron = $"%{termino.Trim()}%";
                    // Each Where is chained onto the previous one, so terms combine with AND. For
                    // the terms "perez" and "rosario", both must match, though each may match a
                    // different field. Numero is cast to text so digits can match it.
                    consulta = consulta.Where(c => EF.Functions.ILike(c.Numero.ToString(), patron) || EF.Functions.ILike(c.Nombre, patron)
                                                   || EF.Functions.ILike(c.Denomi, patron) || EF.Functions.ILike(c.Comaux, patron)
                                                   || EF.Functions.ILike(c.Cuit, patron) || EF.Functions.ILike(c.Mail, patron));
                }

        return await FichasAsync(db, consulta, tope, ct);
    }

    /// <summary>
    /// Las fichas de las cuentas de una consulta ya filtrada, con los nombres de sus códigos.
    /// </summary>
    private static async Task<List<CuentaRadiografiaDTO>> FichasAsync(SabioDbContext.SabioDbContext db, IQueryable<CuentasModel> consulta, int tope, CancellationToken ct)
    {
        // The limit is clamped: a tope of 0 or less gives 1, and 100 gives 25.
        var crudas = await consulta.OrderBy(c => c.Nombre).Take(Math.Clamp(tope, 1, 25))
            .Select(c => new { c.Numint, c.Numero, c.Nombre, c.Denomi, c.Tipo, c.Cuit, c.Regiva, c.Vended, c.Locali, c.Mail, c.Permiso, c.Limcta, c.Habili, c.Passwd })
            .ToListAsync(ct);
        // An empty match returns early, before any lookup table is read.
        if (crudas.Count == 0) return [];

        // Whole lookup tables are loaded and then matched in memory by FirstOrDefault inside the
        // loop.
        var tipos = await db.Tipocuenta.AsNoTracking().Select(x => new { x.Numero, x.Nombre, x.Esdeud }).ToListAsync(ct);
        var ivas = await db.Regiva.AsNoTracking().Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
        var vendedores = await db.Vendedores.AsNoTracking().Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
        List<int> ids = crudas.Select(c => c.Numint).ToList();
        var plantillas = await db.Usuarios.AsNoTracking().Select(x => new { x.Numero, x.Login }).ToListAsync(ct);
        // Only the localities referenced by the fetched accounts are loaded.
        var localidades = await db.Localidades.AsNoTracking().Where(l => crudas.Select(c => c.Locali).Contains(l.Numero)).Select(l => new { l.Numero, l.Nombre }).ToListAsync(ct);
        // Movements are grouped by Ctacte, which is matched against Numint. Accounts with no
        // movements get no group, so they show 0 movements and a null last date.
        var datos = await db.Movcontables.AsNoTracking().Where(m => ids.Contains(m.Ctacte))
            .GroupBy(m => m.Ctacte).Select(g => new { Numint = g.Key, Cuantos = g.Count(), Ultima = g.Max(x => x.Fecha) })
            .ToListAsync(ct);

        var resultado = new List<CuentaRadiografiaDTO>(crudas.Count);
        foreach (var c in crudas)
        {
            // An unknown type code yields a name like "tipo 7" and EsDeudor false.
            var tipo = tipos.FirstOrDefault(x => x.Numero == c.Tipo);
            var dato = datos.FirstOrDefault(x => x.Numint == c.Numint);
            var fila = new CuentaRadiografiaDTO
            {
                NumInt = c.Numint,
                Numero = c.Numero,
                Nombre = (c.Nombre ?? "").Trim(),
                Denominacion = Vacio(c.Denomi),
                Tipo = (tipo?.Nombre ?? "tipo " + c.Tipo).Trim(), TipoNumero = c.Tipo,
                EsDeudor = tipo != null ? tipo.Esdeud == true : false,
                Cuit = Vacio(c.Cuit),
                CondicionIva = Vacio(ivas.FirstOrDefault(x => x.Numero == c.Regiva)?.Nombre),
                Vendedor = Vacio(vendedores.FirstOrDefault(x => x.Numero == c.Vended)?.Nombre),
                Localidad = Vacio(localidades.FirstOrDefault(l => l.Numero == c.Locali)?.Nombre),
                Mail = Vacio(c.Mail),
                PlantillaWeb = Vacio(plantillas.FirstOrDefault(x => x.Numero == c.Permiso)?.Login),
                LimiteCuenta = c.Limcta ?? 0,
                Movimientos = dato?.Cuantos ?? 0,
                UltimoMovimiento = dato?.Ultima,
                Inhabilitada = c.Habili ?? false
            };
            fila.MotivoSinPortal = MotivoSinPortal(c.Mail, c.Passwd, fila.Inhabilitada, fila.EsDeudor);
            // A null reason is the only case where the account counts as able to enter the portal.
            fila.EntraAlPortal = fila.MotivoSinPortal == null;
            resultado.Add(fila);
        }

        // Runs once on the complete list, after every row is built.
        await MarcarChoquesAsync(db, resultado, ct);
        return resultado;
    }
}
