using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de familias de articulos (FAMILIAS_TIPO, FAMILIAS_ARTICULOS) y de las aplicaciones
    /// (modelos) de un articulo.
    /// </summary>
    public class QueryFamilias
    {
        private readonly BEQueries Q;

        public QueryFamilias(BEQueries q) { Q = q; }

        /// <summary>
        /// Modelos y marcas a los que se aplica el articulo (Comunes.Models.Stock.AplicacionXArticulo,
        /// todo como texto), por ORDEN.
        /// </summary>
        public SQLResult SConsultarAplicacionesArticulo(string codArt)
        {
            Query q = new Query("ARTICULOS_APLICACIONES AS AP")
                .Join("MODELO AS M", "M.NUMERO", "AP.MODELO")
                .LeftJoin("MARCA AS MA", "MA.NUMERO", "M.MARCA")
                .SelectRaw("CAST([M].[NUMERO] AS VARCHAR(20)) AS [NUMMOD], [M].[NOMBRE] AS [MODELO], CAST([M].[MARCA] AS VARCHAR(20)) AS [NUMMAR], [MA].[NOMBRE] AS [MARCA], CAST([AP].[ORDEN] AS VARCHAR(20)) AS [ORDEN]")
                .Where("AP.CODART", codArt)
                .OrderBy("AP.ORDEN");
            return Q.Compilar(q);
        }

        /// <summary>
        /// Los tipos de familia (Comunes.Models.Stock.Tipo_Familia): las marcas BIDIRE y SINDES como 1/0.
        /// </summary>
        public SQLResult SConsultarFamilias()
        {
            Query q = new Query("FAMILIAS_TIPO")
                .Select("NUMERO", "NOMBRE")
                .SelectRaw("CASE WHEN [BIDIRE] THEN 1 ELSE 0 END AS [BIDIRE], CASE WHEN [SINDES] THEN 1 ELSE 0 END AS [SINDES]")
                .OrderBy("NUMERO");
            return Q.Compilar(q);
        }

        /// <summary>
        /// Articulos de la familia tipoFamilia del articulo codArt (Comunes.Models.Stock.FamiliaXTipoXArticulo):
        /// las filas de FAMILIAS_ARTICULOS con ORIGEN codArt, con los datos del articulo DESTINO, por ORDEN.
        /// numcli y depo no cambian la consulta: el precio es el de lista del articulo.
        /// </summary>
        public SQLResult PConsultarFamiliasXTipoXArticulo(string codArt, string tipoFamilia, string numcli, string depo)
        {
            Query q = new Query("FAMILIAS_ARTICULOS AS F")
                .Join("ARTICULOS AS A", "A.CODIGO", "F.DESTINO")
                .LeftJoin("SUBRUBROS_ART AS S", "S.NUMERO", "A.SUBRUB")
                .LeftJoin("MODELO AS M", "M.NUMERO", "A.MODELO")
                .LeftJoin("MARCA AS MA", "MA.NUMERO", "M.MARCA")
                .SelectRaw("CAST([F].[TIPO] AS VARCHAR(20)) AS [TIPO], CAST([F].[ORDEN] AS VARCHAR(20)) AS [ORDEN], CAST([A].[TIPPRO] AS VARCHAR(20)) AS [TIPPRO]")
                .Select("MA.NOMBRE AS MARCA", "A.PRELIS", "A.PRELIS AS PRECIO", "F.ORIGEN", "F.DESTINO", "A.DESCRI", "F.DESCRI AS DESCRIMANUAL", "S.NOMBRE AS NOMSUB")
                .Where("F.ORIGEN", codArt)
                .Where("F.TIPO", int.TryParse(tipoFamilia, out int tipo) ? tipo : 0)
                .OrderBy("F.ORDEN");
            return Q.Compilar(q);
        }
    }
}
