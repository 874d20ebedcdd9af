using Comunes;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeCatalogoService(
    IHttpContextAccessor httpContextAccessor,
    IServiceScopeFactory scopeFactory,
    ISabioDbContextFactory dbFactory,
    TiendanubeApp app,
    TiendanubeConexiones conexiones,
    TiendanubeMapa mapa,
    TiendanubeCalculo calculo,
    TiendanubeSalida salida,
    TiendanubeActividad actividad,
    TiendanubePedidosMapa pedidos,
    ICacheService cache,
    IArticulosAbmService articulosAbm) : TiendanubeServicioBase(httpContextAccessor, conexiones), ITiendanubeCatalogoService
{
    // Cuántas fotos se arman por producto apenas se da de alta.
    private const int FotosEnElAlta = 9;

    // Al dar de alta un producto se publican sus artículos de venta que no
    // están en la tienda, hasta este tope.
    private const int TopePublicar = 10000;
    private const int TopeArticulosErp = 300;

    private async Task<TiendanubeMapaTienda> MapaAsync(string alias, TiendanubeConexion conexion, CancellationToken ct)
    {
        TiendanubeMapaTienda leida = mapa.Leer(alias);
        // The cached map is reused only if it was actually read (LeidaEl set) and belongs to the
        // same store id as the current connection. Otherwise the store is read again, so a
        // connection pointed at another store never gets the old catalog.
        return leida.LeidaEl != null && leida.TiendaId == conexion.TiendaId
            ? leida
            : await mapa.LeerTiendaAsync(alias, conexion, null, ct);
    }

    public async Task<TiendanubePublicacionesDTO> PublicacionesAsync(CancellationToken ct = default)
    {
        TiendanubePublicacionesDTO response = new();
        (string alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await this.TiendaAsync(ct);
        if (error != null)
        {
            return Fallar(response, error);
        }

        try
        {
            // Cached catalog for the current store, reloaded when stale or belonging to another
            // store.
            TiendanubeMapaTienda catalogo = await this.MapaAsync(alias, conexion!, ct);
            TiendanubeReglasDTO reglas = await this.Conexiones.LeerReglasAsync(alias, ct);

            // Los códigos repetidos se detectan sobre TODA la tienda, no sobre lo
            // que se está mostrando.
            HashSet<string> repetidos = catalogo.Repetidos();
            // Clave can yield null for a SKU. OfType drops those, so variants without a usable
            // code are neither looked up nor counted as being in the store.
            List<string> skus = catalogo.Productos.Values
                .SelectMany(p => p.Variantes)
                .Select(v => TiendanubeMapa.Clave(v.Sku))
                .OfType<string>()
                .Distinct()
                .ToList();

            // The context is per alias and disposed at the end of the request. Cached factories
            // created in ArmarAsync capture it, so they only run while the request that created
            // them is active.
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            Dictionary<string, TiendanubeArticuloErp> articulos = await TiendanubeErp.ArticulosAsync(db, skus, ct);
            // Publishable values take into account quantities reserved by this store's pending
            // orders.
            Dictionary<string, TiendanubePublicable> publicables = await calculo.CalcularAsync(db, reglas, [.. articulos.Keys], ct, reservados: pedidos.Reservados(alias));

            // Una línea por producto que está en la tienda.
            response.Publicaciones = [.. catalogo.Productos.Values
                .OrderBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase)
                .Select(p => Publicacion(p, articulos, publicables, repetidos))];
            response.LeidaEl = catalogo.LeidaEl;

            // Los códigos que le corresponden a la tienda y que todavía no están
            // en ninguna de sus variantes.
            HashSet<string> enTienda = skus.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // PorPublicar counts store codes missing from every variant, compared ignoring case.
            // Codes present only under another case still count as published.
            response.PorPublicar = (await TiendanubeErp.CodigosDeLaTiendaAsync(db, reglas, ct)).Count(c => !enTienda.Contains(c));
            return response;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer el catálogo de {Alias}", alias);
            return Fallar(response, ServiceErrorBase.CreateParameterError("No se pudo leer la tienda. Probá de nuevo en un rato."));
        }
    }

    // El universo de venta del ERP, el índice por SKU de la tienda, los grupos
    // del ERP y las sugerencias para lo que no está agrupado.
    private partial record Armado(
        List<TiendanubeArticuloVenta> Universo,
        Dictionary<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)> Indice,
        Dictionary<string, TiendanubeGrupoErp> GrupoDe,
        Dictionary<string, TiendanubeSugerencia> SugerenciaDe);

    private async Task<Armado> ArmarAsync(string alias, SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, TiendanubeMapaTienda catalogo, CancellationToken ct)
    {
        // The sale universe is cached per alias for two minutes. Within that window, filters and
        // bulk publishing see the same list even if the ERP changed.
        List<TiendanubeArticuloVenta> universo = await cache.GetOrCreateAsync(
            $"tiendanube_articulos:{alias}",
            () => TiendanubeErp.ArticulosDeVentaAsync(db, ct),
            TimeSpan.FromMinutes(2));
        Dictionary<string, (TiendanubeProductoMapa, TiendanubeVarianteMapa)> indice = catalogo.PorSku();

        // Los equipos que arma el ERP agrupan solos. El resto, solo si se le
        // encuentra una sugerencia.
        Dictionary<string, TiendanubeGrupoErp> grupoDe = GrupoDe((await TiendanubeVariantes.GruposAsync(db, reglas, null, false, ct)));
        HashSet<string> separados = await TiendanubeVariantes.SeparadosAsync(db, reglas, ct);

        Dictionary<string, TiendanubeSugerencia> sugerenciaDe = new(StringComparer.OrdinalIgnoreCase);
        // Articles already in an ERP group, or marked as separate, never receive a suggestion.
        foreach (TiendanubeSugerencia s in TiendanubeSugerencias.Proponer(universo.Where(a => !grupoDe.ContainsKey(a.Codigo) && !separados.Contains(a.Codigo)), indice, TiendanubeSugerencias.PropiedadHabitual(catalogo)))
        {
            foreach (TiendanubeVarianteErp v in s.Articulos)
            {
                // If an article appears in more than one suggestion, the last one proposed wins.
                sugerenciaDe[v.Codigo] = s;
            }
        }

        return new(universo, indice, grupoDe, sugerenciaDe);
    }

    // Un equipo sin destino con un único artículo y sin valores de variante es,
    // en realidad, un artículo suelto.
    private static bool SinVariantes(TiendanubeCatalogoService.Plan plan) =>
        plan.Destino == null && plan.Faltan.Count == 1 && plan.Faltan[0].Valores.All(v => v.Length == 0);

    // Lo mismo que arma la pestaña (sin paginar), para que "publicar todo lo
    // filtrado" trabaje sobre eso.
    private static List<FilaErp> Filtrar(Armado armado, HashSet<string> deLaTienda, TiendanubeFiltroArticulosDTO filtro)
    {
        // ToDictionary throws if two universe codes differ only by case.
        Dictionary<string, TiendanubeArticuloVenta> porCodigo = armado.Universo.ToDictionary(a => a.Codigo, StringComparer.OrdinalIgnoreCase);
        // An empty or blank search yields no words, so the All check in Entra only requires the
        // article to belong to the store.
        string[] palabras = (filtro.Buscar ?? string.Empty).ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Un artículo entra si es de la tienda y tiene cada palabra buscada en el
        // código o en el nombre (el del equipo, si va en uno).
        bool Entra(TiendanubeArticuloVenta articulo, TiendanubeGrupoErp? grupo) =>
            deLaTienda.Contains(articulo.Codigo)
            && palabras.All(p => articulo.Codigo.ToUpperInvariant().Contains(p)
                || (grupo?.Nombre ?? articulo.Descripcion ?? string.Empty).ToUpperInvariant().Contains(p));

        List<FilaErp> filas = [];
        HashSet<string> vistos = new(StringComparer.OrdinalIgnoreCase);
        foreach (TiendanubeArticuloVenta articulo in armado.Universo.Where(a => (filtro.Marcados == null || deLaTienda.Contains(a.Codigo) == filtro.Marcados.Value)
            && (filtro.Rubro == null || a.Rubro == filtro.Rubro.Value)
            && (filtro.Subrubro == null || a.Subrubro == filtro.Subrubro.Value)
            && (filtro.Marca == null || a.Marca == filtro.Marca.Value)))
        {
            // Un artículo que ya entró como parte de un equipo no se vuelve a listar.
            if (!vistos.Add(articulo.Codigo))
            {
                continue;
            }

            TiendanubeGrupoErp? grupo = armado.GrupoDe.GetValueOrDefault(articulo.Codigo);
            TiendanubeSugerencia? sugerencia = grupo == null ? armado.SugerenciaDe.GetValueOrDefault(articulo.Codigo) : null;
            if (grupo == null && sugerencia == null)
            {
                if (Entra(articulo, null))
                {
                    filas.Add(new FilaErp(articulo.Descripcion, null, articulo, false));
                }

                continue;
            }

            // A suggestion is treated as a group keyed by its first article's code, so it goes
            // through the same planning as an ERP group.
            grupo ??= new TiendanubeGrupoErp(sugerencia!.Articulos[0].Codigo, sugerencia.Nombre, sugerencia.Propiedades, sugerencia.Articulos);
            TiendanubeCatalogoService.Plan plan = Planear(grupo, armado.Indice);
            // Every member of the group, missing or already published, is marked as seen here, so
            // later members of the same group are skipped by the check above instead of producing
            // duplicate rows.
            vistos.UnionWith(plan.Faltan.Select(v => v.Codigo));
            vistos.UnionWith(sugerencia != null
                ? sugerencia.Articulos.Select(v => v.Codigo)
                : armado.GrupoDe.Where(kv => kv.Value == grupo).Select(kv => kv.Key));

            // A un equipo del que falta algún artículo de venta se lo reconoce por
            // uno que forme parte de él.
            if (plan.Faltan.Any(v => porCodigo.TryGetValue(v.Codigo, out TiendanubeArticuloVenta? faltante) && Entra(faltante, grupo)))
            {
                filas.Add(new FilaErp(grupo.Nombre, plan, null, sugerencia != null));
            }
        }

        // The precedence is (Destino != null) == !GruposParciales. With true, this keeps groups
        // whose plan has no destination; with false, groups that have one. Loose rows (Plan null)
        // are always kept.
        return [.. filas.Where(f => filtro.GruposParciales == null || f.Plan == null || f.Plan.Destino != null == !filtro.GruposParciales.Value)
            .Where(f => filtro.Publicar == null
                || f.Plan == null
                || SinVariantes(f.Plan)
                || f.Sugerido)
            .OrderBy(f => f.Nombre, StringComparer.OrdinalIgnoreCase)];
    }

    public async Task<TiendanubeArticulosErpDTO> ArticulosErpAsync(TiendanubeFiltroArticulosDTO filtro, CancellationToken ct = default)
    {
        TiendanubeArticulosErpDTO response = new();
        (string alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await this.TiendaAsync(ct);
        if (error != null)
        {
            return Fallar(response, error);
        }

        try
        {
            TiendanubeMapaTienda catalogo = await this.MapaAsync(alias, conexion!, ct);
            TiendanubeReglasDTO reglas = await this.Conexiones.LeerReglasAsync(alias, ct);

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            Armado armado = await this.ArmarAsync(alias, db, reglas, catalogo, ct);
            HashSet<string> deLaTienda = await TiendanubeErp.CodigosDeLaTiendaAsync(db, reglas, ct);
            // Codes that are null or not assigned to this store are excluded, so the filter
            // options only offer values that can produce rows.
            List<TiendanubeArticuloVenta> universo = armado.Universo.Where(a => a.Codigo is not null && deLaTienda.Contains(a.Codigo)).ToList();

            // Los rubros y subrubros disponibles salen del conjunto sobre el
            // que se puede filtrar, no de toda la tabla.
            response.Rubros = [.. universo.GroupBy(a => a.Rubro).Select(g => new TiendanubeOpcionDTO { Clave = g.Key.ToString(), Texto = g.First().NombreRubro ?? $"Rubro {g.Key}" }).OrderBy(o => o.Texto, StringComparer.OrdinalIgnoreCase)];
            response.Subrubros = [.. universo.GroupBy(a => a.Subrubro).Select(g => new TiendanubeOpcionDTO { Clave = g.Key.ToString(), Texto = g.First().NombreSubrubro ?? $"Subrubro {g.Key}", Detalle = g.First().Rubro.ToString() }).OrderBy(o => o.Texto, StringComparer.OrdinalIgnoreCase)];
            // Brand 0 or below is left out of the brand options.
            response.Marcas = [.. universo.Where(a => a.Marca > 0).GroupBy(a => a.Marca).Select(g => new TiendanubeOpcionDTO { Clave = g.Key.ToString(), Texto = g.First().NombreMarca ?? $"Marca {g.Key}" }).OrderBy(o => o.Texto, StringComparer.OrdinalIgnoreCase)];

            List<FilaErp> filas = Filtrar(armado, deLaTienda, filtro);
            response.Total = filas.Count;
            // Total and SinHabilitar are counted over the full filtered list, before the display
            // cap.
            response.SinHabilitar = filas.Count(f => f.Plan == null && !f.Marcado(deLaTienda));
            // Only the first TopeArticulosErp rows (300) are detailed. With 450 matches, Total is
            // 450 and Items holds 300.
            filas = [.. filas.Take(TopeArticulosErp)];

            List<string> codigos = filas.SelectMany(f => f.Codigos).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // When no row carries codes, the ERP lookups are skipped and Items keeps its default.
            if (codigos.Count == 0)
            {
                return response;
            }

            Dictionary<string, TiendanubeArticuloErp> datos = await TiendanubeErp.ArticulosAsync(db, codigos, ct);
            Dictionary<string, TiendanubePublicable> valores = await calculo.CalcularAsync(db, reglas, codigos, ct, reservados: pedidos.Reservados(alias));

            response.Items = [.. filas.Select(f => Armar(f, datos, valores))];
            return response;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los artículos sin publicar de {Alias}", alias);
            return Fallar(response, ServiceErrorBase.CreateParameterError("No se pudo leer la tienda. Probá de nuevo en un rato."));
        }
    }

    public async Task<TiendanubeCodigosErpDTO> CodigosErpAsync(TiendanubeFiltroArticulosDTO filtro, CancellationToken ct = default)
    {
        TiendanubeCodigosErpDTO response = new();
        (string alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await this.TiendaAsync(ct);
        if (error != null)
        {
            return Fallar(response, error);
        }

        try
        {
            TiendanubeMapaTienda catalogo = await this.MapaAsync(alias, conexion!, ct);
            TiendanubeReglasDTO reglas = await this.Conexiones.LeerReglasAsync(alias, ct);

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            Armado armado = await this.ArmarAsync(alias, db, reglas, catalogo, ct);
            HashSet<string> deLaTienda = await TiendanubeErp.CodigosDeLaTiendaAsync(db, reglas, ct);
            // The result is uncapped and uses the same Filtrar as the tab, so bulk publishing acts
            // on every filtered row, not just the 300 shown.
            response.Codigos = [.. Filtrar(armado, deLaTienda, filtro).Select(f => f.Codigo)];
            return response;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los artículos sin publicar de {Alias}", alias);
            return Fallar(response, ServiceErrorBase.CreateParameterError("No se pudo leer la tienda. Probá de nuevo en un rato."));
        }
    }
}
