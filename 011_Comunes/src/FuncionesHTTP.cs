/*
 * Converts between DataTable or DataSet and JSON arrays, and sends GET, POST, PUT and DELETE
 * requests through WebRequest. It also downloads raw bytes through WebClient. Every request method
 * passes a WebException to ProcesarExcepcionHttp, which logs it and builds an Exception with a
 * Spanish message; any other failure is wrapped with its own message. POST, PUT and DELETE send
 * the body as UTF-8 JSON and return the reply as a JToken, while GET returns the raw reply text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;
using Comunes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Comunes
{
    public class FuncionesHTTP
    {
        /// <summary>
        /// ProcesarExcepcionHttp copies one of these texts into the Message of the exception it
        /// builds. The timeout and HTTP 408 texts are identical, so the two cases cannot be told
        /// apart. The 404 text is unique, which is why HttpDownloadImage can test for it.
        /// </summary>
        private const string ERR_WEB_SERVER_TIMEOUT_MESSAGE = "Se excedió el tiempo de espera para la peticion";
        private const string ERR_WEB_SERVER_RECEIVE_FAILURE_MESSAGE = "No se recibio una respuesta completa del servidor, o la conexion fue interrumpida";
        private const string ERR_WEB_SERVER_CONNECTION_FAILURE_MESSAGE = "No se pudo establecer una conexion con el servidor";
        private const string ERR_CODE_400_BAD_REQUEST_MESSAGE = "La solicitud no cumple el formato correcto";
        private const string ERR_CODE_401_UNAUTHORIZED_MESSAGE = "Solicitud no autorizada";
        private const string ERR_CODE_404_NOT_FOUND_MESSAGE = "El recurso solicitado no se encontró";
        private const string ERR_CODE_408_REQUEST_TIMEOUT_MESSAGE = "Se excedió el tiempo de espera para la peticion";
        private const string ERR_CODE_500_INTERNAL_SERVER_MESSAGE = "Error interno en el servidor remoto";
        private const string ERR_UNHANDLED_MESSAGE = "Error no controlado al realizar la peticion";


        /// <summary>
        /// Json.NET's default serializer writes one JSON object per row, keyed by column name. A
        /// serializer failure is wrapped, with the original exception kept as InnerException.
        /// </summary>
        public static JArray DataTableToJson(DataTable dt)
        {
            JArray json = new JArray();
            var js = JsonSerializer.CreateDefault();
            try
            {
                return JArray.FromObject(dt, js);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al convertir DataTable a Json Object", e);
            }
        }
        /// <summary>
        /// Same conversion as DataTableToJson; only the wrapping message differs.
        /// </summary>
        public static JArray DataTableToJsonArray(DataTable dt)
        {
            var js = JsonSerializer.CreateDefault();
            try
            {
                return JArray.FromObject(dt, js);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al convertir DataTable a Json Array", e);
            }
        }
        /// <summary>
        /// Accepts anything whose ToString() is a JSON array of objects, such as a JToken or a raw
        /// string. A null argument, text that is not an array, or an element that is not an object
        /// all end in the wrapping exception below.
        /// </summary>
        public static DataTable JsonToDataTable(Object json)
        {
            DataTable dt = new DataTable();
            try
            {
                var arrayJson = JArray.Parse(json.ToString());
                if (arrayJson == null || arrayJson.Count == 0)
                { return dt; }

                // The first pass builds the columns as the union of property names, in first-seen
                // order, so objects need not share keys. For example, [{"a":1},{"a":2,"b":3}]
                // gives columns a and b. Columns are added by name only, which makes them string
                // columns.
                foreach (JObject item in arrayJson)
                {
                    foreach (JProperty column in item.ToObject<JObject>().Properties())
                    {
                        if (!dt.Columns.Contains(column.Name))
                        {
                            dt.Columns.Add(column.Name);
                        }
                    }
                }

                DataRow row = null;
                // The second pass adds one row per object, looking up every column by name. In the
                // example, the first object has no b property, so its b lookup returns null.
                foreach (JObject item in arrayJson)
                {
                    row = dt.NewRow();
                    foreach (DataColumn column in dt.Columns)
                    {
                        row[column] = item[column.ColumnName];
                    }
                    dt.Rows.Add(row);
                }
                // Marks every added row as Unchanged, so RowState and GetChanges report no pending
                // edits.
                dt.AcceptChanges();
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al convertir Json Object a DataTable", e);
            }

            return dt;
        }
        /// <summary>
        /// Expects a JSON object whose top-level values are arrays of objects, and turns each value
        /// into one table named by its token Path. For example, {"clientes":[...],"pedidos":[...]}
        /// gives tables clientes and pedidos. A null argument returns an empty DataSet.
        /// </summary>
        public static DataSet JsonToDataSet(Object json)
        {
            DataSet dataSet = new DataSet();
            try
            {
                if (json != null)
                {
                    foreach (JToken property in JObject.FromObject(JsonConvert.DeserializeObject<JObject>(FuncionesComunes.NNString(json))).Values())
                    {
                        // A failure here was already wrapped by JsonToDataTable and is wrapped
                        // again below, so the root cause sits at InnerException.InnerException.
                        var dt = JsonToDataTable(property);
                        dt.TableName = property.Path;
                        dataSet.Tables.Add(dt);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al convertir Json Object a DataTable con metodo JsonToDataSet", e);
            }
            return dataSet;

        }
        /// <summary>
        /// Returns the reply body as an unparsed string, typed as Object.
        /// </summary>
        public static Object HttpGet(String url, Dictionary<String, Object> @params = null, Dictionary<HttpRequestHeader, string> headers = null)
        {
            Object vRes = null;
            String vParams = "";
            try
            {
                // Builds the query string in dictionary order, encoding values but not keys. For
                // example, {id=5, q="a b"} becomes ?id=5&q=a%20b. A null or empty dictionary
                // leaves the URL as given.
                if (@params != null && @params.Count > 0)
                {
                    foreach (string key in @params.Keys)
                    {
                        // Values are URL-encoded; keys are appended as given.
                        vParams = vParams + key + "=" + Uri.EscapeDataString(FuncionesComunes.NNString(@params[key])) + "&";
                    }
                    vParams = vParams.Substring(0, vParams.LastIndexOf("&"));
                    url = url + "?" + vParams;
                }
                var req = WebRequest.Create(url);
                req.ContentType = "application/json";
                req.Method = "GET";

                if (headers != null && headers.Count > 0)
                {
                    foreach (var header in headers)
                    {
                        req.Headers.Add(header.Key, header.Value);
                    }
                }
                // ServicePointManager is static, so this assignment affects every WebRequest in
                // the process, not just this one.
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCerts;

                var stream = req.GetResponse().GetResponseStream();
                var readStream = new StreamReader(stream);
                vRes = readStream.ReadToEnd();
                readStream.Close();
                stream.Close();
            }
            catch (WebException webException)
            {
                // This exception is thrown from inside a catch block, so the general catch below
                // does not wrap it again.
                throw ProcesarExcepcionHttp(webException);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al realizar la peticion Get", e);
            }
            return vRes;

        }

        /// <summary>
        /// Headers from both dictionaries are added before ContentType and Method are set.
        /// extraHeaders takes header names as plain strings, so callers can pass names that are not
        /// in the HttpRequestHeader enum.
        /// </summary>
        public static JToken HttpPost(String url, Object body, Dictionary<HttpRequestHeader, string> headers = null, Dictionary<string, string> extraHeaders = null)
        {
            JToken vRes = null;
            try
            {
                // ContentLength must be the UTF-8 byte count, not the character count. For
                // example, the body "ñ" serializes to 3 characters but 4 bytes.
                var json = JsonConvert.SerializeObject(body);
                var data = Encoding.UTF8.GetBytes(json);

                var req = WebRequest.Create(url);

                if (headers != null && headers.Count > 0)
                {
                    foreach (var header in headers)
                    {
                        req.Headers.Add(header.Key, header.Value);
                    }
                }

                if (extraHeaders != null && extraHeaders.Count > 0)
                {
                    foreach (var header in extraHeaders)
                    {
                        req.Headers.Add(header.Key, header.Value);
                    }
                }

                req.ContentType = "application/json";
                req.Method = "POST";
                req.ContentLength = data.Length;
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCerts;

                // The whole body is written and the request stream closed before GetResponse sends
                // the request.
                var streamWriter = req.GetRequestStream();
                streamWriter.Write(data, 0, data.Length);
                streamWriter.Close();

                var stream = req.GetResponse().GetResponseStream();
                var readStream = new StreamReader(stream);
                String response = readStream.ReadToEnd();
                readStream.Close();
                stream.Close();

                // A reply that is not valid JSON, such as plain text, is returned as a string
                // JToken through the implicit conversion instead of failing.
                try
                {
                    vRes = JToken.Parse(response);
                }
                catch (JsonReaderException)
                {
                    vRes = response;
                }
            }
            catch (WebException webException)
            {
                throw ProcesarExcepcionHttp(webException);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al realizar la peticion Post", e);
            }
            return vRes;

        }

        /// <summary>
        /// Same flow as HttpPost with method PUT and without the string-keyed headers.
        /// </summary>
        public static JToken HttpPut(String url, object body, Dictionary<HttpRequestHeader, string> headers = null)
        {
            JToken vRes = null;
            try
            {
                var json = JsonConvert.SerializeObject(body);
                var data = Encoding.UTF8.GetBytes(json);

                var req = WebRequest.Create(url);
                if (headers != null && headers.Count > 0)
                {
                    foreach (var header in headers)
                    {
                        req.Headers.Add(header.Key, header.Value);
                    }
                }
                req.ContentType = "application/json";
                req.Method = "PUT";
                req.ContentLength = data.Length;
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCerts;
                var streamWriter = req.GetRequestStream();
                streamWriter.Write(data, 0, data.Length);
                streamWriter.Close();

                var stream = req.GetResponse().GetResponseStream();
                var readStream = new StreamReader(stream);
                String response = readStream.ReadToEnd();
                readStream.Close();
                stream.Close();

                try
                {
                    vRes = JToken.Parse(response);
                }
                catch (JsonReaderException)
                {
                    vRes = response;
                }
            }
            catch (WebException webException)
            {
                throw ProcesarExcepcionHttp(webException);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al realizar la peticion Put", e);
            }
            return vRes;

        }

        /// <summary>
        /// A body is always sent. A null body serializes to the text null, so the request carries
        /// Content-Length 4.
        /// </summary>
        public static JToken HttpDelete(String url, object body = null, Dictionary<HttpRequestHeader, string> headers = null)
        {
            JToken vRes = null;
            try
            {
                var json = JsonConvert.SerializeObject(body);
                var data = Encoding.UTF8.GetBytes(json);

                var req = WebRequest.Create(url);
                req.ContentType = "application/json";
                req.Method = "DELETE";
                req.ContentLength = data.Length;

                if (headers != null && headers.Count > 0)
                {
                    foreach (var header in headers)
                    {
                        req.Headers.Add(header.Key, header.Value);
                    }
                }
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCerts;
                var streamWriter = req.GetRequestStream();
                streamWriter.Write(data, 0, data.Length);
                streamWriter.Close();

                var stream = req.GetResponse().GetResponseStream();
                var readStream = new StreamReader(stream);
                String response = readStream.ReadToEnd();
                readStream.Close();
                stream.Close();

                try
                {
                    vRes = JToken.Parse(response);
                }
                catch (JsonReaderException)
                {
                    vRes = response;
                }
            }
            catch (WebException webException)
            {
                throw ProcesarExcepcionHttp(webException);
            }
            catch (Exception e)
            {
                throw new Exception("Error no controlado al realizar la peticion Delet", e);
            }
            return vRes;
        }

        /// <summary>
        /// Any WebException, 404 included, is logged through ProcesarExcepcionHttp and the method
        /// returns null. Other exceptions are wrapped and thrown.
        /// </summary>
        public static byte[] HttpDownloadImage(String url)
        {
            byte[] res = null;
            try
            {
                var webClient = new WebClient
                {
                    Encoding = Encoding.UTF8
                };
                res = webClient.DownloadData(url);
            }
            catch (WebException webException)
            {
                var conError = ProcesarExcepcionHttp(webException);
                if (conError.Message == ERR_CODE_404_NOT_FOUND_MESSAGE)
                {
                    res = null;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error not handelend request get image", e);
            }
            return res;
        }
        /// <summary>
        /// Returns true only when the handshake reported SslPolicyErrors.None. A certificate with
        /// any policy error therefore fails the request with a WebException, which reaches
        /// ProcesarExcepcionHttp.
        /// </summary>
        private static Boolean AcceptAllCerts(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors SslPolicyErrors)
        {
            return SslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Logs the failure through FuncionesComunes.WriteLog and returns, rather than throws, an
        /// Exception. Its Message is the chosen text and its InnerException carries the server body
        /// text. The WebException itself goes only to the log.
        /// </summary>
        private static Exception ProcesarExcepcionHttp(WebException webException)
        {
            String vError = "";
            String errorDescription = "";
            // Statuses without a case, such as NameResolutionFailure or TrustFailure, leave vError
            // empty, so the returned exception has an empty Message.
            switch (webException.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    vError = ERR_WEB_SERVER_CONNECTION_FAILURE_MESSAGE;
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    vError = ERR_WEB_SERVER_RECEIVE_FAILURE_MESSAGE;
                    break;
                case WebExceptionStatus.Timeout:
                    vError = ERR_WEB_SERVER_TIMEOUT_MESSAGE;
                    break;
                case WebExceptionStatus.ProtocolError:
                    // Only a ProtocolError carries an HTTP response, and its body is read before
                    // the status code picks the message. For example, a 401 with body
                    // {"error":"x"} gives Message "Solicitud no autorizada" and inner message
                    // {"error":"x"}. A null response stream throws InvalidOperationException out
                    // of this method.
                    if (webException.Response != null)
                    {
                        var response = (HttpWebResponse)webException.Response;
                        errorDescription = new StreamReader(response.GetResponseStream() ?? throw new InvalidOperationException()).ReadToEnd();
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.BadRequest:
                                vError = ERR_CODE_400_BAD_REQUEST_MESSAGE;
                                break;
                            case HttpStatusCode.Unauthorized:
                                vError = ERR_CODE_401_UNAUTHORIZED_MESSAGE;
                                break;
                            case HttpStatusCode.InternalServerError:
                                vError = ERR_CODE_500_INTERNAL_SERVER_MESSAGE;
                                break;
                            case HttpStatusCode.NotFound:
                                vError = ERR_CODE_404_NOT_FOUND_MESSAGE;
                                break;
                            case HttpStatusCode.RequestTimeout:
                                vError = ERR_CODE_408_REQUEST_TIMEOUT_MESSAGE;
                                break;
                            // Any other HTTP status, such as 403 or 503, gets the generic message.
                            default:
                                vError = ERR_UNHANDLED_MESSAGE;
                                break;
                        }
                    }
                    break;
            }

            FuncionesComunes.WriteLog(webException, vError + "\n" + errorDescription);
            return new Exception(vError, new Exception(errorDescription));
        }
    }
}
