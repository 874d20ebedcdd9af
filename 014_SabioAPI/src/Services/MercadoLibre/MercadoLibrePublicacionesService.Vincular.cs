/*
 * Links Mercado Libre listings, and single variations inside them, to ERP article codes for the
 * current company, or unlinks them, from one request. Listings with variations are handled first
 * and only through the Mercado Libre API and the cached catalog, never the database. Plain
 * listings then update the Articulos_Meli rows, kept in memory and saved with one
 * SaveChangesAsync. Afterwards the method optionally stores which side leads sync, queues articles
 * for outbound sync, logs an activity entry and builds the summary message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibrePublicacionesService : ServiceErrorBase, IMercadoLibrePublicacionesService
{
    /// <summary>
    /// Returns the same result object whether it stops early or finishes; Hechos counts links
    /// applied and Fallas collects per-listing failures instead of throwing.
    /// </summary>
    public async Task<MercadoLibreResultadoDTO> VincularAsync(MercadoLibreVincularRequestDTO pedido, CancellationToken ct)
    {
        var mal = new MercadoLibreResultadoDTO();
        var alias = this.Alias();

        if (alias is null)
        {
            return Fallar(mal, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
        }

        var conexion = await this.conexiones.LeerAsync(alias, ct);

        if (conexion is null || conexion.Cortada)
        {
            return Fallar(mal, ServiceErrorBase.CreateParameterError("Conectá primero la cuenta de Mercado Libre."));
        }

        // The catalog is whatever was last read from the account, so a listing missing from it
        // fails with a request to read the account again rather than calling the API.
        var catalogo = this.mapa.Leer(alias, conexion.VendedorId);
        await using var dbContext = this.dbFactory.CreateDbContext(alias);

        // Codes are trimmed and de-duplicated case-insensitively before the lookup; later lookups
        // into existen also trim, so " a1 " and "A1" resolve to the same article.
        var existen = await MercadoLibreVinculos.ExistentesAsync(
            dbContext,
            pedido.Vinculos.Select(v => v.Codart).OfType<string>().Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            ct);

        // Every link row is loaded and this list is edited alongside the context, so later links
        // in the same request see earlier changes before anything is saved.
        var vinculos = await dbContext.Articulos_Meli.ToListAsync(ct);
        var (meli, _) = await this.conexiones.ApiAsync(alias, ct);
        // Collects the codes that ended up linked, used at the end to queue only those articles
        // for sync.
        var sincronizadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Para las variaciones, el SKU va en cada una, con el mapa entero: el cuerpo reemplaza las variantes enteras.
        foreach (var grupo in pedido.Vinculos.Where(v => v.VarianteId.HasValue).GroupBy(v => v.ItemId, StringComparer.OrdinalIgnoreCase))
        {
            if (!catalogo.Items.TryGetValue(grupo.Key, out var publicacion))
            {
                mal.Fallas.Add(new MercadoLibreOpcionDTO { Clave = grupo.Key, Texto = "La publicación no está en lo leído de la cuenta: volvé a leerla." });
                continue;
            }

            // A variation whose Codart is null, or is not found in existen, maps to null, so its
            // SELLER_SKU is sent as null.
            var nuevos = grupo.ToDictionary(v => v.VarianteId!.Value, v => v.Codart is null ? null : existen.GetValueOrDefault(v.Codart.Trim()));
            // Every variation of the listing is sent, including ones not in the request, because
            // the body replaces them all; untouched variations keep their current Sku, and their
            // existing attributes are copied back.
            var variations = publicacion.Variantes
                .Select(variante => new Dictionary<string, object?>
                {
                    ["id"] = variante.Id,
                    ["attributes"] = variante.Atributos
                        .Select(atributo => new Dictionary<string, object?>
                        {
                            ["id"] = atributo.Atributo,
                            ["value_id"] = atributo.Id,
                            ["value_name"] = atributo.Valor,
                        })
                        .Append(new Dictionary<string, object?>
                        {
                            ["id"] = "SELLER_SKU",
                            ["value_name"] = nuevos.TryGetValue(variante.Id, out var sku) ? sku : variante.Sku,
                        })
                        .ToList(),
                })
                .ToList();

            try
            {
                await meli.CambiarAsync(
                    $"items/{Uri.EscapeDataString(publicacion.Id)}",
                    new { variations },
                    ct);

                // Recién confirmada por Mercado Libre: recién entonces queda guardado cada SKU en su variación.
                foreach (var variante in publicacion.Variantes)
                {
                    if (nuevos.TryGetValue(variante.Id, out var sku))
                    {
                        variante.Sku = sku;
                    }
                }

                // The catalog is updated only after the API accepted the change, so a failure
                // leaves the cached SKUs as they were.
                this.mapa.Guardar(alias, conexion.VendedorId, publicacion);

                // Counts each requested variation, including those whose SKU was cleared, while
                // only non-null codes are marked for sync.
                mal.Hechos += nuevos.Count;
                sincronizadas.UnionWith(nuevos.Values.OfType<string>());
            }
            catch (MercadoLibreApiException error)
            {
                mal.Fallas.Add(new MercadoLibreOpcionDTO
                {
                    Clave = publicacion.Id,
                    Texto = $"Mercado Libre no aceptó el SKU de las variantes: {error.Mensaje}",
                });
            }
        }

        foreach (var vinculo in pedido.Vinculos.Where(v => !v.VarianteId.HasValue))
        {
            if (!catalogo.Items.TryGetValue(vinculo.ItemId, out var publicacion))
            {
                mal.Fallas.Add(new MercadoLibreOpcionDTO { Clave = vinculo.ItemId, Texto = "La publicación no está en lo leído de la cuenta: volvé a leerla." });
                continue;
            }

            // If the listing is already linked to the same code, nothing is sent or changed and it
            // still counts as done.
            var vieja = vinculos.FirstOrDefault(a => a.Ml_Item_Id == publicacion.Id);

            if (vieja is not null && vinculo.Codart is not null && string.Equals(vieja.Codart.Trim(), vinculo.Codart.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                mal.Hechos++;
                continue;
            }

            // Any other link on this listing is removed together with events sharing its Codart;
            // these removals stay and are saved even if the new link below fails.
            foreach (var grupo in vinculos.Where(a => a.Ml_Item_Id == publicacion.Id).ToList())
            {
                var eventos = dbContext.Articulos_Meli_Events.Where(e => e.Codart == grupo.Codart);

                dbContext.Articulos_Meli_Events.RemoveRange(await eventos.ToListAsync(ct));
                dbContext.Articulos_Meli.Remove(grupo);
                vinculos.Remove(grupo);
            }

            // A null code means unlink only, which the removal above already did.
            if (vinculo.Codart is null)
            {
                mal.Hechos++;
                continue;
            }

            if (!existen.TryGetValue(vinculo.Codart.Trim(), out var codart))
            {
                mal.Fallas.Add(new MercadoLibreOpcionDTO { Clave = publicacion.Id, Texto = $"El artículo {vinculo.Codart} no existe en el ERP." });
                continue;
            }

            // When the code is already linked to another listing, no second row is added; Mercado
            // Libre only receives the SKU. For example, two listings sent with the same code in
            // one request: the first adds a row, the second takes this branch.
            if (vinculos.Any(a => a.Codart == codart))
            {
                try
                {
                    await meli.CambiarAsync(
                        $"items/{Uri.EscapeDataString(publicacion.Id)}",
                        new { attributes = new[] { new { id = "SELLER_SKU", value_name = codart } } },
                        ct);
                }
                catch (MercadoLibreApiException error)
                {
                    mal.Fallas.Add(new MercadoLibreOpcionDTO { Clave = publicacion.Id, Texto = $"Mercado Libre no aceptó el SKU: {error.Mensaje}" });
                    continue;
                }

                // El SKU lo tiene Mercado Libre recién ahora: en el catálogo se anota recién cuando él lo confirma.
                publicacion.Sku = codart;
                this.mapa.Guardar(alias, conexion.VendedorId, publicacion);
            }
            else
            {
                // The title is cut to 60 characters and the status becomes A for active, P for
                // paused and F for any other value.
                var nuevo = new Articulos_MeliModel
                {
                    Codart = codart,
                    Ml_Item_Id = publicacion.Id,
                    Titulo_Ml = MercadoLibreDescriptor.Recortar(publicacion.Titulo, 60),
                    Category_Id = publicacion.Categoria ?? string.Empty,
                    Listing_Type = publicacion.Tipo,
                    Condition = "new",
                    Precio = publicacion.Precio,
                    Status = publicacion.Estado switch
                    {
                        "active" => "A",
                        "paused" => "P",
                        _ => "F",
                    },
                    Sync_Stop = false,
                    Last_Sync = DateTime.Now,
                };

                dbContext.Articulos_Meli.Add(nuevo);
                vinculos.Add(nuevo);
            }

            mal.Hechos++;
            sincronizadas.Add(codart);
        }

        // One save commits all removals and additions, so a cancellation before this point leaves
        // the database unchanged even though API calls already went out.
        await dbContext.SaveChangesAsync(ct);

        // Setting who leads replaces the per-link queueing below. Any mode other than Nada
        // turns sync on and queues every article.
        if (pedido.Manda is { } manda)
        {
            // The saved rules are read, only Manda is changed, and the whole rule set is written
            // back serialized.
            var reglas = MercadoLibreVinculos.Reglas(await this.conexiones.LeerReglasAsync(alias, ct));
            reglas.Manda = manda;
            await this.conexiones.GuardarReglasAsync(alias, JsonSerializer.Serialize(reglas, Json), ct);

            // Marks sync as active for this company unless the mode is Nada, so a later plain link
            // request can queue articles.
            this.activas.Marcar(alias, manda != MercadoLibreManda.Nada);

            // Pasar a sincronizar, también, encola de entrada todos los artículos.
            if (manda != MercadoLibreManda.Nada)
            {
                this.salida.EncolarTodo(alias);
            }
        }
        // Solo vincular (sin decir quién manda) refleja de entrada las publicaciones recién vinculadas.
        else if (sincronizadas.Count > 0 && this.activas.Activa(alias))
        {
            // Runs only when sync is already active; otherwise newly linked articles are not
            // queued.
            this.salida.Encolar(alias, sincronizadas);
        }

        // An empty request also counts as all unlinked, because All is true for no elements.
        var sueltos = pedido.Vinculos.All(v => v.Codart is null);
        var detalle = sueltos ? "desvinculó" : "vinculó";

        // Example: three links with one failure log "… vinculó 2 publicaciones con artículos del
        // ERP; 1 no se pudieron." with Resultado Falla.
        this.actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.Interno,
            Resultado = mal.Fallas.Count == 0 ? MercadoLibreResultado.Ok : MercadoLibreResultado.Falla,
            Que = sueltos ? "Publicaciones desvinculadas" : "Publicaciones vinculadas",
            Detalle = $"{this.Usuario() ?? "Un usuario"} {detalle} {mal.Hechos} "
                + $"{(mal.Hechos == 1 ? "publicación" : "publicaciones")}"
                + (sueltos ? " de sus artículos del ERP" : " con artículos del ERP")
                + (mal.Fallas.Count > 0 ? $"; {mal.Fallas.Count} no se pudieron." : "."),
        });

        var verbo = sueltos ? "desvinculadas" : "vinculadas";
        // With Hechos 3 and no failures this gives "Listo: 3 vinculadas."; with failures it gives
        // counts of both.
        mal.Mensaje = mal.Fallas.Count == 0
            ? $"Listo: {mal.Hechos} {verbo}."
            : $"{mal.Hechos} {verbo}; {mal.Fallas.Count} no se pudieron.";

        return mal;
    }
}
