using System;
using System.Collections.Generic;
using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de los movimientos no contables (MOVNOCONTABLES): los pedidos web.
    /// </summary>
    public class QueryNoContables
    {
        private readonly BEQueries Q;

        public QueryNoContables(BEQueries q) { Q = q; }

        /// <summary>
        /// Claves de filtro que entiende QObtenerPedidosWeb y su columna.
        /// </summary>
        private static readonly Dictionary<string, string> Columnas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NUMINT", "N.NUMINT" }, { "COMPRO", "N.COMPRO" }, { "NROCOM", "N.NROCOM" }, { "CTACTE", "N.CTACTE" },
            { "ESTADO", "N.ESTADO" }, { "DEPOSI", "N.DEPOSI" }, { "FECHA", "N.FECHA" }, { "VENDED", "N.VENDED" },
        };

        /// <summary>
        /// Movimientos no contables con las columnas de Comunes.Models.Stock.Pedido (cuenta, estado,
        /// deposito y signo del comprobante), filtrados por las claves de Columnas y "FechaDesde"/"FechaHasta",
        /// paginados, los mas nuevos primero.
        /// </summary>
        public SQLResult QObtenerPedidosWeb(Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            Query q = new Query("MOVNOCONTABLES AS N")
                .LeftJoin("CUENTAS AS CU", "CU.NUMINT", "N.CTACTE")
                .LeftJoin("ESTADOSNOCON AS E", "E.NUMERO", "N.ESTADO")
                .LeftJoin("DEPOSITOS AS D", "D.NUMERO", "N.DEPOSI")
                .LeftJoin("COMPROBANTES AS C", "C.CODIGO", "N.COMPRO")
                .Select("N.NUMINT", "N.FECVEN AS FecVen", "N.FECHA AS Fecha", "N.COMPRO AS Compro", "N.NROCOM AS NroCom",
                        "CU.NOMBRE AS Nombre", "E.NOMBRE AS NomEst", "C.SIGNO AS Signo", "D.NOMBRE AS NomDep",
                        "N.TOTAL AS Monto", "N.OBSERV AS Observ")
                .OrderByDesc("N.FECHA", "N.NUMINT");
            BEQueries.Filtrar(q, filtros, Columnas);
            if (filtros != null && filtros.TryGetValue("FechaDesde", out object desde) && desde != null)
                q.Where("N.FECHA", ">=", desde);
            if (filtros != null && filtros.TryGetValue("FechaHasta", out object hasta) && hasta != null)
                q.Where("N.FECHA", "<=", hasta);
            return Q.Compilar(BEQueries.Paginar(q, nroPagina, nRegistros));
        }
    }
}
