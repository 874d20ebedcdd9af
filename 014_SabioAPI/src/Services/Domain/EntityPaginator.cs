using Comunes.Models.Stock;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>Si la página pedida se arma después de la consulta (trayendo primero el código buscado).</summary>
    public enum PaginaPost
    {
        // Ninguna fuente del árbol da los números: se tomaron desde 0.
        No = 0,
        Si = 1
    }

    /// <summary>Lo que el paginador del catálogo necesita de la consulta ya filtrada.</summary>
    public class PaginadorData
    {
        public Type tablaBase { get; set; }
        public FiltroArticulosModel filtrosPrincipales { get; set; }
        public FiltroArticulosModel filtrosSecundarios { get; set; }
        public IQueryable<V_CatalogoModel> queryFiltrado { get; set; }
        public int TotalRegistros { get; set; }
        public int TotalPaginas { get; set; }
        public int PaginaActual { get; set; }
        public int porPagina { get; set; }
        public string campoBusqueda { get; set; }
        public PaginaPost paginaPost { get; set; }
    }

    /// <summary>
    /// Arma la primera página del catálogo cuando se busca un código: el artículo de ese código va
    /// primero (coincidencia exacta), luego los que lo tienen como código alternativo de los filtros
    /// secundarios.
    /// </summary>
    public class EntityPaginator
    {
        private readonly PaginadorData _datos;

        public EntityPaginator(PaginadorData datos)
        {
            _datos = datos;
        }

        public List<Producto> GenerarPaginadoCatalogo(IQueryable<V_CatalogoModel> query, List<V_CatalogoModel> data, string urlImg,
            string alias, int nroCuenta, FiltroArticulosModel filtros)
        {
            var campo = _datos.campoBusqueda?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(campo))
                return new List<Producto>();

            var exactos = data.Where(x => x.Codart != null && x.Codart.Trim().ToUpperInvariant() == campo).ToList();
            // Con página post, el código buscado se trae de la consulta aunque no haya caído en la página.
            if (exactos.Count == 0 && _datos.paginaPost == PaginaPost.Si)
                exactos = (_datos.queryFiltrado ?? query).Where(x => x.Codart != null && x.Codart.ToUpper() == campo).Take(1).ToList();

            var cod1 = _datos.filtrosSecundarios?.Cod1List ?? new List<string>();
            var cod2 = _datos.filtrosSecundarios?.Cod2List ?? new List<string>();
            var secundarios = data.Where(x => !exactos.Contains(x) && (cod1.Contains(x.Cod1) || cod2.Contains(x.Cod2)));

            var productos = exactos.Select(x =>
            {
                var p = x.ToProductoModel(urlImg, alias, filtros, nroCuenta);
                p.COINCIDENCIA_EXACTA = true;
                return p;
            }).ToList();
            productos.AddRange(secundarios.Select(x => x.ToProductoModel(urlImg, alias, filtros, nroCuenta)));
            return productos.Take(_datos.porPagina > 0 ? _datos.porPagina : productos.Count).ToList();
        }
    }
}
