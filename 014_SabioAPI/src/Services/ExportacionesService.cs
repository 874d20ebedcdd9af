/*
 * Builds one downloadable text or CSV file from an export definition stored in the company
 * database named by the caller's "Alias" claim. GenerarExportacionCombinadaAsync reads the export
 * header and its distinct detail rows. For each detail it runs the detail's SQL with the asiento
 * value, loads the output columns (salidas) and turns the rows into one string through GetCsv or
 * GetTxt. Those strings pile up in a shared list in detail order. CombinarArchivosAsync then
 * encodes them one after another behind a single preamble, while PadL, PadR and the masks from the
 * salidas shape each field.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Servicio que gestiona las operaciones relacionadas con Exportaciones.
/// </summary>
public partial class ExportacionesService : IExportacionesService
{
    /// <summary>
    /// Gives access to the current request's user; its "Alias" claim, lowercased, names the company
    /// whose database each method opens.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Creates a database context for a company alias; each public method creates and disposes its
    /// own context.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    /// <summary>
    /// Row terminator written after the header and after every data row in both output formats, so
    /// each generated string ends with CRLF and concatenated files stay on separate lines.
    /// </summary>
    private const string FinDeLinea = "\r\n";

    /// <summary>
    /// Puede recibir en los argumentos la dependencia necesaria.
    /// </summary>
    public ExportacionesService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
    }

    /// <summary>
    /// Obtiene una exportacion por numero. Retorna el primero que encuentre.
    /// </summary>
    /// <param name="nroExportacion">Es un string por como se recibe el dato desde el ExportacionesController/exportacionesFunction</param>
    public async Task<ExportacionResponse> ObtenerExportacionPorNroAsync(string nroExportacion)
    {
        try
        {
            // Without an HTTP context or an "Alias" claim this is null or empty, and the method
            // returns an empty response whose NUMERO is 0, which the combiner treats as not found.
            string? empresa = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerEstadosAsync");
                return new ExportacionResponse();
            }

            int numero;
            // Surrounding spaces are ignored when parsing; text that is not an integer, such as
            // "12a", yields an empty response instead of throwing.
            if (!int.TryParse(nroExportacion.Trim(), out numero))
            {
                return new ExportacionResponse();
            }

            // The context belongs to this call alone and is disposed when the method returns.
            using var db = _sabioDbContextFactory.CreateDbContext(empresa);

            // Only four header values are projected; the boolean combination flag becomes a short,
            // 1 for true and 0 for false or null, which GenerarExportacionCombinadaAsync compares
            // against 0.
            var exportacion = await db.Exportaciones
                .AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => new ExportacionResponse
                {
                    NUMERO = e.Numero,
                    NOMBRE = e.Nombre,
                    DESCRI = e.Descri,
                    COMBEXP = (short)(e.Combexp == true ? 1 : 0)
                })
                .FirstOrDefaultAsync();

            return (exportacion != null && exportacion.NUMERO.ToString() == nroExportacion) ? exportacion : null!;
        }
        catch (Exception ex)
        {
            // Any exception is logged and replaced by an empty response, so callers never see it
            // thrown from here.
            MyLogger.logger.Error(ex, "Error en ObtenerExportacionPorNroAsync");
        }

        return new ExportacionResponse();
    }

    /// <summary>
    /// Genera todos los archivos de una exportación en un único archivo combinado,
    /// devolviéndolo como contenido descargable.
    /// </summary>
    /// <param name="nroExportacion">Numero de la exportación.</param>
    /// <param name="asiento">Parámetro enviado por el cliente. Se enlaza mediante un parámetro ADO.NET nombrado, nunca queda en el texto del SQL.</param>
    public async Task<ExportacionCombinadaResponse> GenerarExportacionCombinadaAsync(int nroExportacion, int asiento)
    {
        try
        {
            // Same alias lookup as the other methods; a request without the claim ends here with
            // an error response before any database is opened.
            string? empresa = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa en GenerarExportacionCombinadaAsync");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "No se pudo identificar la empresa." };
            }

            // This context supplies the one connection shared by every detail query in the loop
            // below, and it is disposed when the method ends.
            using var db = _sabioDbContextFactory.CreateDbContext(empresa);
            // The connection is not opened here; EjecutarSqlArchivoAsync opens it when it is
            // closed and closes it again after each query.
            DbConnection connection = db.Database.GetDbConnection();

            // Un mismo numero de exportación puede tener archivos repetidos en DETEXPORTACIONES;
            // solo se combinan una vez cada uno.
            List<ArchivoExportacion>? detalles = (await db.Detexportaciones
                .AsNoTracking()
                .Where(d => d.Numexp == nroExportacion)
                .Select(d => new { d.Numero, d.Archiv })
                .Distinct()
                .OrderBy(d => d.Numero)
                .ThenBy(d => d.Archiv)
                .ToListAsync())
                .Select(d => new ArchivoExportacion { NUMERO = d.Numero, ARCHIV = d.Archiv })
                .ToList();
            if (detalles == null)
            {
                MyLogger.logger.Error($"No se encontró ningun archivo para importar para la exportación: {nroExportacion}");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"No se encontró la exportación {nroExportacion}." };
            }

            // The header is read through ObtenerExportacionPorNroAsync, which opens its own
            // context for the same alias; its NUMERO is 0 when nothing matched or an error
            // occurred.
            ExportacionResponse nExportacion = await ObtenerExportacionPorNroAsync(nroExportacion.ToString());

            // The encoding name is read on its own and normalized; when the result is null, GetCsv
            // falls back to UTF-8 and GetTxt to ASCII, and the combining step below uses the same
            // defaults.
            string? codifi = await db.Exportaciones.AsNoTracking().Where(e => e.Numero == nroExportacion).Select(e => e.Codifi).FirstOrDefaultAsync();
            string? codificacion = CodificacionesDeTexto.Normalizar(codifi);

            // Checked after the details are loaded, so an export with no header row still fails
            // here with the not-found message.
            if (nExportacion == null || nExportacion.NUMERO == 0)
            {
                MyLogger.logger.Error($"No se encontró la exportación: {nroExportacion}");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"No se encontró la exportación {nroExportacion}." };
            }
            // COMBEXP is 1 only when the export's combination flag is true; any other value stops
            // the method before any detail SQL runs.
            if (nExportacion.COMBEXP == 0)
            {
                MyLogger.logger.Error($"La exportación {nroExportacion} no está configurada para combinación");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "La exportación no está configurada para combinación." };
            }

            // Holds the type of the most recently processed detail; after the loop it picks the
            // extension, the default encoding and the content type of the whole result. It stays
            // -1 only when there are no details, a case the empty-list check after the loop
            // handles.
            int nroTipo = -1;
            bool res = false;

            // Each generated file is added here as one whole string, in the order of the detail
            // list, which is by NUMERO and then ARCHIV.
            List<string> archivos = new List<string>();
            foreach (ArchivoExportacion archivo in detalles)
            {
                // Reloads the detail by its own number to get its SQL, type, separator and header
                // flag; the first match supplies all of them below.
                var detalle = await ObtenerDetalleExportacionAsync(detExportacionId: archivo.NUMERO);
                // ObtenerDetalleExportacionAsync also returns an empty list on errors, so a failed
                // lookup and a missing row end the same way.
                if (detalle.Count == 0)
                {
                    MyLogger.logger.Error($"No se encontró el detalle de la exportación: {nroExportacion}, archivo: {archivo.ARCHIV}");
                    return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"No se encontró el detalle de la exportación {nroExportacion}, archivo: {archivo.ARCHIV}." };
                }

                // TIPO is cast to TiposDeArchivo in the switch below; a value matching neither
                // TxtAnchoFijo nor Csv aborts the whole combination.
                nroTipo = detalle.First().TIPO;

                // asiento is bound as a parameter only when the SQL text refers to it; an empty
                // result aborts the whole export rather than skipping this file.
                DataTable datos = await EjecutarSqlArchivoAsync(connection, detalle.First().SQL, asiento);
                if (datos.Rows.Count == 0)
                {
                    MyLogger.logger.Error($"No se encontraron datos para la exportación: {nroExportacion}, archivo: {archivo.ARCHIV}");
                    return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"No se encontraron datos para la exportación {nroExportacion}, archivo: {archivo.ARCHIV}." };
                }

                // Salidas come ordered by ORDEN and then NUMERO, and that order fixes the column
                // order in both output formats.
                DataTable salidas = await SalidasAsync(db, detalle.First().NUMERO);
                if (salidas.Rows.Count == 0)
                {
                    MyLogger.logger.Error($"No se encontraron salidas de exportación para el detalle de exportación: {detalle.First().NUMERO}");
                    return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"No se encontraron salidas de exportación para el detalle de exportación: {detalle.First().NUMERO}." };
                }

                // Al ser los tipos Campo = nombre del campo en archivo De, Nombre = nombre del campo en salida
                string[] campos = new string[salidas.Rows.Count];
                // campos and nombres are parallel arrays: position i holds the source column read
                // from the query result and the header name written for it.
                string[] nombres = new string[salidas.Rows.Count];
                int i = 0;
                foreach (DataRow item in salidas.Rows)
                {
                    campos.SetValue(item["CAMPO"], i);
                    nombres.SetValue(item["NOMBRE"], i);
                    i++;
                }

                DataView view = new DataView(datos);
                // Keeps only the columns named in campos, in that order, and keeps duplicate rows
                // because distinct is false; a CAMPO missing from the query result makes ToTable
                // throw, and the outer catch turns that into an error response.
                DataTable selected = view.ToTable(false, campos);

                switch ((TiposDeArchivo)nroTipo)
                {
                    case TiposDeArchivo.TxtAnchoFijo:
                        string txt = detalle.First().ARCHIV;
                        // GetTxt reads field names from the CAMPO column of salidas and widths
                        // from DESDE and HASTA; when the export has no encoding, null is passed
                        // and GetTxt uses ASCII.
                        res = GetTxt(ref archivos, Comunes.FuncionesComunes.LOCAL_PATH, txt, selected, salidas, null, codificacion == null ? (Encoding?)null : ExportacionCodificacion.De(codificacion));

                        if (!res)
                        {
                            MyLogger.logger.Error("Hubo un error al exportar el archivo " + txt);
                            return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "Hubo un error al exportar el archivo " + txt + "." };
                        }
                        break;

                    case TiposDeArchivo.Csv:
                        string csv = detalle.First().ARCHIV;
                        // The extension check is a substring test, so any name already containing
                        // ".csv" somewhere is left as it is.
                        if (!csv.Contains(".csv"))
                        {
                            csv += ".csv";
                        }

                        // The header row is written only when SINCAB is 0, that is, when the
                        // detail's no-header flag is false or null; a missing separator arrives as
                        // empty text.
                        res = GetCsv(
                                ref archivos,
                                Comunes.FuncionesComunes.LOCAL_PATH,
                                csv,
                                selected,
                                campos, nombres,
                                detalle.First()?.SEPARA ?? string.Empty,
                                detalle.First()?.SINCAB == 0,
                                salidas,
                                codificacion == null ? (Encoding?)null : ExportacionCodificacion.De(codificacion));

                        if (!res)
                        {
                            MyLogger.logger.Error("Hubo un error al exportar el archivo " + csv);
                            return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "Hubo un error al exportar el archivo " + csv + "." };
                        }
                        break;

                    default:
                        MyLogger.logger.Error($"Los archivos deben ser de tipo texto o CSV para poder ser combinados. Tipo encontrado: {nroTipo}");
                        return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "Los archivos deben ser de tipo texto o CSV para poder ser combinados." };
                }
            }

            // Reached only when the detail list was empty, because each loop pass either adds a
            // string or returns an error.
            if (archivos.Count == 0)
            {
                MyLogger.logger.Error("No se generó ningún archivo");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "No se generó ningún archivo." };
            }

            string fileName = string.Empty;
            byte[] contenido = [];
            // A blank export name is replaced by a generated one; for example, export 7 becomes
            // "Exportacion_7".
            string nombreExportacion = !string.IsNullOrWhiteSpace(nExportacion.NOMBRE) ? nExportacion.NOMBRE : $"Exportacion_{nroExportacion}";

            // Extension and default encoding follow the last detail's type; for CSV, "UTF-8" is
            // used when the export has no encoding, matching GetCsv's own default.
            if (nroTipo == (int)TiposDeArchivo.Csv)
            {
                // Adds ".csv" unless the name already contains it, so "ventas" becomes
                // "ventas.csv".
                fileName = nombreExportacion + (nombreExportacion.Contains(".csv") ? "" : ".csv");
                contenido = await CombinarArchivosAsync(archivos, codificacion ?? "UTF-8");
            }

            if (nroTipo == (int)TiposDeArchivo.TxtAnchoFijo)
            {
                fileName = nombreExportacion + (nombreExportacion.Contains(".txt") ? "" : ".txt");
                // ASCII is the fallback here, matching the default GetTxt used when it built each
                // string.
                contenido = await CombinarArchivosAsync(archivos, codificacion ?? "ASCII");
            }

            if (nroTipo != (int)TiposDeArchivo.Csv && nroTipo != (int)TiposDeArchivo.TxtAnchoFijo)
            {
                MyLogger.logger.Error($"Tipo de archivo no soportado para combinación: {nroTipo}");
                return new ExportacionCombinadaResponse { Success = false, ErrorMessage = "Tipo de archivo no soportado para combinación." };
            }

            // The content type follows the same last-detail type; anything that is not CSV is sent
            // as plain text.
            return new ExportacionCombinadaResponse
            {
                Success = true,
                FileName = fileName,
                Content = contenido,
                ContentType = nroTipo == (int)TiposDeArchivo.Csv ? "text/csv" : "text/plain"
            };
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including database or column projection failures, becomes
            // a failed response carrying the exception message.
            MyLogger.logger.Error(ex, "Error en GenerarExportacionCombinadaAsync");
            return new ExportacionCombinadaResponse { Success = false, ErrorMessage = $"Error al generar la exportación: {ex.Message}" };
        }
    }

    /// <summary>
    /// Obtiene el detalle de una exportación por numero. Retorna la entidad completa para manejar
    /// y usar la SQL del detalle sin repetir consultas.
    /// </summary>
    /// <param name="nroExportacion">Numero de la exportación; 0 no filtra por exportación.</param>
    /// <param name="detExportacionId">Numero del detalle; 0 no filtra por detalle.</param>
    public async Task<List<DetalleExportacionResponse>> ObtenerDetalleExportacionAsync(int nroExportacion = 0, int detExportacionId = 0)
    {
        try
        {
            string? empresa = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerDetalleExportacionAsync");
                // An empty list lets callers test Count instead of checking for null.
                return [];
            }

            using var db = _sabioDbContextFactory.CreateDbContext(empresa);

            IQueryable<DetexportacionesModel> query = db.Detexportaciones.AsNoTracking().AsQueryable();

            // Zero or negative numbers add no filter, so a call with both defaults returns every
            // detail row of the company.
            if (detExportacionId > 0)
                query = query.Where(d => d.Numero == detExportacionId);
            if (nroExportacion > 0)
                query = query.Where(d => d.Numexp == nroExportacion);

            // Null SQL and separator become empty strings, and the no-header flag becomes 1 only
            // when true, which the CSV path tests with SINCAB == 0.
            var detalles = await query
                .Select(d => new DetalleExportacionResponse
                {
                    NUMERO = d.Numero,
                    NUMEXP = d.Numexp,
                    NOMBRE = d.Nombre,
                    ARCHIV = d.Archiv,
                    TIPO = d.Tipo,
                    SQL = d.Sql ?? string.Empty,
                    SEPARA = d.Separa ?? string.Empty,
                    SINCAB = (short)(d.Sincab == true ? 1 : 0)
                })
                .ToListAsync();


            return detalles;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as an empty list, which callers cannot tell apart
            // from no matches.
            MyLogger.logger.Error(ex, "Error en ObtenerDetalleExportacionAsync");
        }

        return [];
    }

    /// <summary>
    /// Contiene el esqueleto de toda la funcionalidad de exportación
    /// </summary>
    /// <param name="archivos">Lista a la que se agrega el contenido generado</param>
    /// <param name="path">Ruta del archivo; el contenido queda en memoria</param>
    /// <param name="filename">Nombre del archivo final</param>
    /// <param name="values">Tabla con los datos origen</param>
    /// <param name="field_names">Recibe un array de strings con los nombres de los campos a exportar CAMPO</param>
    /// <param name="column_names">Recibe un array de strings con los nombres a utilizar para los encabezados de columnas</param>
    /// <param name="separator">El separador a utilizar entre campos. No se utiliza (mediante parámetro) en exportaciones de campo fijo (TXT).</param>
    /// <param name="useHeadColumn">Indica si se creará con encabezados de columna o no</param>
    public bool GetCsv(ref List<string> archivos, string path, string filename, DataTable values, string[] field_names = null!, string[] column_names = null!, string separator = ",", bool useHeadColumn = true, DataTable? salidas = null, Encoding? salida = null)
    {
        // Becomes true only after the whole text is built and added to archivos; any exception
        // leaves it false and adds nothing.
        bool ret = false;
        try
        {
            Dictionary<string, string>? props = null;

            StringBuilder csv = new StringBuilder();
            // Reused for every row, with each row overwriting every position before the join, so
            // field_names must be non-null and its length sets the column count.
            string[] fields = new string[field_names.Length];
            // With a header, the column names are written as they are, joined by the separator;
            // the combined export always passes the salida names here.
            if (useHeadColumn)
            {
                if (column_names == null)
                {
                    // Without column names, the header comes from the public properties and fields
                    // of the first row object, read through GetPropiedades; this needs at least
                    // one row.
                    props = GetPropiedades(values.Rows[0]);
                    csv.Append(string.Join(separator, props.Values)).Append(FinDeLinea);
                }
                else
                {
                    csv.Append(string.Join(separator, column_names)).Append(FinDeLinea);
                }
            }

            int i = 1;
            foreach (DataRow item in values.Rows)
            {
                for (int field_num = 0; field_num < field_names.Length; field_num++)
                {
                    double dbl;
                    int rank = 0;
                    // Text form of the value, used as the fallback output and, for dates, as the
                    // text that is parsed again.
                    string stringData = item[field_names[field_num]].ToString();
                    string mask = "";
                    bool isNumeric = false;

                    // FORMAT is either "flag|mask" or a bare mask; a first part equal to "s" asks
                    // for points to be removed after formatting, so "s|{0:0.00}" gives isNumeric
                    // true and mask "{0:0.00}".
                    if (salidas != null)
                    {
                        if (salidas.Rows.Count > 1)
                        {
                            // The salida for this field is found by filtering on CAMPO, and the
                            // first match supplies the format.
                            var row = salidas.Select("CAMPO='" + field_names[field_num] + "'").FirstOrDefault();
                            if (row != null)
                            {
                                string ofm = FuncionesComunes.NNString(row["FORMAT"].ToString());
                                if (!string.IsNullOrEmpty(ofm))
                                {
                                    string[] formats = ofm.Split('|');
                                    if (formats.Length > 1)
                                    {
                                        isNumeric = FuncionesComunes.NNString(formats[0]) == "s";
                                        mask = FuncionesComunes.NNString(formats[1]);
                                    }
                                    else
                                    {
                                        mask = ofm;
                                    }
                                }
                            }
                        }
                    }

                    // Branches on the runtime type of the stored value, since the DataTable
                    // columns are typed object.
                    Type dataType = item[field_names[field_num]].GetType();
                    switch (dataType)
                    {
                        case var t when t == typeof(DateTime):
                            // The value is parsed again from its text; if parsing fails, myDate
                            // stays DateTime.MinValue. With no mask, the date is written as
                            // two-digit day, two-digit month and four-digit year separated by
                            // slashes.
                            DateTime.TryParse(stringData, out DateTime myDate);
                            if (string.IsNullOrEmpty(mask))
                            {
                                mask = "dd/MM/yyyy";
                            }

                            fields[field_num] = myDate.ToString(mask);
                            break;
                        case var t when t == typeof(double):
                            if (!string.IsNullOrEmpty(mask))
                            {
                                dbl = (double)item[field_names[field_num]];
                                // The mask serves as a composite format string with the value as
                                // argument 0, using invariant culture after any comma becomes a
                                // point; "{0:0.00}" with 12.5 gives "12.50", and the "s" flag then
                                // removes the point, giving "1250".
                                fields[field_num] = string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), dbl);
                                if (isNumeric)
                                {
                                    fields[field_num] = fields[field_num].Replace(".", "");
                                }
                            }
                            else
                            {
                                fields[field_num] = stringData;
                            }
                            break;
                        case var t when t == typeof(decimal):
                            if (!string.IsNullOrEmpty(mask))
                            {
                                decimal dec = (decimal)item[field_names[field_num]];
                                fields[field_num] = string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), dec);
                                if (isNumeric)
                                {
                                    fields[field_num] = fields[field_num].Replace(".", "");
                                }

                                // For decimals, a comma in the mask also turns the formatted point
                                // back into a comma: "{0:0,00}" is used as "{0:0.00}", so 12.5
                                // gives "12.50" and is written as "12,50".
                                if (mask.Contains(","))
                                {
                                    fields[field_num] = fields[field_num].Replace(".", ",");
                                }
                            }
                            else
                            {
                                fields[field_num] = stringData;
                            }
                            break;
                        default:
                            // Non-null values are written through their text; DBNull gives empty
                            // text.
                            object? value = item[field_names[field_num]];
                            if (value != null && value != DBNull.Value)
                            {
                                stringData = value.ToString()!;
                            }

                            if (!string.IsNullOrEmpty(mask))
                            {
                                // A text value with a mask is formatted only when it parses as an
                                // invariant-culture number; any other text is written unchanged.
                                bool esNumero = double.TryParse(stringData, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dbl);
                                if (esNumero)
                                {
                                    fields[field_num] = string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), dbl);
                                    if (isNumeric)
                                    {
                                        fields[field_num] = fields[field_num].Replace(".", "");
                                    }
                                }
                                else
                                {
                                    fields[field_num] = stringData;
                                }
                            }
                            else
                            {
                                // Si no viene formato y contiene CSV, lo intentamos reemplazar
                                stringData = stringData.Replace(separator, " ");
                                // Carriage returns and line feeds are also blanked, so a value
                                // cannot break the CRLF row structure.
                                stringData = stringData.Replace("\r", " ");
                                stringData = stringData.Replace("\n", " ");
                                fields[field_num] = stringData;
                            }
                            break;
                    }
                }

                // Each row is its fields joined by the separator and ended with CRLF, with no
                // quoting, so a separator inside a masked value is written as it is.
                csv.Append(string.Join(separator, fields)).Append(FinDeLinea);
                i++;
            }

            // Encoding and then decoding with the target encoding replaces characters it cannot
            // represent, so the stored string already matches what CombinarArchivosAsync will
            // write; with UTF-8, ordinary text passes through unchanged.
            Encoding enc = salida ?? Encoding.UTF8;
            var bytes = enc.GetBytes(csv.ToString());
            archivos.Add(enc.GetString(bytes));
            ret = true;
        }
        catch (Exception ex)
        {
            // Failure is logged and reported only through the return value; archivos keeps
            // whatever earlier calls added.
            ret = false;
            MyLogger.logger.Error(ex, "Error al exportar archivo de texto.");
        }
        return ret;
    }

    /// <summary>
    /// Verifica que un texto sea numérico.
    /// Evalúa si la cadena puede convertirse en un número usando la cultura actual o la invariante.
    /// </summary>
    private static bool EsNumerico(string texto)
    {
        // Success in either culture is enough; with NumberStyles.Any, signs, currency symbols,
        // thousands separators and surrounding spaces are accepted too.
        return double.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out _) ||
               double.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Builds one fixed-width text from values: for each data row, every salida row adds one field
    /// whose width is HASTA - DESDE + 1, and the fields are joined with no separator and ended with
    /// CRLF. The text is added to archivos and true is returned; any exception is logged and false
    /// is returned.
    /// </summary>
    internal bool GetTxt(ref List<string> archivos, string path, string filename, DataTable values, DataTable salidas, string[] field_names = null!, Encoding? salida = null)
    {
        bool ret = false;

        try
        {
            StringBuilder csv = new StringBuilder();

            foreach (DataRow item in values.Rows)
            {
                string strCampo = "";

                foreach (DataRow item2 in salidas.Rows)
                {
                    double dbl = 0;
                    decimal dec = new decimal();
                    int rank = 0;
                    // The value's text in the current culture; it becomes the padded output
                    // whenever no mask applies.
                    string sCampo = item[item2["CAMPO"].ToString()].ToString();
                    // Width comes from inclusive positions, so DESDE 1 and HASTA 10 give 10
                    // characters; both values are converted through NNInt32.
                    int nLongCampo = FuncionesComunes.NNInt32(item2["HASTA"].ToString()) - FuncionesComunes.NNInt32(item2["DESDE"].ToString()) + 1; // Archivo de salida.

                    bool sinPuntoDecimal = false;
                    // Same "flag|mask" convention as GetCsv: "s|{0:0.00}" sets sinPuntoDecimal and
                    // leaves "{0:0.00}" as the mask, while a format without "|" is used whole.
                    string mask = FuncionesComunes.NNString(item2["FORMAT"].ToString());
                    if (!string.IsNullOrEmpty(mask))
                    {
                        var formats = mask.Split('|');
                        if (formats.Length > 1)
                        {
                            sinPuntoDecimal = FuncionesComunes.NNString(formats[0]) == "s";
                            mask = FuncionesComunes.NNString(formats[1]);
                        }
                        else
                        {
                            mask = FuncionesComunes.NNString(item2["FORMAT"].ToString());
                        }
                    }

                    Type dataType = item[item2["CAMPO"].ToString()].GetType();
                    switch (dataType)
                    {
                        case var t when t == typeof(DateTime):
                            // Dates are formatted with the FORMAT column exactly as stored and
                            // padded on the right with spaces to the width.
                            DateTime myDate = (DateTime)item[item2["CAMPO"].ToString()];
                            strCampo += PadR(myDate.ToString(item2["FORMAT"].ToString()), nLongCampo);
                            break;
                        case var t when t == typeof(double):
                            dbl = (double)item[item2["CAMPO"].ToString()];
                            string fieldDbl;
                            if (!string.IsNullOrEmpty(mask))
                            {
                                // When the point will be removed, the width grows by one first, so
                                // the field still ends at the configured width: width 8,
                                // "{0:0.00}" and 12.5 give "12.50", padded to "000012.50" and
                                // written as "00001250".
                                if (sinPuntoDecimal && mask.Contains("."))
                                {
                                    nLongCampo++;
                                }

                                // PadL cuts a value longer than the width by keeping its leftmost
                                // characters, so an overflowing number loses digits on the right.
                                fieldDbl = PadL(string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), dbl), nLongCampo, "0");
                                if (sinPuntoDecimal)
                                {
                                    fieldDbl = fieldDbl.Replace(".", "");
                                }
                            }
                            else
                            {
                                fieldDbl = PadL(sCampo, nLongCampo, "0");
                            }

                            strCampo += fieldDbl;
                            break;
                        case var t when t == typeof(decimal):
                            dec = (decimal)item[item2["CAMPO"].ToString()];
                            string fieldDec;
                            if (!string.IsNullOrEmpty(mask))
                            {
                                if (sinPuntoDecimal && mask.Contains("."))
                                {
                                    nLongCampo++;
                                }

                                fieldDec = PadL(string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), dec), nLongCampo, "0");
                                // For decimals, a comma in the mask turns the formatted point into
                                // a comma; that happens before the point removal, so the comma is
                                // kept even when sinPuntoDecimal is set.
                                if (mask.Contains(","))
                                {
                                    fieldDec = fieldDec.Replace(".", ",");
                                }

                                if (sinPuntoDecimal)
                                {
                                    fieldDec = fieldDec.Replace(".", "");
                                }
                            }
                            else
                            {
                                fieldDec = PadL(sCampo, nLongCampo, "0");
                            }

                            strCampo += fieldDec;
                            break;
                        case var t when t == typeof(int):
                            // Integers are handled through their text; a parse failure leaves rank
                            // at 0.
                            int.TryParse(sCampo, out rank);
                            string fieldInt;
                            if (!string.IsNullOrEmpty(mask) && rank.ToString().Contains("."))
                            {
                                if (sinPuntoDecimal && mask.Contains("."))
                                {
                                    nLongCampo++;
                                }

                                fieldInt = PadL(string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), rank), nLongCampo, "0");
                                if (sinPuntoDecimal)
                                {
                                    fieldInt = fieldInt.Replace(".", "");
                                }
                            }
                            else
                            {
                                // Integers are zero-padded on the left to the width, so 42 in a
                                // width of 5 gives "00042".
                                fieldInt = PadL(sCampo, nLongCampo, "0");
                            }

                            strCampo += fieldInt;
                            break;
                        default:
                            // CUIT con formato 00-00000000-0: se completa a la derecha como texto.
                            if (System.Text.RegularExpressions.Regex.IsMatch(sCampo, @"^\d{2}-\d{8}-\d$"))
                            {
                                // A value in the 13-character hyphenated format keeps its hyphens
                                // and gets trailing spaces up to the width.
                                strCampo += PadR(sCampo, nLongCampo);
                            }
                            else if (EsNumerico(sCampo))
                            {
                                // Numérico que no es dato de tipo numérico (venía como cadena):
                                // mismo formateo con máscara numérica que el case double.
                                string fieldNum;
                                // Numbers that arrive as text are zero-padded on the left, and the
                                // width grows by one only when both the value and the mask contain
                                // a point.
                                if (!string.IsNullOrEmpty(mask))
                                {
                                    if (sinPuntoDecimal && sCampo.Contains(".") && mask.Contains("."))
                                    {
                                        nLongCampo++;
                                    }

                                    fieldNum = PadL(string.Format(System.Globalization.CultureInfo.InvariantCulture, mask.Replace(",", "."), sCampo), nLongCampo, "0");
                                    if (sinPuntoDecimal)
                                    {
                                        fieldNum = fieldNum.Replace(".", "");
                                    }
                                }
                                else
                                {
                                    // Without a mask, "-7" in a width of 4 is padded to "00-7",
                                    // and PadL then moves the sign to the front, giving "-007".
                                    fieldNum = PadL(sCampo, nLongCampo, "0");
                                }

                                strCampo += fieldNum;
                            }
                            else
                            {
                                // Any other text is padded on the right with spaces and cut at the
                                // width.
                                strCampo += PadR(sCampo, nLongCampo);
                            }
                            break;
                    }
                }
                // Each record is its fields laid end to end, in salida order, followed by CRLF.
                csv.Append(strCampo).Append(FinDeLinea);
            }

            // ASCII is the default, so without a configured encoding, non-ASCII characters such as
            // accented letters become '?' in the stored text after the round trip below.
            Encoding enc = salida ?? Encoding.ASCII;

            var bytes = enc.GetBytes(csv.ToString());
            archivos.Add(enc.GetString(bytes));
            ret = true;
        }
        catch (Exception ex)
        {
            ret = false;
            MyLogger.logger.Error(ex, "Error al exportar archivo de texto.");
        }
        return ret;
    }

    /// <summary>
    /// Inspecciona los miembros públicos de un objeto y devuelve sus valores como texto.
    /// Trabaja con propiedades y campos. Si el valor de algún miembro es null devuelve cadena vacía.
    /// No traza métodos ni eventos; solo estado observable.
    /// </summary>
    private static Dictionary<string, string> GetPropiedades(object o)
    {
        // Keys are member names from GetMembers, which returns public members; values come from
        // ToString, with empty text when the value is null or reading it throws.
        Dictionary<string, string> props = [];
        foreach (System.Reflection.MemberInfo member in o.GetType().GetMembers())
        {
            if (member.MemberType == System.Reflection.MemberTypes.Property)
            {
                if (member is System.Reflection.PropertyInfo pi)
                {
                    try
                    {
                        props.Add(pi.Name, pi.GetValue(o, null)?.ToString() ?? string.Empty);
                    }
                    catch (Exception)
                    {
                        props.Add(pi.Name, string.Empty);
                    }
                }
            }
            else if (member.MemberType == System.Reflection.MemberTypes.Field)
            {
                if (member is System.Reflection.FieldInfo fi)
                {
                    try
                    {
                        props.Add(fi.Name, fi.GetValue(o)?.ToString() ?? string.Empty);
                    }
                    catch (Exception)
                    {
                        props.Add(fi.Name, string.Empty);
                    }
                }
            }
        }

        return props;
    }

    /// <summary>
    /// Longitud Izquierda
    /// </summary>
    private static string PadL(string cStrIn, int nLargo, string cStrFill = " ")
    {
        bool isNum;
        double dbl;

        // Whether the input is a number is decided before truncation, using the current culture.
        isNum = double.TryParse(cStrIn, out dbl);
        if (cStrIn.Length > nLargo)
            cStrIn = cStrIn.Substring(0, nLargo); // si excede largo caracteres, lo corta

        // Pads on the left up to nLargo, so "12" with width 5 and fill "0" gives "00012".
        if (cStrIn.Length < nLargo)
            for (int i = nLargo - cStrIn.Length, j = 0; j < i; j++)
                cStrIn = cStrFill + cStrIn;

        // Zero padding can leave a minus sign inside the field, as in "00-7"; for numeric input
        // the sign is replaced by a zero and put in the first position, giving "-007" and keeping
        // the length.
        if (isNum && cStrIn.IndexOf("-") > 0)
        {
            cStrIn = cStrIn.Replace("-", "0");
            cStrIn = "-" + cStrIn.Substring(1, cStrIn.Length - 1);
        }

        return cStrIn;
    }

    /// <summary>
    /// Counterpart of PadL for text: it cuts to nLargo, keeping the leftmost characters, and fills
    /// on the right, so "AB" with width 4 gives "AB" plus two spaces.
    /// </summary>
    private static string PadR(string cStrIn, int nLargo, string cStrFill = " ")
    {
        if (cStrIn.Length > nLargo)
            cStrIn = cStrIn.Substring(0, nLargo); // si excede largo caracteres, lo corta

        if (cStrIn.Length < nLargo)
            for (int i = nLargo - cStrIn.Length, j = 0; j < i; j++)
                cStrIn = cStrIn + cStrFill;

        return cStrIn;
    }

    /// <summary>
    /// Ejecuta la sentencia de un detalle y devuelve sus resultados como <see cref="DataTable"/>.
    /// La sentencia, los nombres de columna y los valores se adaptan con <see cref="LecturaComoFirebird"/>.
    /// </summary>
    private static async Task<DataTable> EjecutarSqlArchivoAsync(DbConnection connection, string sql, int asiento)
    {
        // Decided once per call and passed to the column and value adapters below.
        bool postgres = LecturaComoFirebird.EsPostgres(connection);
        // Records whether the caller already had the connection open, so the finally block closes
        // it only when this method opened it.
        bool abierta = connection.State == ConnectionState.Open;
        if (!abierta)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var cmd = connection.CreateCommand();
            // The command runs the adapted SQL, while the parameter check below tests the
            // unadapted text.
            cmd.CommandText = LecturaComoFirebird.Sql(sql, connection);

            // A statement that does not refer to asient gets no parameters at all.
            if (UsaParametroAsiento().IsMatch(sql))
            {
                var parametro = cmd.CreateParameter();
                // The name carries no prefix character; the value is the asiento passed in by the
                // caller, bound as a 32-bit integer.
                parametro.ParameterName = "asient";
                parametro.DbType = DbType.Int32;
                parametro.Value = asiento;
                cmd.Parameters.Add(parametro);
            }

            var dt = new DataTable();
            await using var reader = await cmd.ExecuteReaderAsync();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Every column is typed object, so values keep whatever runtime type the adapter
                // returns, and GetCsv and GetTxt later switch on that type.
                dt.Columns.Add(LecturaComoFirebird.Columna(reader.GetName(i), postgres, cmd.CommandText), typeof(object));
            }

            // Rows are copied one at a time, with each value passed through the adapter, so the
            // table is complete before the reader is disposed.
            while (await reader.ReadAsync())
            {
                var row = dt.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[i] = LecturaComoFirebird.Valor(reader.GetValue(i), postgres);
                }

                dt.Rows.Add(row);
            }

            return dt;
        }
        finally
        {
            // Runs even when the query throws, leaving the connection in the state the caller had.
            if (!abierta)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Detecta el <c>asient</c> de las sentencias: un contexto de parámetro ADO.NET seguido del
    /// nombre y un carácter que no es parte del identificador.
    /// </summary>
    [GeneratedRegex(@"[?@:]asient([^\p{L}\p{N}_]+|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex UsaParametroAsiento();

    /// <summary>
    /// Salidas (columnas) de una exportación, ordenadas por orden y numero.
    /// </summary>
    private static async Task<DataTable> SalidasAsync(SabioDbContext.SabioDbContext db, int detalle)
    {
        // Salida rows of one detail, ordered by ORDEN and then NUMERO; that order is the field
        // order in both output formats.
        var filas = await db.Salidaexportaciones
            .AsNoTracking()
            .Where(s => s.Numdet == detalle)
            .OrderBy(s => s.Orden)
            .ThenBy(s => s.Numero)
            .Select(s => new { s.Numero, s.Campo, s.Nombre, s.Tipo, s.Desde, s.Hasta, s.Format })
            .ToListAsync();

        var dt = new DataTable();
        // These upper-case column names are the keys that GetCsv, GetTxt and the combiner read,
        // such as "CAMPO", "NOMBRE" and "FORMAT".
        foreach (string nombre in new[] { "NUMERO", "CAMPO", "NOMBRE", "TIPO", "DESDE", "HASTA", "FORMAT" })
        {
            dt.Columns.Add(nombre, typeof(object));
        }

        foreach (var fila in filas)
        {
            // Null positions and formats are stored as DBNull, whose text is empty when GetTxt and
            // GetCsv read them.
            dt.Rows.Add(fila.Numero, fila.Campo, fila.Nombre, fila.Tipo, (object?)fila.Desde ?? DBNull.Value, (object?)fila.Hasta ?? DBNull.Value, (object?)fila.Format ?? DBNull.Value);
        }

        return dt;
    }

    /// <summary>
    /// Combina el contenido de varios archivos en un único archivo (en memoria).
    /// Los archivos vienen como string y se convierten a bytes usando la misma
    /// <paramref name="codificacion"/> con la que se generaron. Cada string se añade a
    /// continuación del anterior en el orden en que se encuentran en el List&lt;string&gt;.
    /// </summary>
    /// <returns>Los bytes combinados, o un arreglo vacío si hay un error.</returns>
    private async Task<byte[]> CombinarArchivosAsync(List<string> archivos, string codificacion)
    {
        // The encoding work runs on a thread-pool thread through Task.Run, and the caller awaits
        // the finished byte array.
        byte[] bytesFinales = await Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream();
                // Resolved once from the name the caller passes, such as "UTF-8" or "ASCII" when
                // the export has no encoding of its own.
                Encoding enc = ExportacionCodificacion.De(codificacion);
                // Preámbulo de la codificación (p. ej. BOM de UTF-8) al principio del archivo combinado.
                ms.Write(enc.GetPreamble());

                // Strings are written back to back with no separator; each one already ends with
                // CRLF from GetCsv or GetTxt.
                foreach (var archivo in archivos)
                {
                    byte[] bytes = enc.GetBytes(archivo);
                    ms.Write(bytes, 0, bytes.Length);
                }

                return ms.ToArray();
            }
            catch (Exception ex)
            {
                // Errors are logged and produce an empty byte array instead of an exception.
                MyLogger.logger.Error(ex, "Error al combinar archivos");
                return [];
            }
        });

        return bytesFinales;
    }
}
