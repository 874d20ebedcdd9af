/*
 * Sends DataTable rows to an HTTP API and runs SQL against SQL Server or MySQL. PostDataAsync can
 * first obtain a token, cached in a JSON file for 24 hours. It then fills the export's JSON
 * template with the serialized table, sends it by PUT or POST, and returns a status-prefixed
 * string. The two static helpers open a new connection on every call. They either load a query's
 * rows into a DataTable or run a parameterized command and return the affected row count. The SQL
 * Server helpers wrap failures in a new exception, while the MySQL helpers let them propagate.
 */
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using SylaVel;
using BE_Stock;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BE_Comprobantes
{

    public class BEIntegracionesAPI
    {
        /// <summary>
        /// Environment whose PH lookups decide, on each call, whether a fresh login is forced and
        /// whether PUT replaces POST.
        /// </summary>
        public Entorno EN;

        // Eventos
        public event SyncOutputEventHandler SyncOutput;
        public delegate void SyncOutputEventHandler(string msg, int tot, int avance);

        public BEIntegracionesAPI(Entorno en)
        {
            EN = en;
        }

        public async Task<string> PostDataAsync(EXPORTACIONES exp, DataTable datos)
        {
            string ret = "";
            // Token stays empty until the cache file or a successful login fills it, and that
            // emptiness decides the branch taken further down.
            APIToken MiToken = new APIToken();
            var resp = "";
            try
            {
                // A new client per call keeps the headers added below from reaching any other
                // request.
                using (var cli = new HttpClient())
                {
                    // CONSIDERACIONES POR SI TIENE QUE LOGINEAR ANTES PARA OBTENER TOKEN
                    // *****************************If the user specified a token process the request must login before*********************************
                    if (!string.IsNullOrEmpty(exp.KEY_HEADER_TOKEN_))
                    {
                        var ArchToken = FuncionesComunes.LOCAL_PATH + "/tk.json"; // LOCAL_PATH NO FUNCIONA EN SERVICIOS
                        if (File.Exists(ArchToken))
                        {
                            resp = File.ReadAllText(ArchToken);
                            JObject myJson = JObject.Parse(resp);
                            DateTime fecha = (DateTime)myJson["Fecha"];
                            // The cached token is reused only while younger than 24 hours: saved
                            // at 08:00, it is still used at 07:59 next day (23.98 h) but replaced
                            // at 08:01 (24.02 h).
                            if (DateTime.Now.Subtract(fecha).TotalHours < 24)
                            {
                                MiToken.Token = myJson["Token"].ToString();
                            }
                        }

                        // A login happens when no usable cached token exists, or when
                        // Setear("LockCurrentTokenToPost") returns true with BOOLE1_ set. In that
                        // forced case a failed login leaves the cached token in place, and the
                        // data is still sent with it.
                        if (string.IsNullOrEmpty(MiToken.Token) ||
                            (EN.PH.Setear("LockCurrentTokenToPost") && EN.PH.BOOLE1_))
                        {
                            // JSON_POST_LOGIN_ is sent verbatim as the login body, and the reply
                            // must carry a top-level Token property.
                            var content = new StringContent(exp.JSON_POST_LOGIN_, Encoding.UTF8, "application/json");
                            var responseLogin = await cli.PostAsync(exp.URL_POST_LOGIN_, content);
                            if (responseLogin.IsSuccessStatusCode)
                            {
                                //Aqui se debe de guardar en archivo txt el token para consumirlo en futuras requests
                                //Si ya esta guardado no se debe de hacer la solicitud de login para tener el token ya que no es el propio token request
                                resp = await responseLogin.Content.ReadAsStringAsync();
                                JObject myJson = JObject.Parse(resp);
                                MiToken.Token = myJson["Token"].ToString();
                                MiToken.Fecha = DateTime.Now;
                                // The saved file holds the serialized token object, which the
                                // cache read above looks up by its Token and Fecha keys.
                                File.WriteAllText(ArchToken, JsonConvert.SerializeObject(MiToken));
                            }
                        }
                    }
                    // DE TODAS MANERAS ES NECESARIO EL TOKEN PARA POSTEAR, O TRANSFERIR
                    if (!string.IsNullOrEmpty(MiToken.Token) || string.IsNullOrEmpty(exp.KEY_HEADER_TOKEN_))
                    {
                        // Camel-case naming is applied to the table's column names, while
                        // ProcessDictionaryKeys = false leaves dictionary keys exactly as written.
                        DefaultContractResolver contractResolver = new DefaultContractResolver
                        {
                            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
                        };
                        var json2 = JsonConvert.SerializeObject(datos,
                            new JsonSerializerSettings { ContractResolver = contractResolver, Formatting = Formatting.Indented });

                        // The whole table replaces the #JSON_DATA# placeholder. For example, a
                        // template {"items": #JSON_DATA#} becomes {"items": [ {row}, {row} ]}. A
                        // template without the placeholder is sent unchanged.
                        var content2 = new StringContent(exp.JSON_MODEL_POST_.Replace("#JSON_DATA#", json2), Encoding.UTF8, "application/json");
                        //Aqui se debe de raizar el token a la API bajo la propiedad Authorization con el valor brindado en la KEY_HEADERS ... Debe ser as? x defecto
                        if (!string.IsNullOrEmpty(exp.KEY_HEADER_TOKEN_) && exp.KEY_HEADER_TOKEN_.Contains("Authorization"))
                        {
                            if (!string.IsNullOrEmpty(exp.KEY_HEADER_TOKEN_))
                            {
                                cli.DefaultRequestHeaders.Authorization =
                                    new AuthenticationHeaderValue("Bearer", MiToken.Token);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(exp.KEY_HEADER_TOKEN_))
                            {
                                cli.DefaultRequestHeaders.Add(exp.KEY_HEADER_TOKEN_, MiToken.Token);
                            }
                        }
                        var response = new HttpResponseMessage();
                        // Setear("PUT") with BOOLE1_ set switches the verb to PUT, and every other
                        // case uses POST to the same URL.
                        if (EN.PH.Setear("PUT") && EN.PH.BOOLE1_)
                        {
                            response = await cli.PutAsync(exp.URL_POST_TABLE_, content2);
                        }
                        else
                        {
                            response = await cli.PostAsync(exp.URL_POST_TABLE_, content2);
                        }

                        // The body is read before the status check, so both outcomes carry the
                        // server's reply, and callers can test the #OK# or #ER# prefix.
                        resp = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            ret = "#OK# - " + resp;
                        }
                        else
                        {
                            ret = "#ER# - " + resp;
                        }
                    }
                    else
                    {
                        ret = "No se pudo realizar login para poder acceder al endpoint";
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller receives an empty string
                // rather than an error.
                FuncionesComunes.WriteLog(e, "FuncionesApi.PostData");
            }

            return ret;
        }
    }

    public static class SQLServerHelper
    {
        /// <summary>
        /// Opens a connection, runs the command and loads the first result set into a new
        /// DataTable. A query returning no rows yields a table with columns but no rows.
        /// </summary>
        public static async Task<DataTable> ExecuteSqlCommandAsync(string sqlCommand, string connectionString)
        {
            DataTable dataTable = new DataTable();
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new System.Data.SqlClient.SqlCommand(sqlCommand, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Load consumes the reader and builds the table's columns from the
                            // result set's schema.
                            dataTable.Load(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, is rethrown with the original
                // exception as InnerException.
                throw new Exception("Error al ejecutar el comando SQL en SQL Server.", ex);
            }
            return dataTable;
        }



        /// <summary>
        /// Runs a non-query with the given named parameters and returns the row count reported by
        /// the server.
        /// </summary>
        public static async Task<int> ExecuteNonQueryAsync(string sqlCommand, string connectionString, Dictionary<string, object> parameters)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new System.Data.SqlClient.SqlCommand(sqlCommand, connection))
                    {
                        // Añadir parámetros al comando SQL
                        foreach (var param in parameters)
                        {
                            // AddWithValue infers each parameter's database type from the runtime
                            // type of its value.
                            command.Parameters.AddWithValue(param.Key, param.Value);
                        }
                        return await command.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner message is repeated in the wrapper's text, and the original exception
                // is kept as InnerException.
                throw new Exception("Error al ejecutar el comando SQL en SQL Server: " + ex.Message, ex);
            }
        }
    }

    public static class MySQLHelper
    {
        /// <summary>
        /// Same flow as the SQL Server version, but exceptions from opening or executing propagate
        /// unwrapped to the caller.
        /// </summary>
        public static async Task<DataTable> ExecuteSqlCommandAsync(string sqlCommand, string connectionString)
        {
            DataTable dataTable = new DataTable();
            using (var connection = new MySql.Data.MySqlClient.MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                using (var command = new MySql.Data.MySqlClient.MySqlCommand(sqlCommand, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        dataTable.Load(reader);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Parameterized non-query for MySQL that returns the affected row count, with errors
        /// reaching the caller unchanged.
        /// </summary>
        public static async Task<int> ExecuteNonQueryAsync(string sqlCommand, string connectionString, Dictionary<string, object> parameters)
        {
            int result = 0; // Inicializar el resultado para asegurarnos de que siempre tenga un valor.

            using (var connection = new MySql.Data.MySqlClient.MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                using (var command = new MySql.Data.MySqlClient.MySqlCommand(sqlCommand, connection))
                {
                    // Añadir parámetros al comando SQL
                    foreach (var param in parameters)
                    {
                        // Keys must match the placeholders used in sqlCommand, and values are
                        // typed by inference as on SQL Server.
                        command.Parameters.AddWithValue(param.Key, param.Value);
                    }
                    result = await command.ExecuteNonQueryAsync();
                }
            }
            return result;
        }
    }
}
