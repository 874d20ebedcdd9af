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
        }

        public QueryPermisos Permisos { get; }
        public QueryImagenes Imagenes { get; }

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
    }
}
