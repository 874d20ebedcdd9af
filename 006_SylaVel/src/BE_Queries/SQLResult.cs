using System.Collections.Generic;

namespace BE_Queries
{
    /// <summary>
    /// Una consulta compilada por el query builder: el texto SQL con sus parametros (@p0, @p1...)
    /// y los valores de cada uno, listos para Entorno.Query o Dapper.
    /// </summary>
    public class SQLResult
    {
        public string Query { get; set; }
        public Dictionary<string, object> Parametros { get; set; } = new Dictionary<string, object>();

        public SQLResult(string query, Dictionary<string, object> parametros = null)
        {
            Query = query;
            if (parametros != null)
                Parametros = parametros;
        }
    }
}
