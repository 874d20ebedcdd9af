/*
 * Builds and runs the stock-movement, pending-order, delivery, delivery-log and accounting-entry
 * queries of BEStock, and works out list prices for the current article. Query text is built from
 * SqlXmlDao fragments. Values either go straight into the text, with single quotes doubled, or are
 * bound as named parameters on the shared Environment.DB before Environment.Query runs. Only the
 * valuation lookups call ClearAllParameters first. ConsultarMovimientosStock can pass its result
 * to AplicarValuacionMovimientos, which gets unit prices from ObtenerMontosValuacion and fills the
 * EUNTAB_ and EIMPO_ columns. GetPrecio and SetOferta read and overwrite the shared Article,
 * ListaPre and SubCategory objects.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using SylaVel;
using Comunes;
using UtilData;
using BE_Queries;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Turns the known keys of cp into SQL literals and ignores any other key. It then joins
        /// them into a fixed positional argument list between query fragments, runs the query and
        /// optionally values the rows. The serial-number query is used only when the pConNroSer
        /// argument and the "pConNroSer" key are both true. Any exception, including one from a
        /// conversion, makes the method return null.
        /// </summary>
        public DataTable ConsultarMovimientosStock(Dictionary<string, object> cp, bool pConNroSer, bool pContaPresu)
        {
            try
            {
                bool pSoloActualizados = false;
                string pCodigoDesde = "";
                string pCodigoHasta = "";
                string pProveedor = "";
                string pFechaDesde = "";
                string pFechaHasta = "";
                string pNumeroSerie = "";
                int pId = 0;
                int pNumeroMaximo = 0;
                string pFiltroTipo = "TODOS";
                int pEstadoPres = 0;
                int pNumeroMinimo = 0;
                int pNumero = 0;
                int pPrecioFinal = 0;
                int pTienePendiente = 0;
                int pContaPresuMarcados = 0;
                int pValuac = 0;
                int pLista = 0;
                bool pFechaPrecio = false;
                // Keeps the pFechaHasta day as a DateTime so that valuation can use it as the
                // price date.
                DateTime? pFechaPrecioComp = null;
                string pComprobantes = "";
                string tablas = null;

                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "codigoDesde":
                            // The value is wrapped in quotes with its inner quotes doubled. A null
                            // value escapes to null, which concatenates as nothing, so the slot
                            // becomes an empty quoted literal.
                            pCodigoDesde = "'" + EscaparComillas(cp[key] == null ? null : FuncionesComunes.NNString(cp[key])) + "'";
                            break;
                        case "pFechaDesde":
                            // Only the date part is kept, written as year, month and day with no
                            // separators and wrapped in quotes.
                            pFechaDesde = "'" + FuncionesComunes.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;
                        case "codigoHasta":
                            pCodigoHasta = "'" + EscaparComillas(cp[key] == null ? null : FuncionesComunes.NNString(cp[key])) + "'";
                            break;
                        case "pFechaHasta":
                            // The same day is stored twice: as a DateTime for valuation and as a
                            // quoted literal for the query.
                            pFechaPrecioComp = FuncionesComunes.NNDateTime(cp[key]).Date;
                            pFechaHasta = "'" + pFechaPrecioComp.Value.ToString("yyyyMMdd") + "'";
                            break;
                        case "proveedor":
                            // Unlike the code keys, a null proveedor stays null and concatenates
                            // as nothing, so its slot is empty rather than an empty quoted
                            // literal.
                            pProveedor = cp[key] == null ? null : "'" + EscaparComillas(FuncionesComunes.NNString(cp[key])) + "'";
                            break;
                        case "pNumero":
                            pNumero = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "nroserie":
                            // PrepararSerial trims the serial before doubling its quotes, so
                            // surrounding spaces never reach the literal.
                            pNumeroSerie = "'" + PrepararSerial(FuncionesComunes.NNString(cp[key])) + "'";
                            break;
                        case "pContaPresu":
                            int estado = FuncionesComunes.NNInt32(cp[key]);
                            // The mapping applies only when the pContaPresu argument is true: 0
                            // gives -1, 1 gives 0, and any other value, for example 2, gives 1.
                            // When the argument is false the result is always 0, whatever the key
                            // holds.
                            pEstadoPres = pContaPresu ? (estado != 0 ? (estado == 1 ? 0 : 1) : -1) : 0;
                            break;
                        case "tipomovimiento":
                            int tipo = FuncionesComunes.NNInt32(cp[key]);
                            pFiltroTipo = tipo == 1 ? SqlXmlDao.FiltroTipoMovimiento1
                                : tipo == 2 ? SqlXmlDao.FiltroTipoMovimiento2
                                : tipo == 3 ? SqlXmlDao.FiltroTipoMovimiento3
                                : "TODOS";
                            break;
                        case "ID___":
                            pId = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pConNroSer":
                            // Convert.ToBoolean turns null into false. A value it cannot convert
                            // throws, and the outer catch then makes the method return null.
                            pSoloActualizados = Convert.ToBoolean(cp[key]);
                            break;
                        case "pTipoMovimiento":
                            // The value is split on '+' and each piece is wrapped, escaped twice,
                            // between the three comprobante fragments. All the wrapped pieces are
                            // joined into one text. A null value throws on Split, and the method
                            // then returns null.
                            string comp = (cp[key] == null ? null : FuncionesComunes.NNString(cp[key])).Split('+')
                                .Aggregate("", (current, c) => current + SqlXmlDao.FiltroComprobante1 + EscaparComillas(c)
                                    + SqlXmlDao.FiltroComprobante2 + EscaparComillas(c) + SqlXmlDao.FiltroComprobante3);
                            // The final three characters of the joined text are dropped before it
                            // goes inside IN( ). The clause is appended to pComprobantes, which is
                            // placed between the last two query fragments.
                            pComprobantes = pComprobantes + " AND MOVST_.COMPRO_ IN( " + comp.Substring(0, comp.Length - 3) + " ) ";
                            break;
                        case "numeroMinimo":
                            pNumeroMinimo = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "numeroMaximo":
                            pNumeroMaximo = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pPrecioFinal":
                            pPrecioFinal = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pTienePendiente":
                            pTienePendiente = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pContaPresuMarcados":
                            pContaPresuMarcados = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pValuac":
                            pValuac = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pLista":
                            pLista = FuncionesComunes.NNInt32(cp[key]);
                            break;
                        case "pFechaPrecio":
                            pFechaPrecio = FuncionesComunes.NNBoolean(cp[key]);
                            break;
                    }
                }

                // These are the last three positional arguments. For example, pPrecioFinal 1 with
                // the other two at 0 gives ",1,0,0".
                string sufijo = "," + pPrecioFinal.ToString() + "," + pTienePendiente.ToString() + "," + pContaPresuMarcados.ToString();
                // The single & evaluates both flags. Both must be true for the serial-number
                // variant.
                if (pConNroSer & pSoloActualizados)
                {
                    // This variant puts a second fragment between codigoDesde and codigoHasta
                    // instead of a comma. Every other slot is in the same order as in the general
                    // query.
                    tablas = SqlXmlDao.ConsultaMovimientosStockNroSer + pCodigoDesde + SqlXmlDao.ConsultaMovimientosStockNroSer2
                        + pCodigoHasta + "," + pProveedor + "," + pFechaDesde + "," + pFechaHasta + "," + pNumeroSerie
                        + "," + pId.ToString() + "," + pFiltroTipo + "," + pEstadoPres.ToString() + "," + pNumeroMinimo.ToString()
                        + "," + pNumeroMaximo.ToString() + "," + pNumero.ToString() + sufijo
                        + SqlXmlDao.ConsultaMovimientosStockComprobantes + pComprobantes + SqlXmlDao.ConsultaMovimientosStockFin;
                }
                else
                {
                    tablas = SqlXmlDao.ConsultaMovimientosStock + pCodigoDesde + ","
                        + pCodigoHasta + "," + pProveedor + "," + pFechaDesde + "," + pFechaHasta + "," + pNumeroSerie
                        + "," + pId.ToString() + "," + pFiltroTipo + "," + pEstadoPres.ToString() + "," + pNumeroMinimo.ToString()
                        + "," + pNumeroMaximo.ToString() + "," + pNumero.ToString() + sufijo
                        + SqlXmlDao.ConsultaMovimientosStockComprobantes + pComprobantes + SqlXmlDao.ConsultaMovimientosStockFin;
                }

                // The assembled text carries every value inline, so no parameters are added for
                // this query.
                DataTable dt = Environment.Query(tablas);
                // Valuation runs only when a valuation type other than 0 was requested and the
                // query returned a table.
                if (dt != null && pValuac != 0)
                {
                    // The price date is pFechaHasta only when pFechaPrecio is true and pFechaHasta
                    // was supplied. Otherwise it is today, and the fallback to the last known list
                    // price is turned off.
                    bool pBusquedaPorFecha = pFechaPrecio && pFechaPrecioComp.HasValue;
                    AplicarValuacionMovimientos(dt, pValuac, pLista, pSoloActualizados,
                        pBusquedaPorFecha ? pFechaPrecioComp.Value : DateTime.Today, pBusquedaPorFecha);
                }
                return dt;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal. Null stays
        /// null.
        /// </summary>
        private static string EscaparComillas(string valor)
        {
            return valor?.Replace("'", "''");
        }

        /// <summary>
        /// El numero de serie listo para ir entre comillas en la consulta: sin espacios a los lados y
        /// con sus comillas duplicadas.
        /// </summary>
        private static string PrepararSerial(string serial)
        {
            return EscaparComillas(serial?.Trim());
        }

        /// <summary>
        /// Agrega EUNTAB_ (precio unitario) y EIMPO_ (precio x cantidad) a cada fila
        /// según el tipo de valuación:
        ///   1 = COSPRO_ de la fila
        ///   2 y 3 = montos vigentes consultados por artículo
        ///   4 = PRECIO_SINIVA de la fila
        ///   5 = precio de la lista; sin precio, PRECIO_SINIVA x factor de la lista
        /// </summary>
        private void AplicarValuacionMovimientos(DataTable dt, int valuac, int lista, bool detallado,
            DateTime fechaPrecio, bool listaAFecha)
        {
            // Columns are added only when missing, so a table that already has them keeps its
            // existing column definitions.
            if (!dt.Columns.Contains("EIMPO_"))
            {
                dt.Columns.Add("EIMPO_", typeof(decimal));
            }

            if (!dt.Columns.Contains("EUNTAB_"))
            {
                var dcEuntab = dt.Columns.Add("EUNTAB_", typeof(decimal));
                // The Namespace is set only when EUNTAB_ is created here. An existing EUNTAB_
                // column is left as it is.
                dcEuntab.Namespace = "http://tempuri.org/EUNTAB_";
            }

            // The quantity column is TOTALN_ only in detailed mode when that column exists.
            // Otherwise it is TOTAL_, which must then be present, or indexing the row throws.
            string campo = detallado && dt.Columns.Contains("TOTALN_") ? "TOTALN_" : "TOTAL_";
            // These presence checks let valuations 1, 4 and 5 leave the price at 0 instead of
            // throwing when a source column is absent.
            bool tieneCosto = dt.Columns.Contains("COSPRO_");
            bool tieneReposicion = dt.Columns.Contains("PRECIO_SINIVA");

            Dictionary<string, decimal> vigentes = null;
            decimal factorLista = 1m;
            if (valuac == 2 || valuac == 3 || valuac == 5)
            {
                // Trimmed, non-empty codes are collected with case-insensitive duplicates removed,
                // so each article is looked up once however many rows it has.
                var codigos = dt.Rows.Cast<DataRow>()
                    .Select(r => FuncionesComunes.NNString(r["CODIGO_"]).Trim())
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // factorLista comes back as 1 unless valuation 5 finds a nonzero list factor.
                vigentes = ObtenerMontosValuacion(codigos, valuac, lista, fechaPrecio, listaAFecha, out factorLista);
            }

            foreach (DataRow row in dt.Rows)
            {
                decimal cantidad = FuncionesComunes.NNDecimal(row[campo]);
                decimal precio = 0m;
                string codigo = FuncionesComunes.NNString(row["CODIGO_"]).Trim();

                switch (valuac)
                {
                    case 1:
                        if (tieneCosto) precio = FuncionesComunes.NNDecimal(row["COSPRO_"]);
                        break;
                    case 4:
                        if (tieneReposicion) precio = FuncionesComunes.NNDecimal(row["PRECIO_SINIVA"]);
                        break;
                    case 2:
                    case 3:
                        // TryGetValue sets precio to 0 when the code has no entry, so unpriced
                        // rows value at zero.
                        if (vigentes != null) vigentes.TryGetValue(codigo, out precio);
                        break;
                    case 5:
                        // Valuation 5 falls back whenever there is no list price or the price is
                        // 0. For example, PRECIO_SINIVA 100 with factor 1.2 gives 120, and a
                        // quantity of 3 then gives an EIMPO_ of 360.
                        if (vigentes == null || !vigentes.TryGetValue(codigo, out precio) || precio == 0m)
                        {
                            precio = tieneReposicion
                                ? FuncionesComunes.NNDecimal(row["PRECIO_SINIVA"]) * factorLista
                                : 0m;
                        }
                        break;
                }

                // A valuation type outside 1 to 5 leaves both columns at 0 on every row.
                row["EUNTAB_"] = precio;
                row["EIMPO_"] = precio * cantidad;
            }
        }

        /// <summary>
        /// Precios unitarios vigentes por código para las valuaciones 2, 3 y 5, y el
        /// factor de la lista para la valuación 5.
        /// </summary>
        private Dictionary<string, decimal> ObtenerMontosValuacion(List<string> codigos, int valuac,
            int lista, DateTime fechaPrecio, bool listaAFecha, out decimal factorLista)
        {
            // A factor of 1 keeps the fallback price unchanged when the factor query fails,
            // returns no rows or returns 0.
            factorLista = 1m;
            // The keys are case-insensitive so that codes read from the movement rows match codes
            // returned by the price queries whatever their case.
            var vigentes = new Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);
            // An empty or null code list returns an empty map without running any query.
            if (codigos == null || codigos.Count == 0) return vigentes;

            try
            {
                // Valuation 3 runs one parameterized query per code and takes the first column of
                // the first row. Codes with no rows get no entry.
                if (valuac == 3)
                {
                    foreach (var codigo in codigos)
                    {
                        // Clearing before each iteration stops the previous code's pCodigo from
                        // staying bound.
                        Environment.DB.ClearAllParameters();
                        Environment.DB.AddParameter("pCodigo", codigo, null);
                        var dt = Environment.Query(SqlXmlDao.ConsultaUltimoIngresoStock);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            vigentes[codigo] = FuncionesComunes.NNDecimal(dt.Rows[0][0]);
                        }
                    }
                    return vigentes;
                }

                if (valuac == 2)
                {
                    // Codes go into an IN list in batches of 1400 literals. For example, 3000
                    // codes produce three queries: 1400, 1400 and 200 codes.
                    const int TAM_LOTE_CODIGOS = 1400;
                    for (int inicio = 0; inicio < codigos.Count; inicio += TAM_LOTE_CODIGOS)
                    {
                        var lote = codigos.Skip(inicio).Take(TAM_LOTE_CODIGOS);
                        // Codes are placed in the text with their quotes doubled rather than bound
                        // as parameters.
                        string inCodigos = string.Join(",", lote.Select(c =>
                            "'" + c.Replace("'", "''") + "'"));

                        Environment.DB.ClearAllParameters();
                        var dt = Environment.Query(SqlXmlDao.ConsultaUltimaCompraPrecio_IN + inCodigos + SqlXmlDao.ConsultaUltimaCompraPrecio_IN2);
                        if (dt != null)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                string codigo = FuncionesComunes.NNString(row["CODIGO_"]).Trim();
                                // Only the first row seen for a code is kept, across all batches,
                                // so the order of the query's rows decides which price wins.
                                if (!vigentes.ContainsKey(codigo))
                                {
                                    vigentes[codigo] = FuncionesComunes.NNDecimal(row["UNITAR_"]);
                                }
                            }
                        }
                    }
                    return vigentes;
                }

                // Valuation 5 with list 0 queries nothing. It returns an empty map and a factor of
                // 1, so every row falls back to PRECIO_SINIVA.
                if (valuac == 5 && lista != 0)
                {
                    Environment.DB.ClearAllParameters();
                    Environment.DB.AddParameter("pListaPre", lista, null);
                    var dtFactor = Environment.Query(SqlXmlDao.ConsultaFactorListaFecha);
                    if (dtFactor != null && dtFactor.Rows.Count > 0)
                    {
                        decimal f = FuncionesComunes.NNDecimal(dtFactor.Rows[0][0]);
                        // A factor of 0 from the query is ignored and the default 1 stays.
                        if (f != 0m) factorLista = f;
                    }

                    Environment.DB.ClearAllParameters();
                    Environment.DB.AddParameter("pListaPre", lista, null);
                    var dt = Environment.Query(SqlXmlDao.ConsultaPreciosListaFecha);
                    if (dt != null)
                    {
                        // ultimos keeps the first price read for each code regardless of its date.
                        var ultimos = new Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);
                        foreach (DataRow row in dt.Rows)
                        {
                            string codigo = FuncionesComunes.NNString(row["CODIGO_"]).Trim();
                            if (!ultimos.ContainsKey(codigo))
                            {
                                ultimos[codigo] = FuncionesComunes.NNDecimal(row["PRECIOS"]);
                            }

                            if (!vigentes.ContainsKey(codigo))
                            {
                                // A code's valid price is the first row, in query order, whose
                                // date falls on or before the price date. Later rows for that code
                                // are not considered.
                                if (FuncionesComunes.NNDateTime(row["FECHA_"]).Date <= fechaPrecio.Date)
                                {
                                    vigentes[codigo] = FuncionesComunes.NNDecimal(row["PRECIOS"]);
                                }
                            }
                        }
                        // Sin precio vigente a la fecha: último conocido.
                        if (listaAFecha)
                        {
                            // When listaAFecha is false, a code whose rows are all dated after the
                            // price date gets no entry, and the caller's fallback applies.
                            foreach (var kv in ultimos)
                            {
                                if (!vigentes.ContainsKey(kv.Key)) vigentes[kv.Key] = kv.Value;
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // A failure part way through returns whatever was collected so far, and the factor may
            // already have been set.
            return vigentes;
        }

        public DataTable ConsultarPedidos(Dictionary<string, object> cp, String Comprobantes)
        {
            try
            {
                string filtro = "";
                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "pCodigo":
                            filtro = filtro + " AND MOVSPEND.CODIGO_ = @pCodigo";
                            Environment.DB.AddParameter(SqlXmlDao.parameter_nombre + key, cp[key]);
                            break;
                        case "pDepositoDesde":
                            filtro = filtro + " AND MOVSPEND.DEPOSI_ =@pDepositoDesde";
                            Environment.DB.AddParameter(SqlXmlDao.parameter_nombre + key, Comunes.FuncionesComunes.NNString(cp[key]));
                            break;
                        case "pTipoComprobanteDesde":
                            filtro = filtro + " AND MOVSPEND.COMPRO_ =@pTipoComprobanteDesde";
                            Environment.DB.AddParameter(SqlXmlDao.parameter_nombre + key, cp[key]);
                            break;
                        case "pFechaHasta":
                            filtro = filtro + " AND MOVSPEND.EMISIO_ <=@pFechaHasta";
                            // The value is a number of days back from the server date. For
                            // example, 7 binds the server date minus seven days as the upper
                            // emission limit.
                            Environment.DB.AddParameter(SqlXmlDao.parameter_nombre + key, Environment.FechaServer().AddDays(-1 * Comunes.FuncionesComunes.NNInt32(cp[key])));
                            break;
                    }
                }

                string squery = SqlXmlDao.ConsultaPedidosPendientes + filtro + " " +
                SqlXmlDao.ConsultaPedidosPendientes2;

                if (!string.IsNullOrEmpty(Comprobantes))
                {
                    String Comps = Comprobantes;
                    String Compro = "";

                    // The loop ends only when ExtractValor has emptied Comps through the ref
                    // argument. Each extracted value is quoted and escaped and gets a trailing
                    // comma.
                    while (!String.IsNullOrEmpty(Comps))
                    {
                        Compro += "'" + EscaparComillas(Comunes.FuncionesComunes.ExtractValor(ref Comps)) + "',";
                    }
                    if (!string.IsNullOrEmpty(Compro))
                    {
                        // The last comma is removed so that the IN list ends with a value.
                        Compro = Comunes.FuncionesComunes.Left(Compro, Compro.Length - 1);
                    }
                    squery = squery +
                    " AND MOVSPEND.COMPRO_ IN(" + Compro + " )";

                }
                // The closing fragment is appended after the optional IN clause, so that clause
                // always sits between the second and third fragments.
                squery = squery + SqlXmlDao.ConsultaPedidosPendientes3;

                Environment.DB.AddParameter("@pUnidad", UnidadKilo);


                return Environment.Query(squery);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public DataTable ConsultarVehiculos(int id = 0)
        {
            string squery = SqlXmlDao.ConsultaRepartoVehiculos;
            if (id != 0)
            {
                squery = squery + " WHERE ID___ =@pId";
                Environment.DB.AddParameter("@pId", id);
            }
            Environment.DB.AddParameter("@pUnidad", UnidadKilo);

            return Environment.Query(squery);
        }

        /// <summary>
        /// Binds the delivery id and unit. There is no catch, so anything thrown by
        /// Environment.Query reaches the caller.
        /// </summary>
        public DataTable ConsultarReparto(int id)
        {
            string squery = SqlXmlDao.ConsultaReparto;

            Environment.DB.AddParameter("@pId", id);
            Environment.DB.AddParameter("@pUnidad", UnidadKilo);

            return Environment.Query(squery);
        }

        public DataTable ConsultarDetalleReparto(int piNumero)
        {
            try
            {
                // The number is inserted as integer text between two fragments, so no parameter is
                // needed.
                string squery = SqlXmlDao.ConsultaDetalleReparto + piNumero.ToString() + SqlXmlDao.ConsultaDetalleReparto2;

                return Environment.Query(squery);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Each key of cp adds one filter clause. All values are then bound at once through
        /// ImportParameters, so every key becomes a parameter, including a zero pNumero whose
        /// clause was skipped. An unrecognized key is used as both the column name and the
        /// parameter name. Any exception returns null.
        /// </summary>
        public DataTable ConsultarLogRepartos(Dictionary<string, object> cp)
        {
            try
            {

                string filtro = "";
                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "pNumero":

                            // A zero number adds no clause, so the log is not filtered by number.
                            if (Comunes.FuncionesComunes.NNInt32(cp[key]) != 0)
                            {
                                filtro = filtro + " AND NUMERO_ =@pNumero";


                            }
                            break;
                        case "pFechaSalida":
                            // FSALID_ is converted to style-102 text cut to ten characters and
                            // back to datetime, which drops the time so the comparison is by day
                            // only.
                            filtro = filtro + " AND CONVERT(datetime,convert(varchar(10),FSALID_ ,102),102) = @pFechaSalida";
                            break;
                        case "pVehiculo":
                            filtro = filtro + " AND VEHICU_ =@" + key;
                            break;
                        case "pChofer":
                            filtro = filtro + " AND chofer_ = @" + key;
                            break;
                        case "pVendedor":
                            filtro = filtro + " AND vended_ = @" + key;
                            break;
                        case "pCodigo":
                            filtro = filtro + SqlXmlDao.FiltroLogRepartoCodigo + key;
                            break;
                        case "pEstado":
                            filtro = filtro + " AND VISTO_ = @pEstado";
                            break;
                        case "pFechaDesde":
                            filtro = filtro + " AND CONVERT(datetime,convert(varchar(10),FSALID_ ,102),102) >= @pFechaDesde";
                            break;
                        case "pFechaHasta":
                            filtro = filtro + " AND CONVERT(datetime,convert(varchar(10),FSALID_ ,102),102) <= @pFechaHasta";
                            break;
                        // A key equal to SqlXmlDao.ClaveFiltroLogReparto gets its own fragment.
                        // The constant cases above are checked first.
                        case string clave when clave == SqlXmlDao.ClaveFiltroLogReparto:
                            filtro = filtro + SqlXmlDao.FiltroLogReparto + key;
                            break;
                        default:
                            // Any other key is placed between two fragments as both a column and a
                            // parameter name.
                            filtro = filtro + SqlXmlDao.FiltroLogRepartoCampo + key + SqlXmlDao.FiltroLogRepartoParametro + key;
                            break;
                    }
                }
                string squery = SqlXmlDao.ConsultaLogReparto + filtro;

                // Parameters are imported after the loop because the clause text does not depend
                // on the values.
                Environment.DB.ImportParameters(cp);

                return Environment.Query(squery);

            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public DataTable ConsultarDetalleLogReparto(int piNumero)
        {
            try
            {
                // The number is appended to the end of the fragment as integer text.
                string squery = SqlXmlDao.ConsultaDetalleLogReparto + piNumero.ToString();

                return Environment.Query(squery);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the first cell of the result, read as an integer, is greater than 0.
        /// The user id is placed in the query text.
        /// </summary>
        public bool TienePickingEnCurso(int usrId)
        {
            string squery = SqlXmlDao.ConsultaVerificarPickingEnCurso + usrId.ToString();
            var dtPicking = Environment.Query(squery);
            if (Comunes.FuncionesComunes.NNInt32(dtPicking.Rows[0][0]) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates with an empty mode, so the non-detailed query is used for the given entry
        /// number.
        /// </summary>
        public DataTable CrearDtLocMovimientos(long NAsi)
        {
            string Modo = "";
            return CrearDtLocMovimientos(NAsi, ref Modo);
        }

        /// <summary>
        /// Delegates with entry number 0 and an empty mode, which adds the extra fragment used for
        /// entry number 0.
        /// </summary>
        public DataTable CrearDtLocMovimientos()
        {
            string Modo = "";
            return CrearDtLocMovimientos(0, ref Modo);
        }

        public DataTable CrearDtLocMovimientos(long NAsi, ref string Modo)
        {

            string squery;
            // Only the exact text "ASIENTOS - DETALLADO" selects the detailed query. Modo is only
            // read here, never changed.
            if (Modo == "ASIENTOS - DETALLADO")
            {
                // When NAsi is 0, ConsultaInventarioQry is appended. Otherwise IIf gives "" and
                // nothing is added.
                squery = SqlXmlDao.ConsultaCrearDtLocMovimiSDetallado_1 + NAsi.ToString() +
                    SqlXmlDao.ConsultaCrearDtLocMovimiSDetallado_2 +
                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(NAsi == 0, SqlXmlDao.ConsultaInventarioQry, "")) + "";
            }
            else
            {
                // ConsultaCrearDtLocMovimiAsi_2 is appended only when NAsi is 0.
                squery = SqlXmlDao.ConsultaCrearDtLocMovimiAsi_1 + NAsi.ToString() +
                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(NAsi == 0, SqlXmlDao.ConsultaCrearDtLocMovimiAsi_2, ""));


            }
            return Environment.Query(squery);

        }

        /// <summary>
        /// Ids 1, 3 and 4 pick their own fragment. Any other id, including 2, gets
        /// SelectCampPrecioPrelis4.
        /// </summary>
        private string CampoAComparar(int id)
        {

            string CampPre;
            switch (id)
            {
                case 1:
                    CampPre = SqlXmlDao.SelectCampPrecioPrelis;
                    break;
                case 3:
                    CampPre = SqlXmlDao.SelectCampPrecioPrelis2;

                    break;
                case 4:
                    CampPre = SqlXmlDao.SelectCampPrecioPrelis3;

                    break;
                default:
                    CampPre = SqlXmlDao.SelectCampPrecioPrelis4;

                    break;
            }
            return CampPre;
        }

        /// <summary>
        /// Delegates with no article code and EsCompras false, so the base price comes from
        /// Article.PRELIS_.
        /// </summary>
        public decimal GetPrecio(short lista, decimal TT, ref decimal Comi, ref decimal MaxBon)
        {
            return GetPrecio(lista, TT, ref Comi, ref MaxBon, "", false);
        }

        /// <summary>
        /// Same as the four-argument overload, with the maximum discount discarded.
        /// </summary>
        public decimal GetPrecio(short lista, decimal TT, ref decimal Comi)
        {
            decimal MaxBon = 0;
            return GetPrecio(lista, TT, ref Comi, ref MaxBon, "", false);
        }

        /// <summary>
        /// Returns only the price. The commission and maximum discount are discarded.
        /// </summary>
        public decimal GetPrecio(short lista, decimal TT)
        {
            decimal Comi = 0;
            decimal MaxBon = 0;
            return GetPrecio(lista, TT, ref Comi, ref MaxBon, "", false);
        }

        /// <summary>
        /// Looks up an offer for Article.CODIGO_ on the given date and applies it only when exactly
        /// one row comes back. For sales, with offer 100, PORUTI_ 30 and BONIFI_ 10, COSREP_
        /// becomes 90 and PRELIS_ becomes 117. For purchases they become 100 and 130. Returns false
        /// on no row, several rows or any exception.
        /// </summary>
        public bool SetOferta(DateTime dFecha = default(DateTime), Boolean EsCompras = false)
        {
            try
            {
                if (dFecha == default(DateTime))
                {
                    // The default date is replaced by the server date.
                    dFecha = Environment.FechaServer();
                }
                string SelectPrecio = SqlXmlDao.SelectPrecio;
                Environment.DB.AddParameter("@pId", Article.CODIGO_);
                Environment.DB.AddParameter("pFecha", dFecha);


                var dtOfer = Environment.Query(SelectPrecio);

                if (dtOfer != null)
                {
                    if (dtOfer.Rows.Count == 1)
                    {
                        if (EsCompras)
                        {
                            Article.COSREP_ = Comunes.FuncionesComunes.NNDecimal(dtOfer.Rows[0][SqlXmlDao.namecolums_0]);
                            Article.PRELIS_ = Comunes.FuncionesComunes.NNDecimal(dtOfer.Rows[0][SqlXmlDao.namecolums_0]) * (1 + (Article.PORUTI_ / 100));
                        }
                        else
                        {
                            Article.COSREP_ = Comunes.FuncionesComunes.NNDecimal(dtOfer.Rows[0][SqlXmlDao.namecolums_0]) * (1 - (Article.BONIFI_ / 100));
                            Article.PRELIS_ = Comunes.FuncionesComunes.NNDecimal(dtOfer.Rows[0][SqlXmlDao.namecolums_0]) * (1 + (Article.PORUTI_ / 100)) * (1 - (Article.BONIFI_ / 100));
                        }
                        // The offer text is appended to the trimmed description after " - ", and
                        // the whole is cut to 250 characters.
                        Article.DESCRI_ = Comunes.FuncionesComunes.Left(Comunes.FuncionesComunes.Trim(Article.DESCRI_) + " - " + Comunes.FuncionesComunes.Trim(Comunes.FuncionesComunes.NNString(dtOfer.Rows[0]["OFERTA"])), 250);
                        return true;
                    }
                }
                return false;

            }
            catch (System.Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Works out a price for TT units from the article's list price, scaled by the list factor
        /// and, when FACSUB_ is set, by the subcategory factor, rounded to 4 places. A valid dated
        /// entry for this list and article then replaces the price, commission and maximum
        /// discount. For example, PRELIS 50, TT 2 and FACTOR_ 1.1 give 110. Returns 0 when the list
        /// fails validation.
        /// </summary>
        public decimal GetPrecio(short lista, decimal TT, ref decimal Comi, ref decimal MaxBon, string CodArt, bool EsCompras = false)
        {
            decimal Prec = 0;
            ListaPre.NUMERO_ = lista;
            string Select = SqlXmlDao.SelectListaPre;

            // When the list does not validate, the method returns 0 and leaves Comi and MaxBon
            // unchanged.
            if (((Tabla)ListaPre).Validar())
            {

                if (!string.IsNullOrEmpty(CodArt))
                {
                    Environment.DB.AddParameter("pCodigo", CodArt);
                    var dtTemp = Environment.Query(SqlXmlDao.SelectArticulo_);
                    // The lookup must return exactly one row. Otherwise Prec stays 0 and
                    // SubCategory.NUMERO_ keeps its earlier value.
                    if (dtTemp != null)
                    {
                        if (dtTemp.Rows.Count == 1)
                        {
                            Prec = Comunes.FuncionesComunes.NNDecimal(dtTemp.Rows[0][SqlXmlDao.name_PRELISN]) * TT;
                            SubCategory.NUMERO_ = Comunes.FuncionesComunes.NNInt16(dtTemp.Rows[0][SqlXmlDao.name_SUBRUB]);
                        }
                    }
                }
                else
                {
                    Prec = Article.PRELIS_ * TT;
                    SubCategory.NUMERO_ = Article.SUBRUB_;
                }
                ((Tabla)SubCategory).Validar();

                // With a subcategory factor of 0.95, the example above gives 50 × 2 × 1.1 × 0.95 =
                // 104.5.
                if (ListaPre.FACSUB_)
                {
                    Prec = Math.Round(Prec * ListaPre.FACTOR_ * SubCategory.FACTOR_, 4);
                }
                else
                {
                    Prec = Math.Round(Prec * ListaPre.FACTOR_, 4);
                }

                Environment.DB.AddParameter("@lista", lista);
                if (string.IsNullOrEmpty(CodArt))
                {
                    Environment.DB.AddParameter("@pCodigo", Article.CODIGO_);
                }
                else
                {
                    Environment.DB.AddParameter("@pCodigo", CodArt);
                }
                Environment.DB.AddParameter("@pFecha", Environment.FechaServer());
                ((Tabla)ListaPre).dt = Environment.Query(Select);

                // The dated entry overrides the price only when exactly one row is found. Comi and
                // MaxBon change only in that case.
                if (((Tabla)ListaPre).dt.Rows.Count == 1)
                {
                    DataRow drPrec = ((Tabla)ListaPre).dt.Rows[0];

                    // The entry applies when its start is no later than the server date and its
                    // end is either no earlier than the server date or null. The new price is
                    // PORCEN_ times TT.
                    if (Comunes.FuncionesComunes.NNDateTime(drPrec[SqlXmlDao.name_VIGDES]) <= Environment.FechaServer())
                    {
                        if (Comunes.FuncionesComunes.NNDateTime(drPrec[SqlXmlDao.name_VIGHAS]) >= Environment.FechaServer() || drPrec[SqlXmlDao.name_VIGHAS] == DBNull.Value)
                        {
                            Prec = Math.Round(Comunes.FuncionesComunes.NNDecimal(drPrec[SqlXmlDao.name_PORCEN_]) * TT, 4);
                            Comi = Math.Round(Comunes.FuncionesComunes.NNDecimal(drPrec[SqlXmlDao.name_COMICOLUMN]), 4);
                            MaxBon = Math.Round(Comunes.FuncionesComunes.NNDecimal(drPrec[SqlXmlDao.name_MAXBONI]), 4);
                        }
                    }
                }


            }

            return Prec;
        }


        /// <summary>
        /// These overloads fill in defaults for the omitted arguments and pass false as the last
        /// argument of the full GetPrecioComp.
        /// </summary>
        public decimal GetPrecioComp(short lista, decimal TT, ref decimal Comi, ref decimal MaxBon)
        {
            return GetPrecioComp(lista, TT, ref Comi, ref MaxBon, false);

        }

        public decimal GetPrecioComp(short lista, decimal TT, ref decimal Comi)
        {
            decimal MaxBon = 0;
            return GetPrecioComp(lista, TT, ref Comi, ref MaxBon, false);
        }

        public decimal GetPrecioComp(short lista, decimal TT)
        {
            decimal Comi = 0;
            decimal MaxBon = 0;
            return GetPrecioComp(lista, TT, ref Comi, ref MaxBon, false);
        }
    }
}
