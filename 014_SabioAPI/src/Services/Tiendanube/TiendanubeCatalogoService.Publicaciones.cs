/*
 * Compares the store's copy of the catalog with the ERP and runs three actions on the store.
 * SinPublicar summarizes an ERP group that still has variants to publish, and Publicacion sets
 * each store product's variants against ERP prices and stock; both list the problems they find.
 * LeerTiendaAsync reloads the whole store into the map and logs it. VisibilidadAsync changes the
 * published state product by product and records the store's reply in the map. ReenviarAsync turns
 * the chosen products into ERP codes and queues them for sending. Each action first resolves the
 * store with TiendaAsync and returns through Fallar if that fails.
 */
namespace SabioAPI.Services.Tiendanube;

using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.Tiendanube;

/// <summary>
/// Catálogo de la tienda: lo que el ERP publica y la copia de la tienda, y la vuelta: mandar precios y stock desde el ERP.
/// </summary>
public sealed partial class TiendanubeCatalogoService : TiendanubeServicioBase, ITiendanubeCatalogoService
{
    /// <summary>Lo que falta publicar de un grupo: sus variantes con el precio y el stock del ERP, las fotos y los problemas que tiene.</summary>
    private static TiendanubeArticuloSinPublicarDTO SinPublicar(TiendanubeCatalogoService.Plan plan, Dictionary<string, TiendanubeArticuloErp> datos, Dictionary<string, TiendanubePublicable> valores)
    {
        // Each missing variant takes its description and photos from the ERP data and its price
        // and stock from the publishable values; a code missing from either dictionary yields null
        // price or stock and zero photos.
        var variantes = plan.Faltan.Select(v => new TiendanubeVarianteGrupoDTO
        {
            Codigo = v.Codigo,
            Descripcion = datos.GetValueOrDefault(v.Codigo)?.Descripcion,
            Valores = v.Valores,
            Precio = valores.GetValueOrDefault(v.Codigo)?.Precio,
            Stock = valores.GetValueOrDefault(v.Codigo)?.StockTotal,
            Fotos = datos.GetValueOrDefault(v.Codigo)?.Fotos ?? 0,
        }).ToList();

        var problemas = plan.Problemas.ToList();

        // The missing-photo problem is reported only when the group has no target product in the
        // store and no variant has a photo.
        if (plan.Destino == null && variantes.All(v => v.Fotos == 0))
        {
            problemas.Add("Sin foto");
        }

        // For example, three variants with a null price add "3 variantes sin precio", and exactly
        // one adds the singular wording.
        var sinPrecio = variantes.Count(v => v.Precio == null);

        if (sinPrecio > 0)
        {
            problemas.Add(sinPrecio == 1 ? "Una variante sin precio" : $"{sinPrecio} variantes sin precio");
        }

        // When SinVariantes holds, the attributes and variants are emptied, but price, stock and
        // photo totals below still use the full variant list.
        var sinVariantes = SinVariantes(plan);

        // The code comes from the first missing variant, so Faltan must not be empty or this
        // throws. Precio is the lowest known price, and null if no variant has one. Stock is null
        // if any variant lacks stock: stocks 4 and 6 give 10, while 4 and null give null.
        return new TiendanubeArticuloSinPublicarDTO
        {
            Codigo = plan.Faltan[0].Codigo,
            Descripcion = plan.Grupo.Nombre,
            Atributos = sinVariantes ? new List<string>() : plan.Atributos,
            Variantes = sinVariantes ? new List<TiendanubeVarianteGrupoDTO>() : variantes,
            ProductoTienda = plan.Destino?.Nombre,
            Precio = variantes.Where(v => v.Precio != null).Min(v => v.Precio),
            Stock = variantes.Any(v => v.Stock == null) ? null : variantes.Sum(v => v.Stock ?? 0),
            Fotos = variantes.Sum(v => v.Fotos),
            Problemas = problemas,
        };
    }

    /// <summary>Un producto de la tienda frente al ERP: sus variantes con los precios y el stock de cada lado, y los problemas que tiene.</summary>
    private static TiendanubePublicacionDTO Publicacion(TiendanubeProductoMapa p, Dictionary<string, TiendanubeArticuloErp> articulos, Dictionary<string, TiendanubePublicable> publicables, HashSet<string> repetidos)
    {
        var variantes = p.Variantes.Select(v =>
        {
            // A null key skips both lookups, so a variant without a usable SKU is never matched to
            // the ERP.
            var cod = TiendanubeMapa.Clave(v.Sku);
            var a = cod == null ? null : articulos.GetValueOrDefault(cod);
            var art = cod == null ? null : publicables.GetValueOrDefault(cod);

            // The name joins the non-empty option values, so ["Rojo", "", "M"] becomes "Rojo · M".
            return new TiendanubeVarianteDTO
            {
                Id = v.Id,
                Nombre = string.Join(" · ", v.Valores.Where(x => x.Length > 0)),
                Sku = v.Sku,
                EnErp = a != null,
                CodigoRepetido = cod != null && repetidos.Contains(cod),
                ArticuloErp = a?.Descripcion,
                PrecioTienda = v.Precio,
                PromocionalTienda = v.Promocional,
                PrecioErp = art?.Precio,
                PromocionalErp = art?.Promocional,
                StockTienda = v.Stock,
                StockErp = art?.StockTotal,
                Visible = v.Visible,
                Desglose = art?.Desglose,
            };
        }).ToList();

        var problemas = new List<string>();

        if (p.Fotos == 0)
        {
            problemas.Add("Sin foto");
        }

        // Each variant adds at most one problem, and the first matching case wins: no SKU, then
        // repeated code, then not in the ERP, then no price in the chosen list.
        foreach (var v in variantes)
        {
            if (v.Sku == null)
            {
                // A product with a single variant gets a general message, because there is no
                // variant name worth showing.
                problemas.Add(variantes.Count == 1 ? "Sin código: no se puede vincular con el ERP" : "La variante " + v.Nombre + " no tiene código");
            }
            else if (repetidos.Contains(v.Sku.Trim()))
            {
                problemas.Add("El código " + v.Sku + " está en más de un producto de la tienda");
            }
            else if (!v.EnErp)
            {
                problemas.Add("El código " + v.Sku + " no existe en el ERP");
            }
            else if (v.PrecioErp == null)
            {
                problemas.Add(v.Sku + " no tiene precio en la lista elegida");
            }
        }

        var vinculadas = variantes.Count(v => v.EnErp);

        return new TiendanubePublicacionDTO
        {
            Id = p.Id,
            Nombre = p.Nombre,
            Codigos = string.Join(", ", variantes.Select(v => v.Sku).OfType<string>()),
            Foto = p.Foto,
            Url = p.Url,
            Visibilidad = p.Visibilidad,
            Fotos = p.Fotos,
            Actualizado = p.Actualizado,
            Variantes = variantes,
            Problemas = problemas.Distinct().ToList(),
            Vinculo = vinculadas == variantes.Count && vinculadas > 0
                ? TiendanubeVinculo.Todo
                : vinculadas > 0 ? TiendanubeVinculo.Parcial : TiendanubeVinculo.Ninguno,
        };
    }

    /// <summary>Lee la tienda entera y la cuelga del alias, con el detalle de cuánto hay. Antes de las reglas, para ver la copia siempre.</summary>
    public async Task<TiendanubeResultadoDTO> LeerTiendaAsync(CancellationToken ct = default)
    {
        var dto = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);

        if (error != null)
        {
            return Fallar(dto, error);
        }

        // The start time is used only to report the elapsed milliseconds in the activity entry.
        var inicio = DateTime.UtcNow;

        try
        {
            var catalogo = await mapa.LeerTiendaAsync(alias!, conexion!, null, ct);
            var variantes = catalogo.Productos.Values.Sum(p => p.Variantes.Count);
            dto.Hechos = catalogo.Productos.Count;
            dto.Mensaje = $"Se leyó la tienda: {catalogo.Productos.Count} productos y {variantes} variantes. No se cambió nada en la tienda.";
            // A successful read is logged as outgoing activity with the summary message and its
            // duration.
            actividad.Registrar(alias!, new TiendanubeActividadDTO { Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok, Que = "Catálogo de la tienda", Detalle = dto.Mensaje, Ms = (int)(DateTime.UtcNow - inicio).TotalMilliseconds });

            return dto;
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            // Only network, timeout and API errors are turned into a user error, and only when the
            // caller has not cancelled; a caller's cancellation propagates.
            MyLogger.logger.Warning(e, "Tiendanube: no se pudo leer la tienda de {Alias}", alias);

            return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo leer la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Cambia la visibilidad de las publicaciones elegidas en la tienda y anota en el mapa lo que la tienda devuelve.</summary>
    public async Task<TiendanubeResultadoDTO> VisibilidadAsync(TiendanubePublicacionesAccionRequestDTO pedido, CancellationToken ct = default)
    {
        var dto = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);

        if (error != null)
        {
            return Fallar(dto, error);
        }

        var visibilidad = Visibilidad(pedido.Visibilidad);
        var api = app.Api(conexion!.TiendaId, conexion.Token);

        // Duplicate ids are sent once, and only the first TopePublicar ids are processed; the rest
        // are left out of both Hechos and Fallidos.
        foreach (var id in pedido.Ids.Distinct().Take(TopePublicar))
        {
            try
            {
                // The mark is set before the request is sent, so it stays in the map even if the
                // change then fails.
                mapa.MarcarPropio(alias!, $"producto:{id}", EcoDeUnCambio);

                // The map is updated only when the store replies with a JSON object, but the
                // product counts as done either way.
                if (await api.CambiarAsync($"products/{id}", new { published = visibilidad }, ct) is JsonObject producto)
                {
                    await mapa.AnotarAsync(alias!, producto, ct);
                }

                dto.Hechos++;
            }
            catch (TiendanubeApiException e) when (e.Definitivo)
            {
                // Only definitive API rejections are collected; any other exception leaves the
                // loop, and the products changed before it stay changed.
                dto.Fallidos.Add($"{id}: Tiendanube no lo aceptó");
            }
        }

        dto.Mensaje = $"{dto.Hechos} {(dto.Hechos == 1 ? "publicación quedó" : "publicaciones quedaron")} {TextoVisibilidad(visibilidad)}.";

        return dto;
    }

    /// <summary>Pide mandar otra vez a la tienda lo del ERP (el stock, el precio o todo) de las variantes de las publicaciones elegidas.</summary>
    public async Task<TiendanubeResultadoDTO> ReenviarAsync(TiendanubePublicacionesAccionRequestDTO pedido, CancellationToken ct = default)
    {
        var dto = new TiendanubeResultadoDTO();
        var (alias, _, error) = await TiendaAsync(ct);

        if (error != null)
        {
            return Fallar(dto, error);
        }

        // Resending requires the integration rules to be active, unlike reading or changing
        // visibility.
        var reglas = await Conexiones.LeerReglasAsync(alias!, ct);

        if (!reglas.Activa)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError("La integración no está activa: activala en Ajustes (activar no cambia nada en la tienda) y después mandá estas publicaciones."));
        }

        // Codes come from the local map, not from the store: ids missing from the map and variants
        // without a SKU are dropped, and duplicates are kept.
        var catalogo = mapa.Leer(alias!);
        var codigos = pedido.Ids
            .Select(id => catalogo.Productos.GetValueOrDefault(id))
            .OfType<TiendanubeProductoMapa>()
            .SelectMany(p => p.Variantes)
            .Select(v => v.Sku)
            .OfType<string>()
            .ToList();
        // The trimmed, lower-cased value picks "stock" or "precio"; any other value, or null,
        // sends everything.
        var que = pedido.Que?.Trim().ToLowerInvariant();

        salida.Pedir(alias!, codigos, que);
        // Hechos counts the codes handed to the queue, not the variants actually updated in the
        // store.
        dto.Hechos = codigos.Count;

        var lo = que switch
        {
            "stock" => "el stock",
            "precio" => "el precio",
            _ => "lo",
        };

        dto.Mensaje = codigos.Count != 0
            ? $"Se manda a la tienda {lo} que {(codigos.Count == 1 ? "tenga distinto esa variante" : $"tengan distinto esas {codigos.Count} variantes")}."
            : "Esas publicaciones no tienen códigos del ERP.";

        return dto;
    }
}
