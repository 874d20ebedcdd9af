using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas del menu: los nodos (USECASE colgados de ARBOL) y las ramas del arbol.
    /// </summary>
    public class QueryPermisos
    {
        private readonly BEQueries Q;

        public QueryPermisos(BEQueries q) { Q = q; }

        /// <summary>
        /// Nodos del menu con las columnas de Comunes.Models.Menu.Nodo. El administrador ve todos;
        /// el resto, los casos de uso que tiene permitidos.
        /// </summary>
        public SQLResult ObtenerNodos(bool esAdministrador, short usuario)
        {
            Query q = new Query("USECASE AS U")
                .Join("ARBOL AS A", "A.CODIGO", "U.RAMA")
                .LeftJoin("COMPROBANTES AS C", j => j.WhereRaw("[C].[CODIGO] = RIGHT([U].[CODIGO], 3)"))
                .Select("U.CODIGO AS Codigo", "U.DESCRI AS Descri", "U.RAMA AS CodRam", "U.LABEL AS Label",
                        "U.ESNODO AS EsNodo", "U.FORMUL AS Formul", "U.PARAME AS Parame", "U.IMAGE1 AS Image1",
                        "U.IMAGE2 AS Image2", "U.OCULTA AS Oculta", "C.TIPO AS TipCom", "C.PRESUP AS Presup",
                        "C.SIGNO AS Signo", "A.EDICIO AS Edicio", "U.CONFIG AS Config")
                .SelectRaw("1 AS [Permis]")
                .Where("U.ESNODO", true)
                .OrderBy("A.ORDEN", "U.CODIGO");

            if (!esAdministrador)
            {
                // Como el permiso de un usuario: un caso bloqueado no entra; la fila del usuario en
                // PERUSUARIOS decide (HABILI); sin ella, entra si lo da alguno de sus grupos (PERGRUPO).
                q.Where(w => w.WhereNull("U.BLOQUE").OrWhere("U.BLOQUE", false))
                 .Where(w => w
                    .WhereIn("U.CODIGO", new Query("PERUSUARIOS").Where("NUMERO", usuario).Where("HABILI", true).Select("CASOUS"))
                    .OrWhere(g => g
                        .WhereNotIn("U.CODIGO", new Query("PERUSUARIOS").Where("NUMERO", usuario).Select("CASOUS"))
                        .WhereIn("U.CODIGO", new Query("PERGRUPO AS PG")
                            .Join("USUXGRU AS UG", "UG.GRUPO", "PG.GRUPO")
                            .Where("UG.USUARI", usuario)
                            .Select("PG.CASOUS"))));
            }
            return Q.Compilar(q);
        }

        /// <summary>
        /// Ramas del arbol (Comunes.Models.Menu.Rama) por ORDEN. El root ve tambien las ocultas.
        /// Sin parametros: el que llama la corre con Entorno.Query(texto).
        /// </summary>
        public SQLResult ObtenerArbol(bool esRoot)
        {
            Query q = new Query("ARBOL")
                .Select("CODIGO AS Codigo", "LABEL AS Label", "PADRE AS Padre", "IMAGE1 AS Image1", "OCULTA AS Oculta", "EDICIO AS Edicio")
                .OrderBy("ORDEN", "CODIGO");
            if (!esRoot)
            {
                q.WhereRaw("([OCULTA] IS NULL OR [OCULTA] = FALSE)");
            }
            return Q.Compilar(q);
        }
    }
}
