using System;
using System.Collections.Generic;
using SqlKata;
using SqlKata.Compilers;

namespace BE_Queries
{
    /// <summary>
    /// El query builder del Entorno: arma las consultas con SqlKata y las compila para el motor
    /// de la base (PostgresCompiler o FirebirdCompiler). Cada grupo de consultas cuelga de aca.
    /// </summary>
    public class BEQueries
    {
        private readonly Compiler Compilador;

        public BEQueries(Compiler compilador)
        {
            Compilador = compilador;
            Permisos = new QueryPermisos(this);
            Imagenes = new QueryImagenes(this);
            Articulos = new QueryArticulos(this);
            NoContables = new QueryNoContables(this);
            Familias = new QueryFamilias(this);
            Contables = new QueryContables(this);
            Cuentas = new QueryCuentas(this);
        }

        public QueryPermisos Permisos { get; }
        public QueryImagenes Imagenes { get; }
        public QueryArticulos Articulos { get; }
        public QueryNoContables NoContables { get; }
        public QueryFamilias Familias { get; }
        public QueryContables Contables { get; }
        public QueryCuentas Cuentas { get; }

        /// <summary>
        /// Compila la consulta: los valores quedan como parametros (@p0, @p1...), nunca en el texto.
        /// </summary>
        public SQLResult Compilar(Query query)
        {
            SqlResult r = Compilador.Compile(query);
            return new SQLResult(r.Sql, r.NamedBindings);
        }

        /// <summary>
        /// Pagina la consulta: nRegistros por pagina, nroPagina desde 1 (0 o menos = primera).
        /// </summary>
        public static Query Paginar(Query query, int nroPagina, int nRegistros)
        {
            return nRegistros > 0 ? query.ForPage(nroPagina < 1 ? 1 : nroPagina, nRegistros) : query;
        }

        /// <summary>
        /// Agrega a la consulta un filtro por cada clave de filtros que nombre una columna de columnas
        /// (sin distinguir mayusculas; los "_" del final de la clave no cuentan). El valor va como parametro:
        /// igualdad, o LIKE si es un texto con '%'. Las claves nulas o que no nombran columna no filtran.
        /// </summary>
        public static Query Filtrar(Query query, Dictionary<string, object> filtros, IReadOnlyDictionary<string, string> columnas)
        {
            if (filtros == null)
                return query;
            foreach (KeyValuePair<string, object> f in filtros)
            {
                if (f.Value == null || !columnas.TryGetValue(f.Key.TrimEnd('_'), out string columna))
                    continue;
                if (f.Value is string texto && texto.Contains('%'))
                    query.WhereLike(columna, texto);
                else
                    query.Where(columna, f.Value);
            }
            return query;
        }
    }
}
