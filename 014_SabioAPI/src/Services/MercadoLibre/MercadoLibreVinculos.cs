using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>Una publicación (y su variante, si tiene) a la que apunta un artículo del ERP.</summary>
    public sealed record MercadoLibreDestinoPublicacion(string ItemId, long? VarianteId);

    /// <summary>Los vínculos de una cuenta: por publicación, por variante, por artículo y los de la tabla.</summary>
    public sealed class MercadoLibreVinculosCuenta
    {
        /// <summary>
        /// The key joins the item id and the variant id with "|", for example "MLA1|42", which is
        /// the format the variant lookup expects.
        /// </summary>
        public static string Clave(string itemId, long varianteId) => $"{itemId}|{varianteId}";

        /// <summary>
        /// Several listings or variants can point to one ERP article, so each article keeps a list
        /// of destinations.
        /// </summary>
        internal void Sumar(string codart, MercadoLibreDestinoPublicacion destino)
        {
            if (!PorCodart.TryGetValue(codart, out var destinos))
                PorCodart[codart] = destinos = new List<MercadoLibreDestinoPublicacion>();
            destinos.Add(destino);
        }

        public Dictionary<string, (string? Codart, MercadoLibreVinculo Vinculo)> PorItem { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> PorVariante { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<MercadoLibreDestinoPublicacion>> PorCodart { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> EnTabla { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Los vínculos entre los artículos del ERP y las publicaciones.
    ///
    /// La tabla "Articulos_Meli" tiene una fila por artículo del ERP con su publicación. Manda la tabla,
    /// y lo que queda sin vincular se vincula por SKU.
    /// </summary>
    public static partial class MercadoLibreVinculos
    {
        /// <summary>Lo que hay en la tabla y a dónde apunta cada artículo.</summary>
        public static async Task<MercadoLibreVinculosCuenta> ResolverAsync(
            SabioDbContext.SabioDbContext db, MercadoLibreMapaCuenta cuenta, CancellationToken ct = default)
        {
            var vinculos = new MercadoLibreVinculosCuenta();

            // The whole table is read without tracking. Codes and item ids are trimmed, and rows
            // with a blank item id are skipped. A code that repeats keeps its last row.
            foreach (var fila in await db.Articulos_Meli.AsNoTracking()
                .Select(m => new { m.Codart, m.Ml_Item_Id })
                .ToListAsync(ct))
            {
                if (!string.IsNullOrWhiteSpace(fila.Ml_Item_Id))
                    vinculos.EnTabla[fila.Codart.Trim()] = fila.Ml_Item_Id.Trim();
            }

            // This inverts the table to map each listing to an article. When several articles name
            // the same listing, the first in the dictionary's order wins.
            var publicacionDeArticulo = vinculos.EnTabla
                .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);

            // Los códigos a buscar en el ERP: el SKU de cada publicación y el de cada variante.
            var codigos = cuenta.Items.Values
                .SelectMany(i => i.Variantes.Select(v => v.Sku).Append(i.Sku))
                .OfType<string>().Select(s => s.Trim())
                .Where(s => s.Length > 0 && s.Length <= 20)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var existentes = await ExistentesAsync(db, codigos, ct);

            foreach (var item in cuenta.Items.Values)
            {
                // Listings with variants are linked only by variant SKU, and the table is never
                // consulted for them. The listing-level entry has no article and only reports
                // whether all, some or none of the variants were linked.
                if (item.Variantes.Count > 0)
                {
                    // Con variantes: cada una apunta a su artículo por el SKU.
                    var vinculadas = 0;
                    foreach (var variante in item.Variantes)
                    {
                        if (variante.Sku == null || !existentes.TryGetValue(variante.Sku.Trim(), out var articulo))
                            continue;
                        vinculadas++;
                        vinculos.PorVariante[MercadoLibreVinculosCuenta.Clave(item.Id, variante.Id)] = articulo;
                        vinculos.Sumar(articulo, new MercadoLibreDestinoPublicacion(item.Id, variante.Id));
                    }
                    vinculos.PorItem[item.Id] = (null,
                        vinculadas == 0 ? MercadoLibreVinculo.SinVinculo
                        : vinculadas == item.Variantes.Count ? MercadoLibreVinculo.PorSku
                        : MercadoLibreVinculo.VariantesParciales);
                    continue;
                }

                // Manda, en este orden: la tabla, el SKU.
                if (publicacionDeArticulo.TryGetValue(item.Id, out var porTabla))
                {
                    vinculos.PorItem[item.Id] = (porTabla, MercadoLibreVinculo.PorTabla);
                    vinculos.Sumar(porTabla, new MercadoLibreDestinoPublicacion(item.Id, null));
                    continue;
                }

                if (item.Sku != null && existentes.TryGetValue(item.Sku.Trim(), out var porSku))
                {
                    vinculos.PorItem[item.Id] = (porSku, MercadoLibreVinculo.PorSku);
                    vinculos.Sumar(porSku, new MercadoLibreDestinoPublicacion(item.Id, null));
                    continue;
                }

                // Every listing gets an entry in PorItem, even when it has no link.
                vinculos.PorItem[item.Id] = (null, MercadoLibreVinculo.SinVinculo);
            }

            return vinculos;
        }

        /// <summary>
        /// De los códigos dados, los que son artículos del ERP: el código recortado apunta al
        /// código del artículo, sin distinguir mayúsculas.
        /// </summary>
        public static async Task<Dictionary<string, string>> ExistentesAsync(
            SabioDbContext.SabioDbContext db, List<string> codigos, CancellationToken ct = default)
        {
            var existentes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lote in codigos.Select(c => c.Trim()).Where(c => c.Length > 0)
                         .Distinct(StringComparer.OrdinalIgnoreCase).Chunk(400))
            {
                var del = lote.ToList();
                foreach (var codigo in await db.Articulos.AsNoTracking()
                             .Where(a => del.Contains(a.Codigo)).Select(a => a.Codigo).ToListAsync(ct))
                    existentes.TryAdd(codigo.Trim(), codigo.Trim());
            }
            return existentes;
        }

        /// <summary>Las reglas de la conexión, de forma tolerante.</summary>
        public static MercadoLibreReglasDTO Reglas(string? json)
        {
            // An empty, null or malformed rules document falls back to default rules instead of
            // failing. Web defaults make property names case-insensitive and camelCase.
            if (string.IsNullOrWhiteSpace(json))
                return new MercadoLibreReglasDTO();
            try
            {
                return JsonSerializer.Deserialize<MercadoLibreReglasDTO>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? new MercadoLibreReglasDTO();
            }
            catch (JsonException)
            {
                return new MercadoLibreReglasDTO();
            }
        }
    }
}
