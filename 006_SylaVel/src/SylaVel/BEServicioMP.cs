/*
 * Wraps the Mercado Pago REST API for a seller's stores, points of sale (cajas) and in-store QR
 * payment orders. The constructor loads the access token and ids from the parameter record reached
 * through Ent.PH and builds the bearer header that every request reuses, so no instance exists
 * without that configuration. Search methods turn the JSON "results" array into DataTables and add
 * columns callers read, and ObtenerUrlQRCaja builds on BuscarCajas. Write methods send JObject or
 * anonymous-object bodies through FuncionesHTTP; some rethrow errors while others turn any
 * exception into false.
 */
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using static Comunes.FuncionesHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Comunes.FuncionesComunes;

namespace SylaVel
{
    /// <summary>
    /// Instances hold no per-call state beyond the readonly values set in the constructor, so one
    /// object can serve repeated calls.
    /// </summary>
    public class BEServicioMP
    {
        private const string MP_URL_BASE = "https://api.mercadopago.com";
        /// <summary>
        /// Placeholders in the templates below are filled with string.Format: {0} is always
        /// sellerUserId or posId, and the later ones are store and pos ids.
        /// </summary>
        private const string MP_URL_SUCURSALES_GET = "/users/{0}/stores/search";
        private const string MP_URL_SUCURSALES_PUT_DELETE = "/users/{0}/stores/{1}";
        private const string MP_URL_CAJAS_GET_POST = "/pos";
        private const string MP_URL_CAJAS_PUT_DELETE = "/pos/{0}";
        private const string MP_URL_ORDEN_QR = "/instore/qr/seller/collectors/{0}/pos/{1}/orders";
        private const string MP_URL_ORDEN_QR_CREACION = "/instore/qr/seller/collectors/{0}/stores/{1}/pos/{2}/orders";
        /// <summary>
        /// These two are full web pages rather than API paths, and are exposed only through the
        /// static properties below.
        /// </summary>
        private const string _MP_URL_LOCALES_CREAR = "https://www.mercadopago.com.ar/stores/create?backUrl=/stores";
        private const string _MP_URL_LOCALES_CONSULTAR = "https://www.mercadopago.com.ar/stores#from-section=menu";

        public static string MP_URL_LOCALES_CREAR { get => _MP_URL_LOCALES_CREAR; }
        public static string MP_URL_LOCALES_CONSULTAR { get => _MP_URL_LOCALES_CONSULTAR; }

        /// <summary>
        /// Built once with the bearer token and passed to every HTTP call, so a token change needs
        /// a new instance.
        /// </summary>
        private readonly Dictionary<HttpRequestHeader, string> mpHeaders;
        private readonly string sellerUserId;
        private readonly long sponsorId;
        /// <summary>
        /// Public so callers can read the card id used for QR payments; it comes from TEXTO2_ in
        /// the constructor.
        /// </summary>
        public readonly short idTarjetaMercadoPagoQr;
        private readonly Entorno Ent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="EN"></param>
        public BEServicioMP(Entorno EN)
        {
            Ent = EN;

            // Loads the configuration record; if it cannot be set, construction fails before any
            // value is read.
            if (!Ent.PH.Setear("Configparametr.01"))
                throw new System.ArgumentException("TKN MP Provincia, User ID MP Provincia y/o ID Tarjeta Mercado Pago no inicializados.");

            if (string.IsNullOrEmpty(Ent.PH.TEXTO1_))
                throw new System.ArgumentException("TKN MP Provincia no inicializado.");

            if (string.IsNullOrEmpty(Ent.PH.TEXTO2_))
                throw new System.ArgumentException("SellerUserID MP no inicializado.");

            // A zero NUMER1_ is rejected here because sellerUserId is taken from it below and goes
            // into every store and order URL.
            if (Ent.PH.NUMER1_ == 0)
                throw new System.ArgumentException("ID Tarjeta Mercado Pago no inicializado.");


            // The token in TEXTO1_ becomes the Authorization header value, for example token abc
            // gives "Bearer abc".
            mpHeaders = new Dictionary<HttpRequestHeader, string> { { HttpRequestHeader.Authorization, "Bearer " + Ent.PH.TEXTO1_ } };
            sellerUserId = Ent.PH.NUMER1_.ToString();
            // NUMER2_ is optional; a result of 0 makes CrearOrdenDePagoConQR send a null sponsor.
            sponsorId = NNInt64(Ent.PH.NUMER2_);
            idTarjetaMercadoPagoQr = NNInt16(Ent.PH.TEXTO2_);
        }

        /// <summary>
        /// Busca todas las sucursales
        /// </summary>
        /// <returns></returns>
        public DataTable BuscarSucursales()
        {
            DataTable dtRetorno;

            //response
            try
            {
                // The GET reply is parsed as a JSON object and only its "results" array is
                // converted; NNString keeps a null reply from reaching the deserializer as null.
                dtRetorno = FuncionesHTTP.JsonToDataTable(((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(NNString(FuncionesHTTP.HttpGet(MP_URL_BASE + string.Format(MP_URL_SUCURSALES_GET, sellerUserId), null, mpHeaders))))["results"]);
                // Guarantees an external_id column exists, so callers can read it even when no
                // returned store has that field.
                if (dtRetorno != null && !dtRetorno.Columns.Contains("external_id"))
                    dtRetorno.Columns.Add("external_id", typeof(string), "");
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dtRetorno;
        }

        /// <summary>
        /// Modifica una sucursal
        /// Recordar que: De acuerdo a nuestras políticas aquí: https://www.mercadopago.com.ar/developers/es/guides/device-integration/in-person-payments/qr-code/create-stores 
        /// el método de crear una sucursal estará disponible únicamente para los nuevos integradores a partir del 1/10/2023. 
        /// Si tu integración está activa y ya tenés sucursales creadas en MP, mantenerlas creadas para que siga funcionando la integración del QR. 
        /// Gestionalo desde la web de sucursales como se indicó arriba.    
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="storeExternalId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ModificarSucursal(string storeId, string storeExternalId = null, string name = null)
        {
            if (string.IsNullOrEmpty(storeId))
                throw new System.ArgumentException("Store ID no inicializado.");

            //request 
            try
            {
                // Both the seller id and the store id go into the path, for example seller 123 and
                // store 45 give /users/123/stores/45.
                string url = MP_URL_BASE + string.Format(MP_URL_SUCURSALES_PUT_DELETE, sellerUserId, storeId);
                JObject dictBodyAttributes = new JObject();

                if (name != null)
                    dictBodyAttributes.Add("name", name);

                if (storeExternalId != null)
                    dictBodyAttributes.Add("external_id", storeExternalId);

                // With neither name nor external id given, no request is sent and the call still
                // reports success.
                if (dictBodyAttributes.Properties().Count() == 0)
                    return true;

                FuncionesHTTP.HttpPut(url, dictBodyAttributes, mpHeaders);
                // Blocks the calling thread for two seconds after each successful PUT before
                // returning true.
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        #region Cajas
        /// <summary>
        /// Busca todas las cajas / devuelve coincidencia si se pasa el ID
        /// </summary>
        /// <param name="posExternalId"></param>
        /// <returns></returns>
        public DataTable BuscarCajas(string posExternalId = "")
        {
            DataTable dtRetorno;

            //response
            try
            {
                // When an id is given, the search is filtered by external_id and "results" is
                // read from its reply. IMPQR is an empty local column added for callers.
                dtRetorno = FuncionesHTTP.JsonToDataTable(((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(NNString(FuncionesHTTP.HttpGet(string.IsNullOrEmpty(posExternalId) ? MP_URL_BASE + MP_URL_CAJAS_GET_POST : MP_URL_BASE +
                    MP_URL_CAJAS_GET_POST + "?external_id=" + Uri.EscapeDataString(posExternalId), null, mpHeaders))))["results"]);
                if (dtRetorno != null && !dtRetorno.Columns.Contains("external_id"))
                    dtRetorno.Columns.Add("external_id", typeof(string), "");
                if (dtRetorno != null && !dtRetorno.Columns.Contains("IMPQR"))
                    dtRetorno.Columns.Add("IMPQR", typeof(string), "");
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dtRetorno;
        }

        /// <summary>
        /// Crea una caja
        /// </summary>
        /// <param name="posExternalId"></param>
        /// <param name="storeExternalId"></param>
        /// <param name="name"></param>
        /// <param name="fixedAmount"></param>
        /// <returns></returns>
        public bool CrearCaja(string posExternalId, string storeExternalId, string name, bool fixedAmount = false)
        {
            if (string.IsNullOrEmpty(posExternalId))
                throw new System.ArgumentException("POS External ID no inicializado.");

            if (string.IsNullOrEmpty(storeExternalId))
                throw new System.ArgumentException("Store External ID no inicializado.");

            if (string.IsNullOrEmpty(name))
                throw new System.ArgumentException("Nombre de caja no inicializado.");

            //request
            try
            {
                string url = MP_URL_BASE + MP_URL_CAJAS_GET_POST;
                // Store linkage uses the store's external id, not its numeric id; fixed_amount
                // defaults to false.
                var dictBodyAttributes = new
                {
                    external_id = posExternalId,
                    external_store_id = storeExternalId,
                    name,
                    fixed_amount = fixedAmount
                };

                FuncionesHTTP.HttpPost(url, dictBodyAttributes, mpHeaders, null);
            }
            catch (Exception)
            {
                // Unlike ModificarCaja, any failure of the POST is reported as false instead of
                // being rethrown.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Modifica una caja
        /// </summary>
        /// <param name="posId"></param>
        /// <param name="storeExternalId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ModificarCaja(string posId, string storeExternalId = null, string name = null)
        {
            if (string.IsNullOrEmpty(posId))
                throw new System.ArgumentException("POS ID no inicializado.");
   
            //request
            try
            {
                // Cajas are addressed by their API id in the path, not by the seller id as stores
                // are.
                string url = MP_URL_BASE + string.Format(MP_URL_CAJAS_PUT_DELETE, posId);
                JObject dictBodyAttributes = new JObject();

                if (name != null)
                    dictBodyAttributes.Add("name", name);

                if (storeExternalId != null)
                    dictBodyAttributes.Add("external_store_id", storeExternalId);

                // Same short-cut as ModificarSucursal: an empty body means nothing to change, so
                // true is returned with no request.
                if (dictBodyAttributes.Properties().Count() == 0)
                    return true;

                FuncionesHTTP.HttpPut(url, dictBodyAttributes, mpHeaders);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Elimina una caja.
        /// </summary>
        /// <param name="posId"></param>
        /// <returns></returns>
        public bool EliminarCaja(object posId)
        {
            // posId is an object so a DataRow cell can be passed directly; null or empty text is
            // rejected.
            if (string.IsNullOrEmpty(NNString(posId)))
                throw new System.ArgumentException("POS ID no inicializado.");

            //response
            try
            {
                // The reply text is discarded; only an exception makes the method return false.
                NNString(FuncionesHTTP.HttpDelete(MP_URL_BASE + string.Format(MP_URL_CAJAS_PUT_DELETE, posId), null, mpHeaders));
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obtener URL QR Caja
        /// </summary>
        /// <param name="posExternalId"></param>
        /// <returns></returns>
        public string ObtenerUrlQRCaja(string posExternalId)
        {
            string retValue = "";

            try
            {
                // Reuses the external_id filter of BuscarCajas; no match, or a null table, returns
                // the empty string.
                DataTable dt = BuscarCajas(posExternalId);
                if (dt == null || dt.Rows.Count == 0)
                    return retValue;

                // The QR cell of the first matching row holds JSON text, and its "image" property
                // is returned as the URL.
                retValue = NNString(((JObject)Newtonsoft.Json.JsonConvert.
                    DeserializeObject(NNString(dt.Rows[0]["QR"])))["image"]);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return retValue;
        }


        #endregion

        #region Ordenes de Pago con QR
        /// <summary>
        /// Obtengo una orden de pago del device asociado a un QR con estado pending o expired
        /// </summary>
        /// <param name="posExternalId"></param>
        /// <returns></returns>
        public bool ObtenerOrdenDePagoConQR(string posExternalId)
        {
            if (string.IsNullOrEmpty(posExternalId))
                throw new System.ArgumentException("POS External ID no inicializado.");

            try
            {
                // Only reachability is checked: the reply body is ignored and true means the GET
                // raised no exception.
                NNString(FuncionesHTTP.HttpGet(MP_URL_BASE + string.Format(MP_URL_ORDEN_QR, sellerUserId, posExternalId), null, mpHeaders));
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// Crea una OrdenDePago con QR
        /// </summary>
        /// <param name="nroCompro"></param>
        /// <param name="monto"></param>
        /// <param name="dtDet"></param>
        /// <param name="storeExternalId"></param>
        /// <param name="posExternalId"></param>
        /// <returns></returns>
        public bool CrearOrdenDePagoConQR(string nroCompro, decimal monto, DataTable dtDet, string storeExternalId, string posExternalId)
        {
            if (string.IsNullOrEmpty(storeExternalId))
                throw new System.ArgumentException("Store External ID POS no inicializado.");
            if (string.IsNullOrEmpty(posExternalId))
                throw new System.ArgumentException("POS External ID no inicializado.");

            try
            {
                string url = MP_URL_BASE + string.Format(MP_URL_ORDEN_QR_CREACION, sellerUserId, storeExternalId, posExternalId);

                //Items
                List<Object> items = new List<object>();

                // This guard sits inside the try, so a zero or negative amount returns false
                // instead of propagating.
                if (monto <= 0)
                    throw new System.ArgumentException("Caja seleccionada no tiene monto a cobrar.");

                string desc = "";
                string cat = "";
                // Each detail row is traced from article (CODART_) to subrubro to rubro, with
                // Validar called on each before its fields are read.
                foreach(DataRow rw in dtDet.Rows)
                {

                    ARTICULOS ar = new ARTICULOS(Ent) { CODIGO_ = NNString(rw["CODART_"]) };
                    ar.Validar();
                    SUBRUBROS_ART sr = new SUBRUBROS_ART(Ent) { NUMERO_ = ar.SUBRUB_ };
                    sr.Validar();
                    RUBROS_ART ru = new RUBROS_ART(Ent) { NUMERO_ = sr.RUBRO_ };
                    ru.Validar();

                    // Each description and rubro name adds at most ten characters plus a dash,
                    // e.g. "Tornillo galvanizado" then "Tuerca" give desc "Tornillo g-Tuerca-".
                    desc = desc + Left(ar.DESCRI_, 10).Trim() + "-" ;
                    cat = cat + Left (ru.NOMBRE_, 10).Trim() +"-";

                }

                // Drops the final dash, so the example becomes "Tornillo g-Tuerca"; an empty
                // detail table leaves desc empty, the Substring call throws and the method returns
                // false through the catch.
                desc = desc.Trim().Substring(0, desc.Length-1);
                if (desc.Length > 50)
                    desc = Left(desc,50);

                decimal q = 1;
                // decimal Math.Round uses banker's rounding, so 12.345 becomes 12.34; the order's
                // own total_amount below uses monto unrounded.
                decimal pm = Math.Round(monto, 2);
                // The whole receipt is sent as a single item of quantity one, whose price is the
                // full amount and whose description appends the company name.
                items.Add(new
                {
                    id = "1",
                    category = cat,
                    external_id = desc,
                    description = string.Format("{0} - {1}",desc,Ent.Empresa.NOMBRE_),
                    unit_price = pm,
                    quantity = q,
                    unit_measure = "unit",
                    total_amount = q * pm
                });

                //OrdenDePago
                string poExternalId =nroCompro;

                // nroCompro becomes external_reference; expiration is one hour after local time,
                // written with a fixed -03:00 offset.
                var dictBodyAttributes = new
                {
                    external_reference = poExternalId,
                    title = Ent.Empresa.NOMBRE_,
                    notification_url = "N/A",
                    expiration_date = DateTime.Now.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ss.fff-03:00"),
                    total_amount = monto,
                    items,
                    sponsor = sponsorId != 0 ? new { id = sponsorId } : null
                };

                // Any non-empty text returned by HttpPut is treated as failure, so true means an
                // empty reply and no exception.
                string rsp = NNString(FuncionesHTTP.HttpPut(url, dictBodyAttributes, mpHeaders));
                if (!string.IsNullOrEmpty(rsp))
                    return false; ;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Eliminar una orden de pago con QR
        /// </summary>
        /// <param name="posExternalId"></param>
        public bool EliminarOrdenDePagoConQR(string posExternalId)
        {
            if (string.IsNullOrEmpty(posExternalId))
                throw new System.ArgumentException("POS External ID no inicializado.");

            try
            {
                // Deletes the order attached to the point of sale, reusing the same path as the
                // GET in ObtenerOrdenDePagoConQR.
                NNString(FuncionesHTTP.HttpDelete(MP_URL_BASE + string.Format(MP_URL_ORDEN_QR, sellerUserId, posExternalId), null, mpHeaders));
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        #endregion
    }
}
