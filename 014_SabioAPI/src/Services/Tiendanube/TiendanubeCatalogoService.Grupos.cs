using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Los grupos de variantes (un producto de la tienda con varios artículos del ERP) y la subida a la
/// tienda de lo que falta publicar de cada uno.
/// </summary>
public sealed partial class TiendanubeCatalogoService
{
    /// <summary>
    /// Un grupo frente a la tienda: el producto que ya tiene alguna de sus variantes (Destino), sus
    /// propiedades, las variantes que faltan publicar y lo que impide subirlas.
    /// </summary>
    private sealed record Plan(TiendanubeGrupoErp Grupo, TiendanubeProductoMapa? Destino, List<string> Atributos, List<TiendanubeVarianteErp> Faltan, List<string> Problemas);

    private partial record Armado
    {
        /// <summary>El grupo del ERP del artículo o, si no tiene, lo que se le propone: un producto con sus variantes.</summary>
        public TiendanubeSugerencia? DelArticulo(string codigo) =>
            GrupoDe.TryGetValue(codigo, out TiendanubeGrupoErp? grupo) ? new TiendanubeSugerencia(grupo.Nombre, grupo.Atributos, grupo.Variantes) : SugerenciaDe.GetValueOrDefault(codigo);
    }

    /// <summary>Cruza las variantes del grupo con la tienda por su SKU: las que ya están dicen a qué producto van las que faltan.</summary>
    private static Plan Planear(TiendanubeGrupoErp grupo, Dictionary<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)> indice)
    {
        List<TiendanubeProductoMapa> destinos = grupo.Variantes.Select(v => TiendanubeMapa.Clave(v.Codigo)).OfType<string>()
            .Where(indice.ContainsKey).Select(c => indice[c].Producto).DistinctBy(p => p.Id).ToList();
        List<TiendanubeVarianteErp> faltan = grupo.Variantes.Where(v => TiendanubeMapa.Clave(v.Codigo) is not string c || !indice.ContainsKey(c)).ToList();
        TiendanubeProductoMapa? destino = destinos.FirstOrDefault();
        List<string> problemas = [];
        if (destinos.Count > 1)
        {
            problemas.Add("Sus variantes están en más de un producto de la tienda");
        }
        if (destino != null && !destino.Atributos.Select(AtributoEtiquetas.Normalizar).SequenceEqual(grupo.Atributos.Select(AtributoEtiquetas.Normalizar)))
        {
            problemas.Add($"El producto «{destino.Nombre}» de la tienda tiene otras propiedades");
        }
        if (grupo.Variantes.GroupBy(v => string.Join("|", v.Valores.Select(AtributoEtiquetas.Normalizar))).Any(g => g.Count() > 1))
        {
            problemas.Add("Hay variantes con los mismos valores");
        }
        return new Plan(grupo, destino, grupo.Atributos, faltan, problemas);
    }

    /// <summary>Cada código de un grupo, con su grupo.</summary>
    private static Dictionary<string, TiendanubeGrupoErp> GrupoDe(Dictionary<string, TiendanubeGrupoErp> grupos) =>
        grupos.Values.SelectMany(g => g.Variantes.Select(v => (v.Codigo, Grupo: g)))
            .DistinctBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Codigo, x => x.Grupo, StringComparer.OrdinalIgnoreCase);

    /// <summary>El universo de venta que se guarda en la caché deja de valer.</summary>
    private Task InvalidarArticulosAsync(string alias) => cache.RemoveAsync($"tiendanube_articulos:{alias}");

    /// <summary>Una fila de la lista: un grupo con lo que le falta publicar, o un artículo suelto como un grupo de uno sin propiedades.</summary>
    private static TiendanubeArticuloSinPublicarDTO Armar(FilaErp fila, Dictionary<string, TiendanubeArticuloErp> datos, Dictionary<string, TiendanubePublicable> valores)
    {
        if (fila.Plan != null)
        {
            return SinPublicar(fila.Plan, datos, valores);
        }
        List<TiendanubeVarianteErp> solo = [new TiendanubeVarianteErp(fila.Suelto.Codigo, [])];
        return SinPublicar(new Plan(new TiendanubeGrupoErp(fila.Suelto.Codigo, fila.Suelto.Descripcion, [], solo), null, [], solo, []), datos, valores);
    }

    /// <summary>Los códigos que abarca uno elegido en la lista: los de su grupo (o de lo que se le propone), o él solo.</summary>
    private static IEnumerable<string> ResolverClavesAccion(Armado armado, string codigo) =>
        armado.DelArticulo(codigo)?.Articulos.Select(v => v.Codigo) ?? [codigo];

    /// <summary>Lo que se le cuenta al operador de una subida que falló.</summary>
    private static string Mensaje(Exception e) => e is TiendanubeApiException api ? api.Explicacion : e.Message;

    /// <summary>El armado leído otra vez, con su propio contexto: para el trabajo que sigue después de la respuesta.</summary>
    private async Task<Armado> LeerArmadoAsync(string alias)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        return await ArmarAsync(alias, db, await Conexiones.LeerReglasAsync(alias), mapa.Leer(alias), CancellationToken.None);
    }

    /// <summary>
    /// Deja el producto armado en el ERP: revisa el nombre y los valores y los graba en los atributos de
    /// sus artículos (los atributos se crean solos). Los que eran del grupo de <paramref name="cabeza"/> y
    /// ya no vienen quedan sueltos. Falta dice lo que impide armarlo.
    /// </summary>
    private async Task<(string? Falta, int Grabados)> ArmarProductoAsync(string alias, SabioDbContext.SabioDbContext db, string? cabeza, string nombre, List<string> propiedades, List<TiendanubeVarianteErp> variantes, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return ("falta el nombre del producto.", 0);
        }
        if (variantes.Count == 0)
        {
            return ("no tiene artículos.", 0);
        }
        // Un artículo solo puede ir sin valores; con varios, cada uno necesita alguno que lo distinga.
        if (variantes.Count > 1 && variantes.Any(v => v.Valores.Take(propiedades.Count).All(string.IsNullOrWhiteSpace)))
        {
            return ("hay variantes sin valor en sus propiedades.", 0);
        }
        if (variantes.GroupBy(v => string.Join("|", v.Valores.Select(AtributoEtiquetas.Normalizar))).Any(g => g.Count() > 1))
        {
            return ("hay variantes con los mismos valores.", 0);
        }

        TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
        (List<int> atributos, bool guardo, string? error) = await TiendanubeVariantes.AsegurarAtributosAsync(db, reglas, propiedades, ct);
        if (guardo)
        {
            await Conexiones.GuardarReglasAsync(alias, reglas, ct);
        }
        if (error != null)
        {
            return (error, 0);
        }

        HashSet<string> vienen = variantes.Select(v => v.Codigo.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> liberar = cabeza == null ? []
            : GrupoDe(await TiendanubeVariantes.GruposAsync(db, reglas, [cabeza], true, ct)).GetValueOrDefault(cabeza.Trim())?.Variantes
                .Select(v => v.Codigo).Where(c => !vienen.Contains(c)).ToList() ?? [];
        await TiendanubeVariantes.GrabarGrupoAsync(db, reglas, nombre.Trim(), atributos, variantes, liberar, ct);
        await InvalidarArticulosAsync(alias);
        return (null, variantes.Count);
    }

    /// <summary>Una propuesta por las descripciones: el comienzo que comparten es el nombre y lo que sigue, el valor de cada una.</summary>
    private static (string Nombre, List<string> Propiedades, List<TiendanubeVarianteErp> Variantes) PorDescripciones(Armado armado, List<string> codigos, string propiedad)
    {
        List<(string Codigo, string[] Palabras)> articulos = codigos
            .Select(c => (c, (armado.Universo.FirstOrDefault(a => string.Equals(a.Codigo, c, StringComparison.OrdinalIgnoreCase))?.Descripcion ?? c).Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .ToList();
        if (articulos.Count == 1)
        {
            return (string.Join(' ', articulos[0].Palabras), [], [new TiendanubeVarianteErp(articulos[0].Codigo, [])]);
        }
        int comunes = TiendanubeVariantes.PalabrasComunes(articulos.Select(a => a.Palabras).ToList());
        return (string.Join(' ', articulos[0].Palabras.Take(Math.Max(comunes, 1))), [propiedad],
            articulos.Select(a => new TiendanubeVarianteErp(a.Codigo, [string.Join(' ', a.Palabras.Skip(comunes))])).ToList());
    }

    public async Task<TiendanubeGrupoDTO> SugerirGrupoAsync(TiendanubeSugerirGrupoRequestDTO pedido, CancellationToken ct = default)
    {
        TiendanubeGrupoDTO dto = new();
        (string alias, TiendanubeConexion? conexion, QuataTia.DTOs.DTOModels.ErrorModelDTO? error) = await TiendaAsync(ct);
        if (error != null)
        {
            return Fallar(dto, error);
        }
        List<string> codigos = pedido.Codigos.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (codigos.Count == 0)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError("Elegí al menos un artículo."));
        }

        try
        {
            TiendanubeMapaTienda catalogo = await MapaAsync(alias, conexion!, ct);
            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            Armado armado = await ArmarAsync(alias, db, reglas, catalogo, ct);

            // El producto que ya forman (un grupo del ERP), el que el ERP propone o una propuesta por sus descripciones.
            TiendanubeSugerencia? forman = armado.DelArticulo(codigos[0]);
            bool todos = forman != null && codigos.All(c => forman.Articulos.Any(v => string.Equals(v.Codigo, c, StringComparison.OrdinalIgnoreCase)));
            TiendanubeGrupoErp? grupo = todos ? armado.GrupoDe.GetValueOrDefault(codigos[0]) : null;
            (string nombre, List<string> propiedades, List<TiendanubeVarianteErp> variantes) = todos
                ? (forman!.Nombre, forman.Propiedades, forman.Articulos)
                : PorDescripciones(armado, codigos, TiendanubeSugerencias.PropiedadHabitual(catalogo));
            if (grupo == null)
            {
                // Un producto de la tienda con ese nombre suma sus propiedades y sus variantes sueltas.
                (propiedades, variantes) = await ValoresAsync(alias, db, reglas, nombre, propiedades, variantes, ct);
            }

            List<string> todas = variantes.Select(v => v.Codigo).ToList();
            Dictionary<string, TiendanubeArticuloErp> datos = await TiendanubeErp.ArticulosAsync(db, todas, ct);
            Dictionary<string, TiendanubePublicable> valores = await calculo.CalcularAsync(db, reglas, todas, ct, reservados: pedidos.Reservados(alias));
            Plan plan = Planear(new TiendanubeGrupoErp(grupo?.Cabeza ?? todas[0], nombre, propiedades, variantes), armado.Indice);
            dto.Cabeza = grupo?.Cabeza;
            dto.Producto = plan.Destino?.Nombre;
            dto.Nombre = nombre;
            dto.Atributos = propiedades;
            dto.Variantes = [.. variantes.Select(v => new TiendanubeVarianteGrupoDTO
            {
                Codigo = v.Codigo,
                Valores = v.Valores,
                Descripcion = datos.GetValueOrDefault(v.Codigo)?.Descripcion,
                Precio = valores.GetValueOrDefault(v.Codigo)?.Precio,
                Stock = valores.GetValueOrDefault(v.Codigo)?.StockTotal,
                Fotos = datos.GetValueOrDefault(v.Codigo)?.Fotos ?? 0,
                EnTienda = !plan.Faltan.Contains(v),
            })];
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer la tienda de {Alias}", alias);
            return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo leer la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>El segundo paso: graba en el ERP el producto que el operador confirmó.</summary>
    public async Task<TiendanubeResultadoDTO> GuardarGrupoAsync(TiendanubeGrupoDTO grupo, CancellationToken ct = default)
    {
        TiendanubeResultadoDTO resultado = new();
        string? alias = Alias();
        if (alias is null)
        {
            return Fallar(resultado, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }
        List<string> propiedades = [.. grupo.Atributos.Select(a => a.Trim())];
        List<TiendanubeVarianteErp> variantes = [.. grupo.Variantes.Where(v => !string.IsNullOrWhiteSpace(v.Codigo))
            .Select(v => new TiendanubeVarianteErp(v.Codigo.Trim(), [.. v.Valores.Select(x => x?.Trim() ?? string.Empty)]))
            .DistinctBy(v => v.Codigo, StringComparer.OrdinalIgnoreCase)];

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        try
        {
            (string? falta, int grabados) = await ArmarProductoAsync(alias, db, grupo.Cabeza, grupo.Nombre, propiedades, variantes, ct);
            if (falta != null)
            {
                return Fallar(resultado, ServiceErrorBase.CreateParameterError("No se grabó: " + falta));
            }
            resultado.Hechos = grabados;
        }
        catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException or System.Data.Common.DbException)
        {
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo grabar el producto {Nombre} de {Alias}", grupo.Nombre, alias);
            return Fallar(resultado, ServiceErrorBase.CreateGenericError("No se pudo grabar. Probá de nuevo; si sigue, avisá a soporte.", ex));
        }
        resultado.Mensaje = $"Listo: «{grupo.Nombre.Trim()}» quedó armado con {resultado.Hechos} artículos. Todavía no se subió nada a Tiendanube.";
        return resultado;
    }

    /// <summary>
    /// Sube a la tienda el producto del código (su grupo, o él solo): lo crea con sus fotos y su categoría,
    /// o le agrega al producto que ya tiene parte del grupo las variantes que faltan. Devuelve su id.
    /// </summary>
    private async Task<long> PublicarAsync(string alias, string codigo, Armado armado, string visibilidad)
    {
        CancellationToken ct = CancellationToken.None;
        TiendanubeConexion conexion = await Conexiones.LeerAsync(alias, ct) ?? throw new InvalidOperationException("No hay una tienda conectada.");
        TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
        TiendanubeArticuloVenta? venta = armado.Universo.FirstOrDefault(a => string.Equals(a.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
        TiendanubeGrupoErp grupo = armado.GrupoDe.GetValueOrDefault(codigo) ?? new TiendanubeGrupoErp(codigo, venta?.Descripcion ?? codigo, [], [new TiendanubeVarianteErp(codigo, [])]);
        Plan plan = Planear(grupo, armado.Indice);
        // Lo que ya está en la tienda no se vuelve a subir.
        if (plan.Faltan.Count == 0)
        {
            return plan.Destino?.Id ?? 0;
        }
        if (plan.Problemas.Count > 0)
        {
            throw new InvalidOperationException(string.Join(". ", plan.Problemas));
        }

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        List<string> codigos = [.. plan.Faltan.Select(v => v.Codigo)];
        Dictionary<string, TiendanubeArticuloErp> datos = await TiendanubeErp.ArticulosAsync(db, codigos, ct);
        Dictionary<string, TiendanubePublicable> valores = await calculo.CalcularAsync(db, reglas, codigos, ct, reservados: pedidos.Reservados(alias));
        TiendanubeApiTienda api = app.Api(conexion.TiendaId, conexion.Token);
        bool sinVariantes = SinVariantes(plan);
        List<Dictionary<string, object?>> variantes = [.. plan.Faltan.Select(v =>
        {
            Dictionary<string, object?> variante = new()
            {
                ["sku"] = v.Codigo,
                ["price"] = valores.GetValueOrDefault(v.Codigo)?.Precio,
                ["promotional_price"] = valores.GetValueOrDefault(v.Codigo)?.Promocional,
                ["stock"] = valores.GetValueOrDefault(v.Codigo)?.StockTotal,
                ["barcode"] = datos.GetValueOrDefault(v.Codigo)?.CodigoBarras,
            };
            if (!sinVariantes)
            {
                variante["values"] = v.Valores.Select(x => new Dictionary<string, string> { ["es"] = x }).ToList();
            }
            return variante;
        })];

        long id;
        if (plan.Destino != null)
        {
            id = plan.Destino.Id;
            mapa.MarcarPropio(alias, $"producto:{id}", EcoDeUnCambio);
            foreach (Dictionary<string, object?> variante in variantes)
            {
                await api.CrearAsync($"products/{id}/variants", variante, ct);
            }
            await mapa.ReleerProductoAsync(alias, conexion, id, ct);
        }
        else
        {
            TiendanubeArticuloErp? primero = datos.GetValueOrDefault(codigos[0]);
            TiendanubeArticuloVenta? articulo = armado.Universo.FirstOrDefault(a => string.Equals(a.Codigo, codigos[0], StringComparison.OrdinalIgnoreCase));
            long? categoria = await CategoriaAsync(alias, api, articulo?.NombreRubro, articulo?.NombreSubrubro, ct);
            Dictionary<string, object?> producto = new()
            {
                ["name"] = new Dictionary<string, string> { ["es"] = grupo.Nombre },
                ["description"] = new Dictionary<string, string> { ["es"] = Html(primero?.Obsolmedornes ?? string.Empty) },
                ["brand"] = primero?.Marca ?? string.Empty,
                ["visibility"] = visibilidad,
                ["categories"] = categoria is long c ? new List<long> { c } : new List<long>(),
                ["variants"] = variantes,
            };
            if (!sinVariantes)
            {
                producto["attributes"] = plan.Atributos.Select(a => new Dictionary<string, string> { ["es"] = a }).ToList();
            }
            JsonObject creado = await api.CrearAsync("products", producto, ct) as JsonObject
                ?? throw new InvalidOperationException("Tiendanube no devolvió el producto creado.");
            id = long.TryParse(TiendanubeApp.Texto(creado["id"]), out long n) ? n : 0;
            mapa.MarcarPropio(alias, $"producto:{id}", EcoDeUnCambio);
            // Las fotos de sus artículos, en orden, hasta FotosEnElAlta.
            int posicion = 0;
            foreach (string deCodigo in codigos)
            {
                foreach (byte[] foto in (await LeerFotosAsync(deCodigo, db, ct)).Take(FotosEnElAlta - posicion))
                {
                    await api.CrearAsync($"products/{id}/images", new { attachment = Convert.ToBase64String(foto), position = ++posicion }, ct);
                }
            }
            await mapa.ReleerProductoAsync(alias, conexion, id, ct);
        }

        actividad.Registrar(alias, new TiendanubeActividadDTO { Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok, Que = $"Producto «{grupo.Nombre}»", Detalle = $"Se subieron {codigos.Count} variantes: {string.Join(", ", codigos)}.", Evento = plan.Destino != null ? "products/update" : "products/created", Recurso = string.Join(",", codigos.Append(id.ToString())) });
        return id;
    }
}
