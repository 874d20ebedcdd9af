/*
 * Builds a downloadable report for a user-defined export schema and uploads an export's rows to
 * the external API configured on that schema. ReporteAsync reads the schema and its input
 * parameters through a per-alias database context. It then renders the file with the reporting
 * service, stores it in temporary storage and returns its id. EnviarPostAsync serializes a
 * DataTable into the schema's JSON body template and sends it by POST or PUT, logging in first
 * when a token header is configured.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using System.Data;
using System.Text;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        public async Task<ReporteArchivoDTO> ReporteAsync(int numero, ReporteExportacionRequestDTO request)
        {
            // Any format other than "excel" (case-insensitive), including null, falls back to PDF:
            // "EXCEL" gives excel, "csv" gives pdf.
            string formato = string.Equals(request.Formato, "excel", StringComparison.OrdinalIgnoreCase) ? "excel" : "pdf";
            bool excel = formato == "excel";
            // Success starts true, so the early returns for a missing schema, a system schema or
            // an undesigned report keep it true and only set Mensaje; only the catch sets it
            // false.
            ReporteArchivoDTO result = new ReporteArchivoDTO
            {
                Success = true,
                ContentType = excel
                    ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                    : "application/pdf"
            };

            try
            {
                string? alias = GetAlias();
                string nombreArchivo;
                Dictionary<string, object?> filtros;

                // The context is disposed before rendering, so the report service and temporary
                // storage run without holding this connection open.
                using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
                {
                    var esquema = await db.Exportaciones
                        .AsNoTracking()
                        .Where(e => e.Numero == numero)
                        .Select(e => new { e.Nombre, e.Sistema })
                        .FirstOrDefaultAsync();

                    if (esquema == null)
                    {
                        result.Mensaje = $"La exportación {numero} no existe.";
                        return result;
                    }

                    // Only an explicit true blocks the report; false or null proceeds.
                    if (esquema.Sistema == true)
                    {
                        result.Mensaje = "El reporte de un esquema de sistema se imprime desde su pantalla.";
                        return result;
                    }

                    // A blank name falls back to the number, e.g. export 7 gives "Reporte_7".
                    nombreArchivo = string.IsNullOrWhiteSpace(esquema.Nombre) ? $"Reporte_{numero}" : esquema.Nombre.Trim();

                    filtros = await ObtenerParametrosEntradaAsync(numero, request.Filtros, db);
                }

                // Null filter values become DBNull.Value so they reach the report as database
                // nulls; keys that differ only in case would throw here and end in the catch.
                Dictionary<string, object?> parametrosReporte = filtros.ToDictionary(
                    kv => kv.Key, kv => kv.Value ?? DBNull.Value, StringComparer.OrdinalIgnoreCase);
                // Applied filters without a label are dropped and a null value becomes an empty
                // string; these are display pairs for the printed header, separate from the
                // parameters.
                List<KeyValuePair<string, string>> filtrosAplicados = request.FiltrosAplicados
                    .Where(f => !string.IsNullOrWhiteSpace(f.Etiqueta))
                    .Select(f => new KeyValuePair<string, string>(f.Etiqueta!, f.Valor ?? string.Empty))
                    .ToList();

                byte[] logo = await _reportesSistema.ObtenerLogoAsync();
                var (archivo, paginas) = await _reportes.ImprimirExportacionAsync(alias, numero, formato, parametrosReporte, filtrosAplicados, logo);
                // An empty byte array from the print call means no report design exists yet for
                // this export.
                if (archivo.Length == 0)
                {
                    result.Mensaje = "Para visualizar este reporte, es necesario diseñarlo por primera vez en el Diseñador de Reportes.";
                    return result;
                }

                result.Paginas = paginas;

                // A schema named "Ventas" exported to Excel gives "Ventas.xlsx".
                result.NombreArchivo = nombreArchivo + (excel ? ".xlsx" : ".pdf");
                result.ArchivoId = await _archivosTemporales.GuardarAsync(alias, archivo, result.ContentType, result.NombreArchivo);

                return result;
            }
            catch (Exception ex)
            {
                // The exception message is also appended to Mensaje, so the caller sees the cause.
                MyLogger.logger.Error(ex, $"Error en ReporteAsync(num={numero}, formato={formato})");
                result.Success = false;
                result.Mensaje = "No se pudo generar el reporte: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Sube a la API externa configurada en el esquema los datos de la exportación.
        /// </summary>
        private async Task<AccionFilasResponseDTO> EnviarPostAsync(int numero, string? alias, DataTable datos)
        {
            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            var api = await db.Exportaciones.AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => new { e.Url_Post_Login, e.Json_Post_Login, e.Json_Model_Post, e.Url_Post_Table, e.Key_Header_Token })
                .FirstOrDefaultAsync();

            if (api == null)
                return new AccionFilasResponseDTO { ErrorMessage = $"La exportación {numero} no existe." };

            // Without both a target URL and a body template there is nothing to send.
            if (!HayTexto(api.Url_Post_Table) || !HayTexto(api.Json_Model_Post))
                return new AccionFilasResponseDTO { ErrorMessage = "El esquema no tiene configurada la subida a una API." };

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfig.GetParametrosAsync(alias);
            HttpClient client = _httpClientFactory.CreateClient();

            // Key_Header_Token holds the header name; when it is empty, login is skipped and no
            // auth header is added.
            string token = (api.Key_Header_Token ?? string.Empty).Trim();
            string? valor = null;
            if (token.Length > 0)
            {
                // A failed login returns Success true with the text in Resultado, not in
                // ErrorMessage.
                valor = await TokenApiExternaAsync(client, alias, api.Url_Post_Login, api.Json_Post_Login, ParametroActivo(parametros, "SIN-TOKEN"));
                if (string.IsNullOrEmpty(valor))
                    return new AccionFilasResponseDTO { Success = true, Resultado = "Login invalido." };
            }

            JsonSerializerSettings config = new JsonSerializerSettings();
            // Newtonsoft writes the DataTable as an array with one object per row; the camel-case
            // strategy applies to resolved names, while dictionary keys stay unchanged.
            config.ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } };
            config.Formatting = Formatting.Indented;
            string jsonData = JsonConvert.SerializeObject(datos, config);

            using HttpRequestMessage post = new HttpRequestMessage(
                ParametroActivo(parametros, "USA-PUT") ? HttpMethod.Put : HttpMethod.Post,
                api.Url_Post_Table);
            // Every "[DATA]" marker in the template is replaced by the rows array, e.g.
            // {"items":[DATA]} becomes {"items":[{...},{...}]}.
            post.Content = new StringContent(api.Json_Model_Post.Replace("[DATA]", jsonData), Encoding.UTF8, "application/json");

            if (token.Length > 0)
            {
                // A header name containing "Bearer" is used as the Authorization scheme with the
                // token as its parameter; any other name becomes a custom header added without
                // validation.
                if (token.Contains("Bearer"))
                    post.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(token, valor);
                else
                    post.Headers.TryAddWithoutValidation(token, valor);
            }

            using HttpResponseMessage respuesta = await client.SendAsync(post);
            // The body is read whatever the status; the status only picks the prefix, and Success
            // stays true even for HTTP errors.
            string contenido = await respuesta.Content.ReadAsStringAsync();

            return new AccionFilasResponseDTO
            {
                Success = true,
                Resultado = (respuesta.IsSuccessStatusCode ? "Subido con exito: \n\r" : "Error al subir: \n\r") + contenido
            };
        }
    }
}
