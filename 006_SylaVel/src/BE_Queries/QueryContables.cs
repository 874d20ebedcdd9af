using System;
using System.Collections.Generic;
using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de los CAEA (CAEA) y de los comprobantes que se informan con ellos (CAEA_X_MOVCONTABLES).
    /// </summary>
    public class QueryContables
    {
        private readonly BEQueries Q;

        public QueryContables(BEQueries q) { Q = q; }

        private static readonly Dictionary<string, string> ColumnasCaea = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PERIODO", "C.PERIODO" }, { "ORDEN", "C.ORDEN" }, { "CAEA", "C.CAEA" }, { "SINMOV", "C.SINMOV" },
        };

        private static readonly Dictionary<string, string> ColumnasComprobantes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PERIODO", "X.PERIODO" }, { "ORDEN", "X.ORDEN" }, { "CAEA", "C.CAEA" }, { "ASIENT", "X.ASIENT" },
            { "ESTADO", "X.ESTADO" }, { "COMPRO", "M.COMPRO" }, { "NROCOM", "M.NROCOM" }, { "FECHA", "M.FECHA" },
        };

        /// <summary>
        /// Un comprobante queda pendiente de informar sin enviar (estado 0) o rechazado (estado 2 con una
        /// observación que empieza con "R-"), como lo cuenta Cae.EsPendienteInformativo; informado, con estado 1.
        /// </summary>
        private const string Pendiente = "([X].[ESTADO] = 0 OR ([X].[ESTADO] = 2 AND [X].[OBSERV] LIKE 'R-%'))";

        /// <summary>
        /// Los CAEA con las columnas de Comunes.Models.Contables.EstadoCAEA y la cantidad de comprobantes
        /// pendientes e informados de cada uno; filtrados por las claves de ColumnasCaea, paginados, los más
        /// nuevos primero.
        /// </summary>
        public SQLResult QObtenerCAEAs(Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            Query q = new Query("CAEA AS C")
                .LeftJoin("CAEA_X_MOVCONTABLES AS X", j => j.On("X.PERIODO", "C.PERIODO").On("X.ORDEN", "C.ORDEN"))
                .Select("C.PERIODO AS periodo", "C.ORDEN AS orden", "C.CAEA AS caea", "C.FECDESDE AS fecdesde",
                        "C.FECHASTA AS fechasta", "C.FECTOPE AS fectope", "C.FECPROCESO AS fecproceso",
                        "C.OBSERVA AS observa", "C.SINMOV AS SinMov")
                .SelectRaw("SUM(CASE WHEN " + Pendiente + " THEN 1 ELSE 0 END) AS pendientes")
                .SelectRaw("SUM(CASE WHEN [X].[ESTADO] = 1 THEN 1 ELSE 0 END) AS informados")
                .GroupBy("C.PERIODO", "C.ORDEN", "C.CAEA", "C.FECDESDE", "C.FECHASTA", "C.FECTOPE", "C.FECPROCESO", "C.OBSERVA", "C.SINMOV")
                .OrderByDesc("C.PERIODO", "C.ORDEN");
            BEQueries.Filtrar(q, filtros, ColumnasCaea);
            return Q.Compilar(BEQueries.Paginar(q, nroPagina, nRegistros));
        }

        /// <summary>
        /// Los comprobantes de cada CAEA con las columnas de Comunes.Models.Contables.ComprobanteCAEA: su
        /// asiento, comprobante y número, titular, total, estado y observación del informe, el código AFIP del
        /// comprobante (TBL_COMPRO_IVA por comprobante y letra, la última del número) y el punto de venta (los
        /// cuatro primeros dígitos del número); filtrados por las claves de ColumnasComprobantes, paginados.
        /// </summary>
        public SQLResult QObtenerComprobantesConCAEA(Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            Query q = new Query("CAEA_X_MOVCONTABLES AS X")
                .Join("CAEA AS C", j => j.On("C.PERIODO", "X.PERIODO").On("C.ORDEN", "X.ORDEN"))
                .Join("MOVCONTABLES AS M", "M.ASIENT", "X.ASIENT")
                .LeftJoin("TBL_COMPRO_IVA AS T", j => j.On("T.CODCOM", "M.COMPRO").WhereRaw("[T].[LETRA] = SUBSTRING([M].[NROCOM] FROM CHAR_LENGTH([M].[NROCOM]) FOR 1)"))
                .Select("X.PERIODO AS periodo", "X.ORDEN AS orden", "C.CAEA AS caea", "X.ASIENT AS asient",
                        "M.COMPRO AS compro", "M.NROCOM AS nrocom", "M.FECHA AS fecha", "M.TITULA AS titula",
                        "M.TOTAL AS total", "X.OBSERV AS observ", "X.ESTADO AS estado", "T.CODIGO AS tipcom")
                .SelectRaw("CAST(SUBSTRING([M].[NROCOM] FROM 1 FOR 4) AS SMALLINT) AS ptovta")
                .OrderBy("X.PERIODO", "X.ORDEN", "X.ASIENT");
            BEQueries.Filtrar(q, filtros, ColumnasComprobantes);
            return Q.Compilar(BEQueries.Paginar(q, nroPagina, nRegistros));
        }
    }
}
