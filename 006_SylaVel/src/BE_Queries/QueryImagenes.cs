using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de la tabla IMAGENES.
    /// </summary>
    public class QueryImagenes
    {
        private readonly BEQueries Q;

        public QueryImagenes(BEQueries q) { Q = q; }

        /// <summary>
        /// Condicion (lo que va despues del WHERE) para Tabla.Consultar: la imagen de nombre @NOMBRE,
        /// parametro que el que llama agrega al motor antes de consultar.
        /// </summary>
        public SQLResult Exists
        {
            get
            {
                SQLResult r = Q.Compilar(new Query("IMAGENES").WhereRaw("NOMBRE = @NOMBRE"));
                int w = r.Query.IndexOf(" WHERE ", System.StringComparison.Ordinal);
                r.Query = r.Query.Substring(w + 7);
                return r;
            }
        }

        /// <summary>
        /// Todas las imagenes con su contenido, ordenadas por nombre.
        /// </summary>
        public SQLResult GetImages
        {
            get
            {
                return Q.Compilar(new Query("IMAGENES").Select("NUMERO", "TIPO", "NOMBRE", "PATORI", "IMAGEN").OrderBy("NOMBRE"));
            }
        }
    }
}
