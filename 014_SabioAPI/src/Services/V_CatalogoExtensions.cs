using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using Comunes;
using Comunes.Models.Stock;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Pasajes de las filas de V_CATALOGO al producto del catálogo y filtros por nombre de columna.
    /// </summary>
    public static class V_CatalogoExtensions
    {
        /// <summary>La fila del catálogo como producto, con su unidad de venta sin precio todavía.</summary>
        public static Producto ToModel(this V_CatalogoModel x) => new Producto
        {
            CODART = x.Codart, DESCRI = x.Descri, DESLAR = x.Deslar, OBSERV = x.Observ,
            RUBRO = x.Rubro, NOMRUB = x.Nomrub, SUBRUB = x.Subrub, NOMSUB = x.Nomsub,
            MARCA = x.Marca, NOMMAR = x.Nommar, MODELO = x.Modelo, NOMMOD = x.Nommod,
            TIPPRO = x.Tippro, NOMTIP = x.Nomtip, UBICAC = x.Ubicac, CODBAR = x.Codbar, CODABR = x.Codabr,
            PERFIL = x.Perfil, MONEDA = x.Moneda, COSREP = x.Cosrep ?? 0, PORUTI = x.Poruti ?? 0,
            STRUTI = x.Struti, IVA = x.Iva ?? 0, PRELIS = x.Prelis ?? 0, BONI = x.Bonifi ?? 0,
            EN_LIQUI = x.Esliqui ?? 0, NUMIMG = x.Numimg ?? 0, NUMIMG_SIZE = x.Numimg_Size ?? 0,
            NIVEL_DESTACADO = x.Nivel_Destacado ?? 0, UNIVTA = x.Univta, PROVPART = x.Provpart,
            STKCALC = x.Stkcalc ?? 0, STOCK_P = x.Stock_P ?? 0, FACSINST = x.Facsinst ?? 0, MERCTRANS = x.Merctrans ?? 0,
            Unidades = new List<UnidadProducto> { new UnidadProducto { IdUnidad = x.Univta ?? 0 } }
        };

        /// <summary>
        /// El producto del listado: queda "foto sin precio" hasta que el cálculo de precios le pone
        /// uno, y marca la coincidencia exacta con el código buscado.
        /// </summary>
        public static Producto ToProductoModel(this V_CatalogoModel x, string urlImg, string alias, FiltroArticulosModel filtros, int nroCuenta)
        {
            var p = x.ToModel();
            p.FotoSinPrecio = true;
            var buscado = filtros?.CODI ?? filtros?.CODARTS?.FirstOrDefault();
            p.COINCIDENCIA_EXACTA = buscado != null && x.Codart != null
                && string.Equals(buscado.Trim(), x.Codart.Trim(), StringComparison.OrdinalIgnoreCase);
            return p;
        }

        /// <summary>
        /// Aplica los filtros que <see cref="ArticulosService.SetearFiltros"/> arma, cada uno sobre la
        /// columna de igual nombre (texto: contiene; el resto: igual). Se saltean las propiedades de
        /// <paramref name="omitir"/> y los valores iguales a los de <paramref name="vacio"/>.
        /// </summary>
        public static IQueryable<T> ApplyFiltersByName<T>(this IQueryable<T> query, T vacio, string nombreModelo,
            FiltroArticulosModel filtros, List<PropertyInfo> omitir)
        {
            if (filtros == null)
                return query;
            var props = typeof(T).GetProperties();
            foreach (var (clave, valor) in ArticulosService.SetearFiltros(filtros))
            {
                var prop = props.FirstOrDefault(p => string.Equals(p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name, clave, StringComparison.OrdinalIgnoreCase));
                if (prop == null || valor == null || omitir.Any(o => o.Name == prop.Name))
                    continue;
                var tipo = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                var convertido = tipo == typeof(string) ? valor.ToString() : Convert.ChangeType(valor, tipo);
                if (Equals(convertido, prop.GetValue(vacio)))
                    continue;
                var x = Expression.Parameter(typeof(T), "x");
                var miembro = Expression.Property(x, prop);
                Expression cuerpo = tipo == typeof(string)
                    ? Expression.AndAlso(Expression.NotEqual(miembro, Expression.Constant(null, typeof(string))),
                        Expression.Call(miembro, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!, Expression.Constant(convertido, typeof(string))))
                    : Expression.Equal(miembro, Expression.Constant(convertido, prop.PropertyType));
                query = query.Where(Expression.Lambda<Func<T, bool>>(cuerpo, x));
                MyLogger.logger.Debug("{Modelo}: filtro {Clave} = {Valor}", nombreModelo, clave, convertido);
            }
            return query;
        }
    }
}
