using System;
using System.Collections.Generic;
using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de ARTICULOS: los elementos del stock, el catalogo web y los atributos de un articulo.
    /// </summary>
    public class QueryArticulos
    {
        private readonly BEQueries Q;

        public QueryArticulos(BEQueries q) { Q = q; }

        /// <summary>
        /// Claves de filtro que entiende PConsultarElementos / PObtenerCatalogoWeb y su columna.
        /// La ubicacion llega como "Ubicacion" (BE_NEO) o "UBIINT__" (BE_ROWA).
        /// </summary>
        private static readonly Dictionary<string, string> Columnas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ubicacion", "A.UBICAC" }, { "UBIINT", "A.UBICAC" }, { "UBICAC", "A.UBICAC" },
            { "CODIGO", "A.CODIGO" }, { "CODART", "A.CODIGO" }, { "DESCRI", "A.DESCRI" },
            { "CODBAR", "A.CODBAR" }, { "CODABR", "A.CODABR" }, { "SUBRUB", "A.SUBRUB" }, { "RUBRO", "S.RUBRO" },
            { "MODELO", "A.MODELO" }, { "MARCA", "M.MARCA" }, { "TIPPRO", "A.TIPPRO" }, { "VTAWEB", "A.VTAWEB" },
        };

        /// <summary>
        /// Articulos con las columnas de Comunes.Models.Stock.Producto (y CODIGO), con su subrubro,
        /// modelo y marca; filtrados por las claves de Columnas, paginados, por CODIGO.
        /// </summary>
        public SQLResult PConsultarElementos(Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            return Q.Compilar(BEQueries.Paginar(Elementos(filtros), nroPagina, nRegistros));
        }

        /// <summary>
        /// Como PConsultarElementos, solo los articulos que se venden por la web (VTAWEB).
        /// </summary>
        public SQLResult PObtenerCatalogoWeb(Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            return Q.Compilar(BEQueries.Paginar(Elementos(filtros).Where("A.VTAWEB", true), nroPagina, nRegistros));
        }

        private static Query Elementos(Dictionary<string, object> filtros)
        {
            Query q = new Query("ARTICULOS AS A")
                .LeftJoin("SUBRUBROS_ART AS S", "S.NUMERO", "A.SUBRUB")
                .LeftJoin("MODELO AS M", "M.NUMERO", "A.MODELO")
                .LeftJoin("MARCA AS MA", "MA.NUMERO", "M.MARCA")
                .Select("A.CODIGO", "A.CODIGO AS CODART", "A.DESCRI", "S.RUBRO", "A.SUBRUB", "S.NOMBRE AS NOMSUB",
                        "M.MARCA", "MA.NOMBRE AS NOMMAR", "A.MODELO", "M.NOMBRE AS NOMMOD", "A.UBICAC", "A.PRELIS",
                        "A.CODBAR", "A.CODABR", "A.TIPPRO", "A.OBSERV", "A.UNIDAD", "A.FECALT", "A.TIPMOV", "A.MONEDA",
                        "A.COSREP", "A.PORUTI", "A.STRUTI", "A.IVA", "A.GTACOM", "A.GTAVTA", "A.WOOID",
                        "A.NIVEL_DESTACADO", "A.UNIVTA")
                .OrderBy("A.CODIGO");
            return BEQueries.Filtrar(q, filtros, Columnas);
        }

        /// <summary>
        /// Atributos con valor del articulo (Comunes.Models.AtributosArticulos.AtributosXArticuloModel):
        /// ATRIBUTOS_ARTICULOS junto a ATRIBUTOS, sin los valores en blanco.
        /// </summary>
        public SQLResult QConsultarAtributosXArticuloWeb(string articulo)
        {
            Query q = new Query("ATRIBUTOS_ARTICULOS AS AA")
                .Join("ATRIBUTOS AS AT", "AT.NUMERO", "AA.ATRIBUTO")
                .Select("AA.ATRIBUTO AS NUMERO_ATRIBUTO", "AA.CODART AS CODART", "AT.NOMBRE AS NOMBRE_ATRIBUTO", "AA.VALOR AS VALOR_ATRIBUTO")
                .Where("AA.CODART", articulo)
                .WhereNotNull("AA.VALOR")
                .WhereRaw("TRIM([AA].[VALOR]) <> ''")
                .OrderBy("AA.ATRIBUTO");
            return Q.Compilar(q);
        }
    }
}
