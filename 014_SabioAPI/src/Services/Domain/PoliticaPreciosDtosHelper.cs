/*
 * Works out which discount ids apply to each article code in a set of order lines, and queues rows
 * that link those ids to a record. ResolverIdsPorArticuloAsync trims the codes and loads each
 * article's rubro, subrubro, marca and no-discount flag. It sums the quantities per code, ignoring
 * case, and passes one item per code to IPreciosService.CalcularDescuentosArticulosAsync. The two
 * Agregar methods only add entities to the context, so the caller's save persists them. Every path
 * that reads ids goes through IdsValidos.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Escritorio;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    internal static class PoliticaPreciosDtosHelper
    {
        /// <summary>
        /// True only when the dictionary holds "POLIPRECI" with Boole1 equal to true; a null
        /// dictionary, a missing key, a null entry or a false or null Boole1 all give false.
        /// </summary>
        public static bool EstaActiva(IReadOnlyDictionary<string, ParametrosModel>? parametros)
            => parametros != null && parametros.TryGetValue("POLIPRECI", out var pp) && pp?.Boole1 == true;

        public static async Task<Dictionary<string, List<int>>> ResolverIdsPorArticuloAsync(
            SabioDbContext.SabioDbContext db,
            IPreciosService preciosService,
            int nroCuenta,
            IReadOnlyList<(string Codart, decimal CantPedi)> lineas)
        {
            // Keys are matched ignoring case, and the map is returned empty whenever the inputs
            // rule out a calculation.
            var resultado = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            if (preciosService == null || nroCuenta <= 0 || lineas.Count == 0)
                return resultado;

            // Null or blank codes are dropped and the rest are trimmed before they are used in the
            // Contains filter of the query.
            var codigos = lineas.Select(l => l.Codart?.Trim() ?? string.Empty)
                .Where(c => c.Length > 0)
                .ToList();
            if (codigos.Count == 0)
                return resultado;

            // Rubro comes from the article's subrubro and Marca from its modelo.
            var listaArticulos = await (from a in db.Articulos
                                        where codigos.Contains(a.Codigo)
                                        join s in db.Subrubros_Art on a.Subrub equals s.Numero into subrubros
                                        from s in subrubros.DefaultIfEmpty()
                                        join m in db.Modelo on a.Modelo equals m.Numero into modelos
                                        from m in modelos.DefaultIfEmpty()
                                        select new { a.Codigo, Rubro = s != null ? s.Rubro : (short)0, a.Subrub, Marca = m != null ? m.Marca ?? 0 : 0, a.Sindto })
                .ToListAsync();

            // If the query returns a code more than once, the first row is kept.
            var articulos = listaArticulos
                .GroupBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Repeated codes collapse to one item whose quantity is the sum of their lines.
            var cantidades = lineas
                .Where(l => !string.IsNullOrWhiteSpace(l.Codart))
                .GroupBy(l => l.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.CantPedi), StringComparer.OrdinalIgnoreCase);

            // Codes missing from the database are still sent, with zeros for Rubro, Subrub, Marca
            // and SinDto. For example, lines ("A1", 2) and ("a1 ", 3) become the single item "A1"
            // with Cantidad 5.
            var items = new List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)>();
            foreach (var kv in cantidades)
            {
                articulos.TryGetValue(kv.Key, out var art);
                items.Add((
                    kv.Key,
                    art?.Rubro ?? (short)0,
                    art?.Subrub ?? (short)0,
                    art?.Marca ?? 0,
                    (short)(art?.Sindto == true ? 1 : 0),
                    kv.Value));
            }

            var decisiones = await preciosService.CalcularDescuentosArticulosAsync(db, items, nroCuenta);

            foreach (var kv in decisiones)
            {
                // Codes with a null decision or with no positive id are left out.
                var ids = IdsValidos(kv.Value?.DescuentosIds).ToList();
                if (ids.Count > 0)
                    resultado[kv.Key.Trim()] = ids;
            }

            return resultado;
        }

        /// <summary>
        /// Adds one Dtos_X_Nocon entity for each distinct positive id; null or empty ids add
        /// nothing.
        /// </summary>
        public static void AgregarDtosXNocon(SabioDbContext.SabioDbContext db, int nocont, IEnumerable<int>? ids)
        {
            foreach (var descue in IdsValidos(ids))
            {
                db.Dtos_X_Nocon.Add(new Dtos_X_NoconModel
                {
                    Nocont = nocont,
                    Descue = descue
                });
            }
        }

        /// <summary>
        /// Same as AgregarDtosXNocon, but the rows are keyed by asient and reglon.
        /// </summary>
        public static void AgregarDtosXCont(SabioDbContext.SabioDbContext db, int asient, short reglon, IEnumerable<int>? ids)
        {
            foreach (var descue in IdsValidos(ids))
            {
                db.Dtos_X_Cont.Add(new Dtos_X_ContModel
                {
                    Asient = asient,
                    Reglon = reglon,
                    Descue = descue
                });
            }
        }

        /// <summary>
        /// Drops zero, negative and repeated ids, and treats null as an empty sequence.
        /// </summary>
        private static IEnumerable<int> IdsValidos(IEnumerable<int>? ids)
            => ids?.Where(id => id > 0).Distinct() ?? Array.Empty<int>();
    }
}
