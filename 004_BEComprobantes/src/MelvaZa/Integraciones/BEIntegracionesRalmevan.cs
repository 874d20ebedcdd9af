using SylaVel;
using Comunes;
using Dapper;
using Newtonsoft.Json;
using SqlKata;
using SqlKata.Compilers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MelvaZa.Integraciones
{
    /// <summary>
    /// Integración con la API de Ralmevan. <br />
    /// Envía los pedidos y las notas de líquido a la API.
    /// </summary>
    /// <remarks>
    /// Configuración en PAIS_HARCODEADOS con cod_ph = 'APITUTTO':
    /// - texto1: URL Base | memo1: API Key | texto2: nrocta fijo
    /// - memo2: codEmp;codForPedido;codForNota
    /// Parámetros de impuestos (PAIS_HARCODEADOS, cod_ph = 'APITUTTOIM'):
    /// - memo1: mapeo numimp-codCpt de la API, separados por coma con guion.
    /// Log: guarda todos los envíos en la carpeta local (LOCAL_PATH)
    /// </remarks>
    public class BEIntegracionesRalmevan
    {
        private const string CodForNotaLiquido = "LP";
        private const string CodRxRemito = "RX0014";
        private const string ParametroImpuestos = "APITUTTOIM";
        private const string CodCptTotal = "DVT001";

        #region Clases internas (serializables)

        /// <summary>Configuración leida de PAIS_HARCODEADOS (cod_ph = APITUTTO)</summary>
        private class ConfigRalmevan
        {
            public string BaseUrl;
            public string ApiKey;
            public string NroCtaParam;
            public string CodEmp;
            public string CodForPedido;
            public string CodForNota;
        }

        /// <summary>Cabecera del comprobante a enviar</summary>
        private class CabeceraRalmevan
        {
            public string Compro { get; set; }
            public string Nrocom { get; set; }
            public DateTime Fecha { get; set; }
            public int Ctacte { get; set; }
            public decimal Total { get; set; }
            public string Cuit { get; set; }
            public decimal Neto1 { get; set; }
            public decimal Neto2 { get; set; }
            public decimal Iva1 { get; set; }
            public decimal Iva2 { get; set; }
            public decimal Alicu1 { get; set; }
            public decimal Alicu2 { get; set; }
        }

        /// <summary>Cuerpo del POST /woo/pedido</summary>
        private class PedidoRalmevanRequest
        {
            [JsonProperty("codEmp")]
            public string CodEmp { get; set; }

            [JsonProperty("codFor")]
            public string CodFor { get; set; }

            [JsonProperty("fecha")]
            public string Fecha { get; set; }

            [JsonProperty("nroCtaSG")]
            public string NroCtaSG { get; set; }

            [JsonProperty("nroDireSG")]
            public string NroDireSG { get; set; }

            [JsonProperty("codOri")]
            public string CodOri { get; set; }

            [JsonProperty("renglones")]
            public List<PedidoRenglonRalmevan> Renglones { get; set; }
        }

        /// <summary>Renglón de un pedido</summary>
        private class PedidoRenglonRalmevan
        {
            [JsonProperty("articuloSG")]
            public string ArticuloSG { get; set; }

            [JsonProperty("cantidad")]
            public decimal Cantidad { get; set; }

            [JsonProperty("precio")]
            public decimal Precio { get; set; }
        }

        /// <summary>Cuerpo del POST /woo/liquido</summary>
        private class NotaLiquidoRalmevanRequest
        {
            [JsonProperty("codEmp")]
            public string CodEmp { get; set; }

            [JsonProperty("codFor")]
            public string CodFor { get; set; }

            [JsonProperty("fecha")]
            public string Fecha { get; set; }

            [JsonProperty("nroCtaSG")]
            public string NroCtaSG { get; set; }

            [JsonProperty("nroDireSG")]
            public string NroDireSG { get; set; }

            [JsonProperty("codOri")]
            public string CodOri { get; set; }

            [JsonProperty("cuitTran")]
            public string CuitTran { get; set; }

            [JsonProperty("importe")]
            public decimal Importe { get; set; }

            [JsonProperty("renglones")]
            public List<NotaLiquidoRenglonRalmevan> Renglones { get; set; }

            [JsonProperty("impuestos")]
            public List<NotaLiquidoImpuestoRalmevan> Impuestos { get; set; }
        }

        /// <summary>Impuesto (o percepción) de un cuerpo de nota de líquido</summary>
        private class NotaLiquidoImpuestoRalmevan
        {
            [JsonProperty("tipo")]
            public string Tipo { get; set; }

            [JsonProperty("codCpt")]
            public string CodCpt { get; set; }

            [JsonProperty("tasa")]
            public decimal Tasa { get; set; }

            [JsonProperty("importe")]
            public decimal Importe { get; set; }
        }

        /// <summary>Percepción de un asiento (CTA_CTE_O_GO_IMPUESTO)</summary>
        private class PercepcionNotaLiquido
        {
            public int Numimp { get; set; }
            public string Nombre { get; set; }
            public decimal Alicuota { get; set; }
            public decimal Monto { get; set; }
        }

        /// <summary>Renglón de un pedido de nota de líquido</summary>
        private class NotaLiquidoRenglonRalmevan
        {
            [JsonProperty("articuloSG")]
            public string ArticuloSG { get; set; }

            [JsonProperty("cantidad")]
            public decimal Cantidad { get; set; }

            [JsonProperty("precio")]
            public decimal Precio { get; set; }

            [JsonProperty("codRX")]
            public string CodRX { get; set; }

            [JsonProperty("nroRX")]
            public int NroRX { get; set; }

            [JsonProperty("itmRX")]
            public int ItmRX { get; set; }

            [JsonProperty("nroTropa")]
            public string NroTropa { get; set; }
        }

        /// <summary>Renglón de remito leido de Sabio</summary>
        private class RenglonRemitoLiq
        {
            public int Numint { get; set; }
            public string ArticuloSG { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public int IdLinea { get; set; }
            public string NroComRem { get; set; }
        }

        #endregion

        /// <summary>Entorno de ejecucion de Sabio</summary>
        public SylaVel.Entorno EN;

        /// <summary>Numerador de dirección de entrega</summary>
        public long NroDireccion;

        public BEIntegracionesRalmevan(SylaVel.Entorno en)
        {
            this.EN = en;
        }

        /// <summary>
        /// Envía un pedido de venta a la API de Ralmevan.
        /// </summary>
        /// <param name="numint">Numérico interno de la cabecera no contable (DOF001).</param>
        /// <returns>Vacío o la respuesta de la API si respondió OK, caso contrario descripción del error.</returns>
        public async Task<string> SetPedidoAsync(int numint)
        {
            if (!LeerConfig(out ConfigRalmevan cfg, out string error))
                return error;

            // QueryFirstOrDefault returns null when numint has no DOF001 row.
            CabeceraRalmevan cab = ObtenerCabeceraNoContable(numint);
            if (cab == null)
                return "No se encontró el comprobante para enviar a Ralmevan";

            List<PedidoRenglonRalmevan> renglones = ObtenerRenglonesPedido(numint);
            if (renglones.Count == 0)
                return "El comprobante no tiene renglones válidos para enviar a Ralmevan";

            PedidoRalmevanRequest body = new PedidoRalmevanRequest
            {
                CodEmp = cfg.CodEmp,
                CodFor = cfg.CodForPedido,
                Fecha = cab.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                NroCtaSG = CuentaRalmevan(cfg, cab.Ctacte),
                NroDireSG = NroDireccion.ToString(CultureInfo.InvariantCulture),
                CodOri = ReferenciaSabio(cab.Nrocom),
                Renglones = renglones
            };

            return await PostRalmevanAsync(cfg, "/woo/pedido", "SetPedido", body);
        }

        /// <summary>
        /// Envía una nota de líquido con los renglones del remito y sus impuestos a la API de Ralmevan.
        /// </summary>
        /// <param name="asient">Numérico interno del asiento del comprobante contable (CTA_CTE_O_GO).</param>
        /// <returns>Vacío o la respuesta de la API si respondió OK, caso contrario descripción del error.</returns>
        public async Task<string> SetNotaLiquidoAsync(int asient)
        {
            if (!LeerConfig(out ConfigRalmevan cfg, out string error))
                return error;

            CabeceraRalmevan cab = ObtenerCabeceraContable(asient);
            if (cab == null)
                return "No se encontró el comprobante para enviar a Ralmevan";

            List<NotaLiquidoRenglonRalmevan> renglones = ObtenerRenglonesNotaLiquido(asient);
            if (renglones.Count == 0)
                return "El comprobante no tiene renglones de remito válidos para enviar a Ralmevan";

            List<NotaLiquidoImpuestoRalmevan> impuestos;
            // Taxes are built after the lines because the total check needs the line net.
            string errorImp = ArmarImpuestosNotaLiquido(asient, cab, renglones, out impuestos, out decimal total);
            if (errorImp != null)
                return errorImp;

            NotaLiquidoRalmevanRequest body = new NotaLiquidoRalmevanRequest
            {
                CodEmp = cfg.CodEmp,
                CodFor = string.IsNullOrWhiteSpace(cfg.CodForNota) ? CodForNotaLiquido : cfg.CodForNota,
                Fecha = cab.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                NroCtaSG = CuentaRalmevan(cfg, cab.Ctacte),
                NroDireSG = NroDireccion.ToString(CultureInfo.InvariantCulture),
                CodOri = ReferenciaSabio(cab.Nrocom),
                CuitTran = ObtenerCuitTransporte(cab.Ctacte, cab.Cuit),
                Importe = total,
                Renglones = renglones,
                Impuestos = impuestos
            };

            return await PostRalmevanAsync(cfg, "/woo/liquido", "SetNotaLiquido", body);
        }

        #region Configuración

        /// <summary>
        /// Lee la connection de Ralmevan de PAIS_HARCODEADOS (cod_ph = APITUTTO)
        /// </summary>
        private bool LeerConfig(out ConfigRalmevan cfg, out string error)
        {
            // cfg is always assigned, even when false is returned, so the out rule holds.
            cfg = new ConfigRalmevan();
            error = string.Empty;

            if (!EN.PH.Setear("APITUTTO"))
            {
                error = "No existe el parámetro APITUTTO en PAIS_HARCODEADOS";
                return false;
            }

            // The trailing '/' is removed because every endpoint path starts with '/'. Without
            // this, the URL would contain "//".
            cfg.BaseUrl = (EN.PH.TEXTO1_ ?? string.Empty).Trim().TrimEnd('/');
            cfg.ApiKey = (EN.PH.MEMO1_ ?? string.Empty).Trim();
            cfg.NroCtaParam = (EN.PH.TEXTO2_ ?? string.Empty).Trim();

            // MEMO2_: codEmp;codForPedido;codForNota (codForNota es opcional, por defecto "LP")
            string[] p = (EN.PH.MEMO2_ ?? string.Empty).Trim().Split(';');
            cfg.CodEmp = p.Length > 0 ? p[0].Trim() : string.Empty;
            // If the order code is blank or missing, the same constant used as the note default is
            // taken.
            cfg.CodForPedido = p.Length > 1 && !string.IsNullOrWhiteSpace(p[1]) ? p[1].Trim() : CodForNotaLiquido;
            // The note code is left empty rather than defaulted here. SetNotaLiquidoAsync
            // substitutes "LP" when it is blank.
            cfg.CodForNota = p.Length > 2 && !string.IsNullOrWhiteSpace(p[2]) ? p[2].Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
            {
                error = "No está configurada la URL Base de Ralmevan (APITUTTO)";
                return false;
            }
            if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                error = "No está configurada la API Key de Ralmevan (APITUTTO)";
                return false;
            }
            if (string.IsNullOrWhiteSpace(cfg.CodEmp))
            {
                error = "No está configurada la empresa de Ralmevan (APITUTTO)";
                return false;
            }
            // NroDireccion is set by the caller on the public field, not by this parameter. Zero
            // or negative blocks every send.
            if (NroDireccion <= 0)
            {
                error = "No está configurado el numerador de dirección de entrega de Ralmevan (APITUTTO)";
                return false;
            }
            return true;
        }

        /// <summary>Cuenta a enviar: la fija de APITUTTO si existe, sino la del comprobante</summary>
        private static string CuentaRalmevan(ConfigRalmevan cfg, int ctacte)
        {
            // A fixed account in TEXTO2 overrides the document's ctacte for every send.
            return string.IsNullOrWhiteSpace(cfg.NroCtaParam)
                ? ctacte.ToString(CultureInfo.InvariantCulture)
                : cfg.NroCtaParam;
        }

        #endregion

        #region Lectura de datos

        /// <summary>Lee la cabecera no contable (DOF001) de un pedido</summary>
        private CabeceraRalmevan ObtenerCabeceraNoContable(int numint)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("DOF001").Select("compro", "nrocom", "fecha", "ctacte", "total")
                .Where("numint", numint);
            SqlResult sqlresult = compiler.Compile(q);

            return EN.DB.connection.QueryFirstOrDefault<CabeceraRalmevan>(sqlresult.Sql, sqlresult.NamedBindings);
        }

        /// <summary>Lee la cabecera contable del comprobante (CTA_CTE_O_GO) de un líquido</summary>
        private CabeceraRalmevan ObtenerCabeceraContable(int asient)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("CTA_CTE_O_GO").Select("compro", "nrocom", "fecha", "ctacte", "total",
                "cuit", "neto1", "neto2", "iva1", "iva2", "alicu1", "alicu2")
                .Where("asient", asient);
            SqlResult sqlresult = compiler.Compile(q);

            return EN.DB.connection.QueryFirstOrDefault<CabeceraRalmevan>(sqlresult.Sql, sqlresult.NamedBindings);
        }

        /// <summary>Lee los renglones (STOCKGO01) del pedido y los retorna válidos para enviar a Ralmevan</summary>
        private List<PedidoRenglonRalmevan> ObtenerRenglonesPedido(int numint)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("STOCKGO01").Select("codart as ArticuloSG", "cantidad", "precio")
                .Where("numint", numint).Where("status", "<>", 0).OrderBy("idlinea");
            SqlResult sqlresult = compiler.Compile(q);

            IEnumerable<PedidoRenglonRalmevan> rows = EN.DB.connection.Query<PedidoRenglonRalmevan>(
                sqlresult.Sql, sqlresult.NamedBindings);

            List<PedidoRenglonRalmevan> renglones = new List<PedidoRenglonRalmevan>();
            foreach (PedidoRenglonRalmevan r in rows)
            {
                if (string.IsNullOrWhiteSpace(r.ArticuloSG))
                    continue;
                // Quantity and price are sent rounded to 4 decimals. The note's net uses these
                // rounded values times each other, rounded to cents.
                r.Cantidad = Math.Round(r.Cantidad, 4);
                r.Precio = Math.Round(r.Precio, 4);
                renglones.Add(r);
            }
            return renglones;
        }

        /// <summary>Lee los renglones del remito (RX0014) del comprobante</summary>
        private List<NotaLiquidoRenglonRalmevan> ObtenerRenglonesNotaLiquido(int asient)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("CTA_CTE_O_GO")
                .Join("DOF002", "DOF002.numint", "CTA_CTE_O_GO.numrem")
                .Join("DOF003", "DOF003.numint", "DOF002.numint")
                .Select("DOF003.codart as ArticuloSG", "DOF003.cantidad", "DOF003.precio", "DOF003.idlinea", "DOF002.nrocom as NroComRem")
                .Where("CTA_CTE_O_GO.asient", asient).Distinct().OrderBy("DOF003.idlinea");
            SqlResult sqlresult = compiler.Compile(q);

            IEnumerable<RenglonRemitoLiq> rows = EN.DB.connection.Query<RenglonRemitoLiq>(
                sqlresult.Sql, sqlresult.NamedBindings);

            List<NotaLiquidoRenglonRalmevan> renglones = new List<NotaLiquidoRenglonRalmevan>();
            foreach (RenglonRemitoLiq r in rows)
            {
                if (string.IsNullOrWhiteSpace(r.ArticuloSG))
                    continue;
                renglones.Add(new NotaLiquidoRenglonRalmevan
                {
                    ArticuloSG = r.ArticuloSG.Trim(),
                    Cantidad = Math.Round(r.Cantidad, 4),
                    Precio = Math.Round(r.Precio, 4),
                    CodRX = CodRxRemito,
                    NroRX = NroRemito(r.NroComRem),
                    ItmRX = r.IdLinea,
                    NroTropa = string.Empty
                });
            }
            return renglones;
        }

        #endregion

        #region Impuestos de la nota de líquido

        /// <summary>
        /// Arma la lista de impuestos de la nota de líquido: IVA de la cabecera y percepciones
        /// de CTA_CTE_O_GO_IMPUESTO, y controla que el total armado coincida con la cabecera.
        /// </summary>
        /// <returns>
        /// Null si no hay problema.
        /// Caso contrario descripción del error (por ejemplo: un impuesto sin mapeo a codCpt).
        /// </returns>
        private string ArmarImpuestosNotaLiquido(int asient, CabeceraRalmevan cab,
            List<NotaLiquidoRenglonRalmevan> renglones, out List<NotaLiquidoImpuestoRalmevan> impuestos, out decimal total)
        {
            impuestos = new List<NotaLiquidoImpuestoRalmevan>();
            total = 0m;

            // IVA de la cabecera (hasta 2 tasas)
            foreach ((decimal tasa, decimal netoIva, decimal ivaImp) in new[]
                { (cab.Alicu1, cab.Neto1, cab.Iva1), (cab.Alicu2, cab.Neto2, cab.Iva2) })
            {
                // A rate slot whose VAT rounds to zero cents is skipped, so an empty second rate
                // does not need a code.
                decimal importe = Math.Round(ivaImp, 2);
                if (importe == 0)
                    continue;
                // If the header has no rate, it is derived from tax over net, to one decimal. For
                // example, 105.00 / 1000.00 * 100 gives 10.5. If the net is also zero, the rate is
                // 0, which has no code and stops the send.
                decimal t = tasa != 0 ? tasa : (netoIva != 0 ? Math.Round(ivaImp / netoIva * 100, 1) : 0);
                string cpt = CodCptIva(t);
                if (cpt == null)
                    return "El comprobante tiene IVA con tasa " + t + " sin código de la API definido";
                impuestos.Add(new NotaLiquidoImpuestoRalmevan { Tipo = "IVA", CodCpt = cpt, Tasa = t, Importe = importe });
            }

            // Only perceptions that round to a nonzero cent amount are kept. When none remain,
            // APITUTTOIM is never read, so the send does not fail if that parameter is missing.
            List<PercepcionNotaLiquido> percepciones = ObtenerPercepcionesNotaLiquido(asient)
                .Where(p => Math.Round(p.Monto, 2) != 0).ToList();
            if (percepciones.Count > 0)
            {
                // Setear switches EN.PH to this row. Any later read of the APITUTTO fields would
                // therefore see APITUTTOIM values; LeerConfig already copied them into cfg.
                if (!EN.PH.Setear(ParametroImpuestos))
                    return "No existe el parámetro " + ParametroImpuestos + " en PAIS_HARCODEADOS";

                Dictionary<int, string> mapeo = ParsearCodigosImpuestos(EN.PH.MEMO1_);
                foreach (PercepcionNotaLiquido p in percepciones)
                {
                    // A single unmapped perception aborts the whole send. Nothing is sent
                    // partially.
                    if (!mapeo.TryGetValue(p.Numimp, out string cpt))
                        return "Percepción numimp " + p.Numimp + " (" + (p.Nombre ?? string.Empty).Trim()
                            + ") sin mapeo a un código de la API en el parámetro " + ParametroImpuestos;

                    decimal importe = Math.Round(p.Monto, 2);
                    // Perceptions are matched by codCpt, not numimp. Several numimp values mapped
                    // to one code become a single line, which keeps the first perception's rate. A
                    // perception code that equals IV0001 or IV0002 is added into that VAT line.
                    NotaLiquidoImpuestoRalmevan existente = impuestos.FirstOrDefault(i => i.CodCpt == cpt);
                    if (existente != null)  // dos percepciones con el mismo código se suman en un solo impuesto
                        existente.Importe += importe;
                    else
                        impuestos.Add(new NotaLiquidoImpuestoRalmevan
                        { Tipo = "Imp Int", CodCpt = cpt, Tasa = p.Alicuota, Importe = importe });
                }
            }

            // Neto: suma de los renglones
            decimal neto = renglones.Sum(r => Math.Round(r.Cantidad * r.Precio, 2));
            // The total is built from the rounded body lines plus every tax entry, including
            // merged perceptions. The same value is sent as "importe" and as the last concept.
            total = neto + impuestos.Sum(i => i.Importe);
            // The tolerance covers rounding: each line is rounded to cents before summing, and the
            // header total is rounded too. For example, a body of 1000.00 plus VAT 210.00 gives
            // 1210.00, and a header of 1210.04 still passes. Any check failure returns before the
            // DVT001 line is added, so that line never enters its own sum.
            if (Math.Abs(total - Math.Round(cab.Total, 2)) > ToleranciaTotal)
                return string.Format("El comprobante de Sabio no cierra: cuerpo {0:0.00} + impuestos {1:0.00}", neto, total - neto)
                    + string.Format(", pero la cabecera dice {0:0.00}", cab.Total);

            // Se agrega el total del comprobante como un concepto más
            impuestos.Add(new NotaLiquidoImpuestoRalmevan { Tipo = "IVA", CodCpt = CodCptTotal, Tasa = 0, Importe = total });
            return null;
        }

        /// <summary>Código de gasto de Ralmevan para una tasa de IVA. Null si la tasa no tiene código.</summary>
        private static string CodCptIva(decimal tasa)
        {
            if (tasa == 21)
                return "IV0001";
            if (tasa == 10.5m)
                return "IV0002";
            return null;
        }

        /// <summary>Lee las percepciones del comprobante con su número de impuesto de Sabio</summary>
        private List<PercepcionNotaLiquido> ObtenerPercepcionesNotaLiquido(int asient)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("CTA_CTE_O_GO_IMPUESTO")
                .Join("IMPUESTO", "IMPUESTO.numero", "CTA_CTE_O_GO_IMPUESTO.numimp")
                .Select("CTA_CTE_O_GO_IMPUESTO.numimp", "IMPUESTO.nombre")
                .SelectRaw("MAX(CTA_CTE_O_GO_IMPUESTO.alicuo) AS alicuota")
                .SelectRaw("SUM(CTA_CTE_O_GO_IMPUESTO.monto) AS monto")
                .Where("CTA_CTE_O_GO_IMPUESTO.asient", asient)
                .GroupBy("CTA_CTE_O_GO_IMPUESTO.numimp", "IMPUESTO.nombre")
                .OrderBy("CTA_CTE_O_GO_IMPUESTO.numimp");
            SqlResult sqlresult = compiler.Compile(q);

            return EN.DB.connection.Query<PercepcionNotaLiquido>(sqlresult.Sql, sqlresult.NamedBindings).ToList();
        }

        /// <summary>Parsea el mapeo "numimp-codCpt" separado por coma del parámetro APITUTTOIM</summary>
        private static Dictionary<int, string> ParsearCodigosImpuestos(string memo)
        {
            Dictionary<int, string> ret = new Dictionary<int, string>();
            // Entries may be separated by comma, semicolon or line breaks, for example
            // "12-PE0001,15-pe0002". Codes are upper-cased, so "pe0002" becomes "PE0002".
            foreach (string par in (memo ?? string.Empty).Split(new[] { ',', ';', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string[] partes = par.Split('-');
                // A pair with no dash or more than one dash is ignored silently. A numimp that
                // appears more than once keeps the last code.
                if (partes.Length != 2)
                    continue;
                if (int.TryParse(partes[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numimp)
                    && !string.IsNullOrWhiteSpace(partes[1]))
                    ret[numimp] = partes[1].Trim().ToUpperInvariant();
            }
            return ret;
        }

        /// <summary>Obtiene el CUIT del transporte: por ctacte de CTA_CTE_O_TM, si no el de la cabecera</summary>
        private string ObtenerCuitTransporte(int ctacte, string cuitCab)
        {
            FirebirdCompiler compiler = new FirebirdCompiler();
            Query q = new Query("CTA_CTE_O_TM")
                .Join("CUIT", "CUIT.cuit_codi", "CTA_CTE_O_TM.cuit")
                .Select("CUIT.cuit_codi")
                .Where("CTA_CTE_O_TM.ctacte", ctacte).WhereRaw("CTA_CTE_O_TM.tipo IN (8, 11)")
                .Limit(1);
            SqlResult sqlresult = compiler.Compile(q);

            string cuit = EN.DB.connection.ExecuteScalar<string>(sqlresult.Sql, sqlresult.NamedBindings);
            if (!string.IsNullOrWhiteSpace(cuit))
                return cuit.Trim();

            return string.IsNullOrWhiteSpace(cuitCab) ? string.Empty : cuitCab.Trim();
        }

        /// <summary>Número del remito: los 8 caracteres del nrocom a partir de la posición 4</summary>
        private static int NroRemito(string nrocom)
        {
            if (string.IsNullOrWhiteSpace(nrocom))
                return 0;
            string s = nrocom.Trim();
            // Characters 4 to 11 of the trimmed nrocom are parsed. For example, "0003000012345"
            // gives 12345. Shorter or non-numeric values give 0.
            if (s.Length >= 12 && int.TryParse(s.Substring(4, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                return n;
            return 0;
        }

        /// <summary>Referencia del comprobante de Sabio para enviar a Ralmevan</summary>
        private static string ReferenciaSabio(string nrocom)
        {
            if (string.IsNullOrWhiteSpace(nrocom))
                return string.Empty;
            string s = nrocom.Trim();
            // Serie (4 caracteres) y número (8 caracteres) separados
            if (s.Length == 13
                && int.TryParse(s.Substring(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int serie)
                && int.TryParse(s.Substring(4, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero))
                return serie.ToString("0000", CultureInfo.InvariantCulture) + "    " + numero.ToString("00000", CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>Diferencia máxima permitida, en pesos, entre lo armado y la cabecera</summary>
        private const decimal ToleranciaTotal = 0.05m;

        #endregion

        #region Envío

        /// <summary>
        /// Hace el POST y devuelve vacío o la respuesta si OK, caso contrario descripción del error.
        /// El detalle se guarda en el log local.
        /// </summary>
        private static async Task<string> PostRalmevanAsync(ConfigRalmevan cfg, string path, string archivo, object body)
        {
            try
            {
                string json = JsonConvert.SerializeObject(body, Formatting.Indented);
                // The request is saved before the POST. A failed or timed-out call still leaves
                // the body on disk. Each call overwrites the previous file with the same name.
                GuardarArchivo(archivo + ".json", json);

                using (HttpClient cli = new HttpClient())
                {
                    cli.Timeout = TimeSpan.FromMinutes(2);
                    // TryAddWithoutValidation sends the key as it is, without header-format
                    // checks.
                    cli.DefaultRequestHeaders.TryAddWithoutValidation("x-api-key", cfg.ApiKey);

                    string url = cfg.BaseUrl + path;
                    HttpResponseMessage resp = await cli.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    string respuesta = await resp.Content.ReadAsStringAsync();

                    // The status code and body are always logged, successful or not, before the
                    // result is decided.
                    GuardarArchivo(archivo + "_RESP.txt", "HTTP " + (int)resp.StatusCode + " " + resp.StatusCode + "\r\n\r\n" + respuesta);

                    // An error response returns the body text, cut to 250 characters with the
                    // prefix, so a long API message is shortened.
                    if (!resp.IsSuccessStatusCode)
                        return Truncar("Ralmevan - " + respuesta, 250);

                    return string.IsNullOrWhiteSpace(respuesta) ? string.Empty : Truncar(respuesta.Trim(), 250);
                }
            }
            catch (Exception ex)
            {
                GuardarArchivo(archivo + "_RESP.txt", "EXCEPCION: " + ex.Message);
                MyLogger.logger.Error(ex, "Ralmevan POST {0}", path);
                return Truncar("Ralmevan - " + ex.Message, 250);
            }
        }

        /// <summary>
        /// Guarda el archivo en la carpeta local (LOCAL_PATH)
        /// </summary>
        private static void GuardarArchivo(string nombre, string contenido)
        {
            try
            {
                // LOCAL_PATH is concatenated directly, so it must already end with a separator.
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + nombre, contenido);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "No se pudo guardar el archivo de Ralmevan {0}", nombre);
            }
        }

        /// <summary>Limita la longitud del string.</summary>
        private static string Truncar(string valor, int max)
        {
            // Null becomes an empty string. Values of max length or shorter are returned
            // unchanged.
            if (string.IsNullOrEmpty(valor) || valor.Length <= max)
                return valor ?? string.Empty;
            return valor.Substring(0, max);
        }

        #endregion
    }
}
