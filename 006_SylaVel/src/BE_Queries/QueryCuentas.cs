using System;
using System.Collections.Generic;
using SqlKata;

namespace BE_Queries
{
    /// <summary>
    /// Consultas de CUENTAS para la web: el perfil del usuario, las cuentas y las cuentas corrientes con saldo.
    /// </summary>
    public class QueryCuentas
    {
        private readonly BEQueries Q;

        public QueryCuentas(BEQueries q) { Q = q; }

        /// <summary>
        /// Claves de filtro que entiende ConsultarCuentasCorrientes y su columna.
        /// </summary>
        private static readonly Dictionary<string, string> Columnas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NUMERO", "C.NUMERO" }, { "NUMINT", "C.NUMINT" }, { "NOMBRE", "C.NOMBRE" }, { "CUIT", "C.CUIT" },
            { "TIPO", "C.TIPO" }, { "TIPOCUE", "C.TIPO" }, { "CATEGO", "C.CATEGO" }, { "CATEGORIA", "C.CATEGO" },
            { "VENDED", "C.VENDED" }, { "VENDEDOR", "C.VENDED" }, { "ZONA", "C.ZONA" }, { "LOCALI", "C.LOCALI" },
        };

        /// <summary>
        /// Los datos de la cuenta con las columnas de Comunes.Models.Cuentas.UsuarioInfoModel que guarda CUENTAS.
        /// </summary>
        public SQLResult ConsultarInfoUsuario(int numint)
        {
            Query q = new Query("CUENTAS AS C")
                .Select("C.NUMINT", "C.MAIL", "C.NOMBRE", "C.DOMICI AS DIRECCION", "C.TELEFO", "C.CUIT", "C.CODPOS")
                .Where("C.NUMINT", numint);
            return Q.Compilar(q);
        }

        /// <summary>
        /// Las cuentas con las columnas de Comunes.Models.Cuentas.Cuenta, por nombre: del tipo pedido (0 = todos),
        /// una sola cuando nroCuenta no es -1 (su número interno) y solo las del vendedor cuando no es 0.
        /// </summary>
        public SQLResult ConsultarCuentas(int nroCuenta, int tipo, int vendedor)
        {
            Query q = new Query("CUENTAS AS C").Select("C.*").OrderBy("C.NOMBRE");
            if (tipo != 0)
                q.Where("C.TIPO", tipo);
            if (nroCuenta != -1)
                q.Where("C.NUMINT", nroCuenta);
            if (vendedor != 0)
                q.Where("C.VENDED", vendedor);
            return Q.Compilar(q);
        }

        /// <summary>
        /// Las cuentas con saldo, con las columnas de Comunes.Models.Cuentas.CuentaCorriente, por nombre: las
        /// deudoras (saldo positivo) o, sin EsDeuda, las acreedoras; filtradas por las claves de Columnas, sin las
        /// zonas que ExcluSucu lista separadas por coma, y marcadas (Marca) con ConMarca. PorAte, MonedaOpcional y
        /// DiasVence eligen en el listado de escritorio la función de saldos del motor, que esta consulta no usa.
        /// </summary>
        public SQLResult ConsultarCuentasCorrientes(Dictionary<string, object> filtros, bool EsDeuda, bool PorAte, int MonedaOpcional, string ExcluSucu, int DiasVence, bool ConMarca)
        {
            Query q = new Query("CUENTAS AS C")
                .LeftJoin("LOCALIDADES AS L", "L.NUMERO", "C.LOCALI")
                .LeftJoin("VENDEDORES AS V", "V.NUMERO", "C.VENDED")
                .Select("C.NUMERO AS Ctacte", "C.NOMBRE AS Nombre", "C.CUIT AS Cuit", "C.TELEFO AS Telefo",
                        "L.NOMBRE AS NomLoc", "C.REPRES AS Repres", "C.LIMCTA AS LimiteCuenta", "C.HABILI AS Habilitado",
                        "V.NOMBRE AS Nomven", "C.SALDO AS Saldo", "C.OBSERV AS Obsolmedornes")
                .SelectRaw((ConMarca ? "1" : "0") + " AS [Marca]")
                .Where("C.SALDO", EsDeuda ? ">" : "<", 0)
                .OrderBy("C.NOMBRE");
            foreach (string zona in (ExcluSucu ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                q.WhereNot("C.ZONA", zona);
            return Q.Compilar(BEQueries.Filtrar(q, filtros, Columnas));
        }
    }
}
