using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

// Lo que la interfaz y las otras piezas llaman y ninguna pieza tenía: la lectura de la cuenta en segundo
// plano, las propuestas de vínculo, la conciliación y las herramientas masivas.
public sealed partial class MercadoLibrePublicacionesService
{
    /// <summary>
    /// Lee la cuenta entera (los ids y después el detalle de a lotes), reemplaza lo guardado y cierra el
    /// trabajo que abrió <see cref="LeerCuentaAsync"/>. Corre sin el pedido: no usa su token.
    /// </summary>
    private async Task LeerCuentaAparteAsync(string alias)
    {
        string mensaje;
        var conFallas = false;
        try
        {
            var (api, conexion) = await conexiones.ApiAsync(alias, CancellationToken.None);
            var ids = await MercadoLibreLectura.IdsAsync(api, conexion.VendedorId,
                (n, total) => actividad.AvanzarTrabajo(alias, n, total, "Buscando las publicaciones de Mercado Libre"), CancellationToken.None);
            actividad.AvanzarTrabajo(alias, 0, ids.Count, "Leyendo las publicaciones de Mercado Libre");
            var items = await MercadoLibreLectura.ItemsAsync(api, ids, n => actividad.AvanzarTrabajo(alias, n), CancellationToken.None);

            // Sólo una lectura completa reemplaza lo guardado: una que se cortó no deja la cuenta a medias.
            mapa.Reemplazar(alias, conexion.VendedorId, items.Select(MercadoLibreMapa.DesdeItem));
            conFallas = items.Count < ids.Count;
            mensaje = $"Listo: {items.Count} {(items.Count == 1 ? "publicación leída" : "publicaciones leídas")}"
                      + (conFallas ? $"; {ids.Count - items.Count} no se pudieron leer." : ".");
        }
        catch (MercadoLibreSinConexionException ex) { mensaje = ex.Message; conFallas = true; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
        {
            mensaje = "Mercado Libre no respondió. Probá de nuevo en un rato.";
            conFallas = true;
        }

        actividad.TerminarTrabajo(alias, mensaje, conFallas);
        actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.Entrada,
            Resultado = conFallas ? MercadoLibreResultado.Falla : MercadoLibreResultado.Ok,
            Que = "Publicaciones leídas",
            Detalle = mensaje,
            Evento = "items",
        });
    }

    /// <summary>
    /// Para cada publicación (o variante) de lo leído, el artículo con el que se puede vincular: el que ya
    /// tiene, o uno por SKU, código de barras, código alternativo o, de a <see cref="TopeSimular"/>, por
    /// nombre. Además, los artículos a la venta que no están publicados.
    /// </summary>
    public async Task<MercadoLibreVincularDTO> PropuestasAsync(CancellationToken ct = default)
    {
        var dto = new MercadoLibreVincularDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        var conexion = await conexiones.LeerAsync(alias, ct);
        if (conexion is null) return Fallar(dto, CreateParameterError("Conectá primero la cuenta de Mercado Libre."));

        var cuenta = mapa.Leer(alias, conexion.VendedorId);
        dto.LeidaEl = cuenta.LeidaEl;
        // Sin la cuenta leída no hay publicaciones que proponer.
        if (cuenta.LeidaEl is null) return dto;

        var reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));
        await using var db = dbFactory.CreateDbContext(alias);
        var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);

        var articulos = (await db.Articulos.AsNoTracking()
                .Where(a => PerfilesDeVenta.Contains(a.Perfil) && a.Codigo != null)
                .Select(a => new { a.Codigo, a.Codbar, a.Codabr, a.Descri })
                .ToListAsync(ct))
            .Select(a => (Codigo: a.Codigo!.Trim(), Barras: a.Codbar?.Trim(), Alternativo: a.Codabr?.Trim(), Descri: a.Descri?.Trim() ?? ""))
            .ToList();
        Dictionary<string, string> Indice(Func<(string Codigo, string? Barras, string? Alternativo, string Descri), string?> clave)
        {
            var indice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in articulos)
                if (!string.IsNullOrEmpty(clave(a))) indice.TryAdd(clave(a)!, a.Codigo);
            return indice;
        }
        var porCodigo = Indice(a => a.Codigo);
        var porBarras = Indice(a => a.Barras);
        var porAlternativo = Indice(a => a.Alternativo);
        var descripciones = articulos.GroupBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Descri, StringComparer.OrdinalIgnoreCase);

        var sinNombre = new List<(MercadoLibrePropuestaDTO Propuesta, HashSet<string> Palabras)>();
        foreach (var item in cuenta.Items.Values.Where(i => i.Estado != "closed")
                     .OrderBy(i => i.Titulo, StringComparer.CurrentCultureIgnoreCase))
        {
            IEnumerable<MercadoLibreVarianteMapa?> variantes = item.Variantes.Count == 0 ? [null] : item.Variantes;
            foreach (var variante in variantes)
            {
                var propuesta = new MercadoLibrePropuestaDTO
                {
                    ItemId = item.Id,
                    VarianteId = variante?.Id,
                    Titulo = variante is null ? item.Titulo : $"{item.Titulo} ({variante.Combinacion})",
                    Foto = item.Foto,
                    Sku = variante is null ? item.Sku : variante.Sku,
                    PrecioMeli = variante?.Precio ?? item.Precio,
                    StockMeli = variante?.Stock ?? item.Stock,
                };
                var vinculado = variante is null
                    ? vinculos.PorItem.GetValueOrDefault(item.Id).Codart
                    : vinculos.PorVariante.GetValueOrDefault(MercadoLibreVinculosCuenta.Clave(item.Id, variante.Id));
                var sku = propuesta.Sku?.Trim();
                var gtin = (variante is null ? item.Gtin : variante.Gtin)?.Trim();

                // Manda el vínculo que ya tiene; después, en este orden, el SKU como código, como código de
                // barras (o el GTIN de la publicación) y como código alternativo.
                (propuesta.Codart, propuesta.Como) =
                    vinculado is not null ? (vinculado, "vinculada")
                    : sku is { Length: > 0 } && porCodigo.TryGetValue(sku, out var c1) ? (c1, "sku")
                    : sku is { Length: > 0 } && porBarras.TryGetValue(sku, out var c2) ? (c2, "barras")
                    : gtin is { Length: > 0 } && porBarras.TryGetValue(gtin, out var c3) ? (c3, "barras")
                    : sku is { Length: > 0 } && porAlternativo.TryGetValue(sku, out var c4) ? (c4, "alternativo")
                    : (null, "");
                propuesta.Vinculada = vinculado is not null;
                propuesta.Segura = propuesta.Codart is not null;
                if (propuesta.Codart is null && sinNombre.Count < TopeSimular)
                    sinNombre.Add((propuesta, Palabras(propuesta.Titulo)));
                dto.Propuestas.Add(propuesta);
            }
        }

        // Por nombre: el artículo que comparte más palabras con el título (dos o más, y al menos la mitad de
        // las de su descripción). Un empate no propone nada. Nunca es segura.
        if (sinNombre.Count > 0)
        {
            var palabrasDe = articulos.Select(a => Palabras(a.Descri)).ToList();
            var indice = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < articulos.Count; i++)
                foreach (var palabra in palabrasDe[i])
                    (indice.TryGetValue(palabra, out var lista) ? lista : indice[palabra] = []).Add(i);
            foreach (var (propuesta, palabras) in sinNombre)
            {
                var comunes = new Dictionary<int, int>();
                foreach (var palabra in palabras)
                    foreach (var i in indice.GetValueOrDefault(palabra) ?? [])
                        comunes[i] = comunes.GetValueOrDefault(i) + 1;
                var mejores = comunes.Where(x => x.Value >= 2 && x.Value * 2 >= palabrasDe[x.Key].Count)
                    .OrderByDescending(x => x.Value).Take(2).ToList();
                if (mejores.Count == 0 || mejores.Count == 2 && mejores[1].Value == mejores[0].Value) continue;
                propuesta.Codart = articulos[mejores[0].Key].Codigo;
                propuesta.Como = "nombre";
            }
        }

        // Lo que está a la venta en el ERP y no tiene publicación (ni propuesta); las que nombran a Mercado
        // Libre en la descripción son del ERP para sus cargos, no para publicar.
        var propuestos = dto.Propuestas.Select(p => p.Codart).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sinPublicar = articulos
            .Where(a => !vinculos.PorCodart.ContainsKey(a.Codigo) && !propuestos.Contains(a.Codigo) && !NombraMercadoLibre(a.Descri))
            .DistinctBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.Descri, StringComparer.CurrentCultureIgnoreCase)
            .Take(TopeSinPublicar)
            .ToList();

        var codigos = propuestos.Concat(sinPublicar.Select(a => a.Codigo)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var publicables = codigos.Count == 0 ? [] : await calculo.CalcularAsync(db, reglas, codigos, ct);
        var fotos = await MercadoLibreFotos.ContarAsync(db, sinPublicar.Select(a => a.Codigo).ToList(), ct);

        foreach (var p in dto.Propuestas.Where(p => p.Codart is not null))
        {
            p.Articulo = descripciones.GetValueOrDefault(p.Codart!);
            var publicable = publicables.GetValueOrDefault(p.Codart!);
            p.PrecioErp = publicable?.Precio;
            p.StockErp = publicable?.Stock;
        }
        dto.SinPublicar = sinPublicar.Select(a => new MercadoLibreSinPublicarDTO
        {
            Codart = a.Codigo,
            Descripcion = a.Descri,
            Precio = publicables.GetValueOrDefault(a.Codigo)?.Precio,
            Stock = publicables.GetValueOrDefault(a.Codigo)?.Stock,
            Fotos = fotos.GetValueOrDefault(a.Codigo),
            CodigoBarras = a.Barras,
        }).ToList();

        // Cuántas cambiarían de precio si el ERP lo manda, y la que más: en porcentaje sobre el de hoy.
        var cambian = dto.Propuestas.Where(p => p.Codart is not null && p.PrecioMeli is > 0 && p.PrecioErp is > 0 && p.PrecioErp != p.PrecioMeli).ToList();
        dto.CambianPrecio = cambian.Count;
        if (cambian.MaxBy(p => Math.Abs(p.PrecioErp!.Value / p.PrecioMeli!.Value - 1m)) is { } mayor)
            dto.MayorDiferencia = $"{mayor.Titulo}: $ {mayor.PrecioMeli!.Value.ToString("#,0.##", Ar)} → $ {mayor.PrecioErp!.Value.ToString("#,0.##", Ar)} "
                + $"({(mayor.PrecioErp.Value / mayor.PrecioMeli.Value - 1m) * 100m:+0.#;-0.#} %)";
        return dto;
    }

    /// <summary>Las palabras de un texto que cuentan para compararlo: en minúsculas, sin las de <see cref="Relleno"/> y de dos letras o más.</summary>
    private static HashSet<string> Palabras(string? texto) =>
        Regex.Split((texto ?? "").ToLower(Ar), @"[^\p{L}\p{N}]+")
            .Where(p => p.Length >= 2 && !Relleno.Contains(p)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Revisa todas las publicaciones vinculadas contra el ERP y manda lo que difiere. Si Mercado Libre no
    /// contesta, queda en la cola de toda la tienda, que se reintenta sola.
    /// </summary>
    public async Task<MercadoLibreResultadoDTO> ConciliarAsync(CancellationToken ct = default)
    {
        var dto = new MercadoLibreResultadoDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        var conexion = await conexiones.LeerAsync(alias, ct);
        if (conexion is null || conexion.Cortada)
            return Fallar(dto, CreateParameterError("Conectá primero la cuenta de Mercado Libre."));
        if (mapa.Leer(alias, conexion.VendedorId).LeidaEl is null)
            return Fallar(dto, CreateParameterError("Leé primero las publicaciones de la cuenta."));
        var reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));
        if (reglas.Manda == MercadoLibreManda.Nada)
            return Fallar(dto, CreateParameterError("El ERP sólo trae las ventas: no manda nada a Mercado Libre."));

        using var scope = scopes.CreateScope();
        var pub = scope.ServiceProvider.GetRequiredService<MercadoLibrePublicador>();
        if (await pub.MandarAsync(alias, todo: true, [], ct))
        {
            dto.Mensaje = "Listo: las publicaciones vinculadas quedaron como en el ERP.";
            return dto;
        }

        salida.EncolarTodo(alias);
        dto.EnSegundoPlano = true;
        dto.Mensaje = "Mercado Libre no respondió: se vuelve a intentar solo en un rato.";
        return dto;
    }

    /// <summary>
    /// Una herramienta masiva en segundo plano: «precios» manda los precios elegidos (y con Mantener guarda
    /// el margen que deja cada uno), «stock» manda el stock del ERP a las publicaciones elegidas y
    /// «cantidades» manda una cantidad a mano a cada una. De a <see cref="TopeReleer"/> por vez.
    /// </summary>
    public MercadoLibreResultadoDTO Masivo(MercadoLibreMasivoRequestDTO pedido)
    {
        var dto = new MercadoLibreResultadoDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        var (cuantas, nombre) = pedido.Que switch
        {
            "precios" => (pedido.Precios.Count, "Mandando los precios a Mercado Libre"),
            "stock" => (pedido.Ids.Count, "Mandando el stock del ERP a Mercado Libre"),
            "cantidades" => (pedido.Stocks.Count, "Mandando las cantidades a Mercado Libre"),
            _ => (-1, "")
        };
        if (cuantas < 0) return Fallar(dto, CreateParameterError("Herramienta desconocida."));
        if (cuantas == 0) return Fallar(dto, CreateParameterError("Elegí al menos una publicación."));
        if (cuantas > TopeReleer) return Fallar(dto, CreateParameterError($"De a {TopeReleer} publicaciones por vez."));
        if (pedido.Que == "precios" && pedido.Precios.FirstOrDefault(p => p.Precio <= 0m) is { } sinPrecio)
            return Fallar(dto, CreateParameterError($"Poné el precio de {sinPrecio.Id}."));
        if (pedido.Que == "cantidades" && pedido.Stocks.FirstOrDefault(s => s.Cantidad < 0) is { } negativa)
            return Fallar(dto, CreateParameterError($"La cantidad de {negativa.Id} no puede ser negativa."));

        if (!actividad.EmpezarTrabajo(alias, nombre, cuantas))
            return Fallar(dto, CreateParameterError("Ya hay un trabajo en marcha. Esperá a que termine."));

        var usuario = Usuario();
        // Corre sin esperar: el pedido ya terminó cuando avanza.
        _ = Task.Run(() => MasivoAparteAsync(alias, pedido, usuario));
        dto.EnSegundoPlano = true;
        dto.Mensaje = $"{nombre}: {cuantas} {(cuantas == 1 ? "publicación" : "publicaciones")}. El avance se ve acá mismo.";
        return dto;
    }

    /// <summary>Corre la herramienta masiva, con el avance, el cierre del trabajo y el registro de lo hecho.</summary>
    private async Task MasivoAparteAsync(string alias, MercadoLibreMasivoRequestDTO pedido, string? usuario)
    {
        var hechos = 0;
        var fallas = new List<MercadoLibreOpcionDTO>();
        var margen = "";
        try
        {
            using var scope = scopes.CreateScope();
            var pub = scope.ServiceProvider.GetRequiredService<MercadoLibrePublicador>();
            void Avance(int n) => actividad.AvanzarTrabajo(alias, n);
            switch (pedido.Que)
            {
                case "stock":
                    (hechos, fallas) = await pub.MandarStockAsync(alias, pedido.Ids, Avance, CancellationToken.None);
                    break;
                case "cantidades":
                    (hechos, fallas) = await pub.MandarStockFijoAsync(alias, pedido.Stocks, Avance, CancellationToken.None);
                    break;
                default:
                    var mandados = new List<MercadoLibrePrecioMasivoDTO>();
                    foreach (var precio in pedido.Precios)
                    {
                        if (await pub.MandarPrecioAsync(alias, precio.Id, precio.Precio, CancellationToken.None, registrar: false) is { } error)
                            fallas.Add(new MercadoLibreOpcionDTO { Clave = precio.Id, Texto = error });
                        else { hechos++; mandados.Add(precio); }
                        Avance(hechos + fallas.Count);
                    }
                    // Mantener: el margen que deja cada precio mandado queda como el propio del artículo.
                    if (pedido.Mantener && mandados.Count > 0)
                        margen = await MantenerAsync(alias, mandados, CancellationToken.None) is { } m
                            ? $" Margen guardado en {m.Fijados}" + (m.Afuera > 0 ? $"; {m.Afuera} sin costo o sin artículo." : ".")
                            : " El margen no se guarda: el ERP no manda el precio.";
                    break;
            }
        }
        catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException or TaskCanceledException or MercadoLibreApiException or DbUpdateException)
        {
            fallas.Add(new MercadoLibreOpcionDTO { Clave = "-", Texto = ex is MercadoLibreSinConexionException sin ? sin.Message
                : ex is DbUpdateException ? "No se pudo guardar el vínculo con la publicación." : "Mercado Libre no respondió." });
        }

        var mensaje = (fallas.Count == 0
            ? $"Listo: {hechos} {(hechos == 1 ? "publicación" : "publicaciones")}."
            : $"{hechos} bien; {fallas.Count} no: {fallas[0].Clave}: {fallas[0].Texto}") + margen;
        actividad.TerminarTrabajo(alias, mensaje, fallas.Count > 0);
        actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.HaciaMercadoLibre,
            Resultado = fallas.Count == 0 ? MercadoLibreResultado.Ok : MercadoLibreResultado.ConError,
            Que = pedido.Que switch { "precios" => "Precios a mano", "stock" => "Stock del ERP", _ => "Cantidades a mano" },
            Detalle = $"{usuario ?? "Un usuario"}: {mensaje}",
            Evento = "items",
            Recurso = string.Join(",", (pedido.Que switch
            {
                "precios" => pedido.Precios.Select(p => p.Id),
                "stock" => pedido.Ids,
                _ => pedido.Stocks.Select(s => s.Id)
            }).Take(10)),
        });
    }
}
