/*
 * Produces PDF or Excel documents for vouchers, parameterized reports and own cheques, and issues
 * and checks the signed tokens that authorize those requests. Every public print entry point
 * except the cheque one first passes the token through ValidarToken, then reads the company alias
 * (and, for reports, the account and seller) back out of it with the Extraer methods. The
 * synchronous print paths open an Entorno built from the alias's settings:empresas configuration,
 * load a FastReport layout, prepare it and export it to a MemoryStream. The async paths hand the
 * alias to IReportesConDbContextService instead, and the cheque path builds its own DataSet from
 * an EF Core context made by the factory. Tokens are base64 of pipe-separated fields plus an
 * HMAC-SHA256 signature keyed by Settings:Llave, so generation and validation must format the
 * signed fields identically through DatosToken.
 */
using Comunes;
using FastReport;
using FastReport.Data;
using FastReport.Export.Pdf;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using SabioAPI.Tools;
using System;
using System.IO;
using FastReport.Export.OoXML;
using System.Data;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using BE_Comprobantes;
using SylaVel;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Collections.Generic;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de impresión de comprobantes que gestiona conexiones dinámicas a bases de datos
/// Soporta tanto conexiones individuales como pool de conexiones
/// </summary>
public class ImpresionService : IImpresionService
{
    /// <summary>
    /// Supplies the current HTTP user whose Alias claim GenerarToken signs into new tokens.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IConfiguration _config;
    /// <summary>
    /// Target of the async ImprimirComprobante and ImprimirReporte, which pass it only the alias
    /// and never an Entorno.
    /// </summary>
    private readonly IReportesConDbContextService _reportesConDbContext;
    /// <summary>
    /// Applied to each Entorno after its connection fields are set and before Conectar, so the
    /// pooling settings take effect on that connection.
    /// </summary>
    private readonly IConnectionPoolConfiguration _connectionPool;
    /// <summary>
    /// Creates an EF Core context per company alias; ImprimirChequesPropiosAsync disposes each one
    /// at the end of the call.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;

    public ImpresionService(IHttpContextAccessor httpContextAccessor, IConfiguration configuration, IReportesConDbContextService reportesConDbContext, IConnectionPoolConfiguration connectionPool, ISabioDbContextFactory sabioDbContextFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _config = configuration;
        _reportesConDbContext = reportesConDbContext;
        _connectionPool = connectionPool;
        _sabioDbContextFactory = sabioDbContextFactory;
    }

    /// <summary>
    /// Runs once per process before the class is first used; environment variables are
    /// process-wide, so any later font lookup in the process sees this fontconfig location.
    /// </summary>
    static ImpresionService()
    {
        Environment.SetEnvironmentVariable("FONTCONFIG_PATH", "/etc/fonts");
        Environment.SetEnvironmentVariable("FONTCONFIG_FILE", "/etc/fonts/fonts.conf");
    }

    public byte[] ImprimirComprobanteOld(int idComprobante, bool esContable, string token, short idtal = 0)
    {
        // An invalid or expired token yields an empty array, not an exception.
        if (!ValidarToken(token))
            return [];
        using (Entorno ent = new Entorno(FuncionesComunes.EMotores.MariaDb))
        {
            // The alias selects the configuration section; for example, alias X reads
            // settings:empresas:X:server, :port, :database, :user and :pass.
            var alias = ExtraerAlias(token);
            ent.EntornoUnico = true;
            ent.Server = _config.GetValue<string>($"settings:empresas:{alias}:server");
            // Without a configured server the method returns null, unlike the empty array used for
            // every other rejection, so callers see both.
            if (ent.Server == null)
                return null;
            // A missing or non-numeric port falls back to 3050.
            ent.Port = int.TryParse(_config.GetValue<string>($"settings:empresas:{alias}:port"), out var p) ? p : 3050;
            ent.Base = _config.GetValue<string>($"settings:empresas:{alias}:database");
            ent.User = _config.GetValue<string>($"settings:empresas:{alias}:user");
            ent.Pass = _config.GetValue<string>($"settings:empresas:{alias}:pass");
            ent.QueTipoSoy = FuncionesComunes.ETiposDeUsuarios.NoIdentificado;
            ent.Motor = FuncionesComunes.EMotores.NoDefinido;
            ent.ModoServer = true;
            ent.Logueado = false;

            // Aplicar configuración del pool en lugar de conexión única
            _connectionPool.AplicarConfiguracionPool(ent);

            ent.Conectar();
            var fileByte = Array.Empty<byte>();
            int idasiento = 0;
            string letra;
            string codigo;
            short puntoVenta;
            BE_Comprobantes.BEComprobantes comprobante = new BE_Comprobantes.BEComprobantes(ent);
            SylaVel.Sistema sistema = new SylaVel.Sistema(ent);
            // esContable picks the table and key: MOVCONTABLES looked up by ASIENT_, otherwise
            // MOVNOCONTABLES by NUMINT_; either way idasiento ends up holding the key passed to
            // GetReportData.
            if (esContable)
            {
                var com = new MOVCONTABLES(ent) { ASIENT_ = idComprobante };
                // When Validar fails, nothing is printed and the empty array is returned.
                if (!com.Validar())
                    return fileByte;
                // The point of sale and letter are cut from NROCOM_: the four characters Mid
                // returns from position 1, and the single character from position 13.
                puntoVenta = FuncionesComunes.NNInt16(FuncionesComunes.Mid(com.NROCOM_, 1, 4)); // punto de venta
                letra = FuncionesComunes.NNString(FuncionesComunes.Mid(com.NROCOM_, 13, 1));
                codigo = com.COMPRO_;
                idasiento = com.ASIENT_;
            }
            else
            {
                var com = new MOVNOCONTABLES(ent) { NUMINT_ = idComprobante };
                if (!com.Validar())
                    return fileByte;
                puntoVenta = FuncionesComunes.NNInt16(FuncionesComunes.Mid(com.NROCOM_, 1, 4)); // punto de venta
                letra = FuncionesComunes.NNString(FuncionesComunes.Mid(com.NROCOM_, 13, 1));
                codigo = com.COMPRO_;
                idasiento = com.NUMINT_;
            }
            comprobante.Codigo = codigo;
            // Printing happens only when SetTalonario accepts the letter, point of sale and idtal,
            // the type is printable and not fiscal, and it carries a non-empty layout; any other
            // combination returns the empty array.
            if (comprobante.SetTalonario(letra, puntoVenta, idtal))
            {
                if (comprobante.SeImprime && !comprobante.EsFiscal)
                {
                    if (comprobante.Reporte != "")
                    {
                        using (IntelliReportTool report = new IntelliReportTool())
                        {
                            report.Archivo = $"{comprobante.NroComGrabacion}";
                            report.Titulo = $"{comprobante.DescriCorta} {comprobante.NroComMostrar}";
                            report.Asunto = $"{comprobante.DescriCorta} {comprobante.NroComMostrar}";
                            report.Body = $"Se adjunta {comprobante.DescriCorta} {comprobante.NroComMostrar}";
                            report.PH = ent.PH;
                            // The data set is attached before the layout is loaded, and Prepare
                            // later builds the pages from it.
                            report.Ds = sistema.GetReportData(idasiento, comprobante.Estilo, comprobante.Com.TABLA_, (short)comprobante.Tipo, codigo);
                            report.Rep.LoadFromString(comprobante.Reporte);
                            // Runs between loading and Prepare, so its changes apply to the
                            // objects just loaded and are in effect when the pages are built.
                            FastReportRuntime.AjustarRecorteTexto(report.Rep);

                            report.Rep.Prepare();

                            using (var ms = new MemoryStream())
                            {
                                // The PDF embeds its fonts and is compressed; the whole document
                                // is buffered in memory until ToArray copies it out.
                                using (var export = new PDFExport())
                                {
                                    export.EmbeddingFonts = true;
                                    export.Compressed = true;
                                    export.PrintOptimized = false;

                                    report.Rep.Export(export, ms);
                                    byte[]? pdfBytes = ms.ToArray();
                                    if (pdfBytes != null)
                                        fileByte = pdfBytes;
                                }
                            }
                        }

                        // The first collection finds unreachable report objects and queues their
                        // finalizers, WaitForPendingFinalizers runs them, and the second
                        // collection reclaims what those finalizers released; all of this blocks
                        // the calling thread.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                }
            }

            return fileByte;
        }
    }

    /// <summary>
    /// Impresión de comprobantes vía <see cref="IReportesConDbContextService"/> (un <see cref="SabioDbContext"/> en la factoría, sin instancias de <c>Entorno</c> en el hilo).
    /// </summary>
    public async Task<byte[]> ImprimirComprobante(int idComprobante, bool esContable, string token, short idtal = 0)
    {
        // Only the alias travels to the reports service, which works through its own database
        // context.
        if (!ValidarToken(token))
            return [];
        var alias = ExtraerAlias(token);
        try
        {
            return await _reportesConDbContext.ImprimirComprobante(alias, idComprobante, esContable, idtal);
        }
        catch (NotImplementedException)
        {
            return [];
        }
    }

    public byte[] ImprimirReporteOld(int nroReporte, string formato, Dictionary<string, object> filtros, string token)
    {
        if (!ValidarToken(token))
            return [];
        // Tokens that carry an account or a seller are refused here, so this path serves only
        // tokens with neither.
        var cuenta = ExtraerCuenta(token);
        var vendedor = ExtraerVendedor(token);
        if (cuenta > 0 || vendedor > 0)
            return [];
        using (Entorno ent = new Entorno(FuncionesComunes.EMotores.MariaDb))
        {
            var alias = ExtraerAlias(token);
            ent.EntornoUnico = true;
            ent.Server = _config.GetValue<string>($"settings:empresas:{alias}:server");
            if (ent.Server == null)
                return null;
            ent.Port = int.TryParse(_config.GetValue<string>($"settings:empresas:{alias}:port"), out var p) ? p : 3050;
            ent.Base = _config.GetValue<string>($"settings:empresas:{alias}:database");
            ent.User = _config.GetValue<string>($"settings:empresas:{alias}:user");
            ent.Pass = _config.GetValue<string>($"settings:empresas:{alias}:pass");
            ent.QueTipoSoy = FuncionesComunes.ETiposDeUsuarios.NoIdentificado;
            ent.Motor = FuncionesComunes.EMotores.NoDefinido;
            ent.ModoServer = true;
            ent.Logueado = false;
            // Aplicar configuración del pool en lugar de conexión única
            _connectionPool.AplicarConfiguracionPool(ent);

            ent.Conectar();

            var fileByte = Array.Empty<byte>();
            BEExportaciones exportaciones = new(ent);

            // The data is queried with the caller's filters before the EXPORTACIONES row is
            // checked, so the query runs even when the layout turns out to be unusable.
            var datos = exportaciones.ConsultarDatos(nroReporte, filtros);
            EXPORTACIONES exp = new EXPORTACIONES(ent) { NUMERO_ = nroReporte };
            // Output requires an existing EXPORTACIONES row whose FASTRE_ layout is longer than
            // 100 characters, plus at least one result table; otherwise the empty array is
            // returned.
            if (exp.Validar() && exp.FASTRE_.Length > 100 && datos != null && datos.Tables.Count > 0)
            {
                using (IntelliReportTool report = new IntelliReportTool())
                {
                    report.Archivo = $"Reporte";
                    report.Titulo = $"Reporte";
                    report.Asunto = $"Reporte";
                    report.Body = $"Se adjunta reporte.";
                    report.PH = ent.PH;
                    report.Ds = datos;
                    report.Rep.LoadFromString(exp.FASTRE_);
                    FastReportRuntime.AjustarRecorteTexto(report.Rep);

                    report.Rep.Prepare();

                    using (var ms = new MemoryStream())
                    {
                        // Only "excel" is matched, in any casing (for example "EXCEL"); any other
                        // value, including "xlsx" or "pdf", produces a PDF.
                        if (formato.ToLower() == "excel")
                        {
                            using (var export = new Excel2007Export())
                            {
                                // Exports only the data bands as one continuous sheet without page
                                // breaks, not a WYSIWYG copy of the printed pages.
                                export.Seamless = true;
                                export.Wysiwyg = false;
                                export.DataOnly = true;

                                report.Rep.Export(export, ms);
                            }
                        }
                        else
                        {
                            using (var export = new PDFExport())
                            {
                                export.EmbeddingFonts = true;
                                export.Compressed = true;
                                export.PrintOptimized = false;
                                report.Rep.Export(export, ms);
                            }
                        }
                        byte[] bytes = ms.ToArray();
                        if (bytes != null)
                            fileByte = bytes;
                    }
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            return fileByte;
        }
    }



    /// <summary>
    /// Impresión de reportes parametrizados (tabla EXPORTACIONES) vía <see cref="IReportesConDbContextService"/>, 
    /// sin abrir un <c>Entorno</c> de consola en el hilo.
    /// </summary>
    public async Task<byte[]> ImprimirReporte(int nroReporte, string formato, Dictionary<string, object> filtros, string token)
    {
        if (!ValidarToken(token))
            return [];
        var alias = ExtraerAlias(token);

        // Inyectar la cuenta y el vendedor del token en los filtros antes de enviar
        var filtrosFinales = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Copying into an OrdinalIgnoreCase dictionary merges keys that differ only by case, with
        // the later value winning; null filtros becomes an empty set.
        foreach (var filtro in filtros ?? new Dictionary<string, object>())
            filtrosFinales[filtro.Key] = filtro.Value;
        // Removing before assigning matters, because the indexer on an existing key keeps the
        // stored key's casing. For example, if the client sends cuenta_sesion=99 with a token
        // holding no account, that entry is removed and CUENTA_SESION=0 is added, so the client
        // value never reaches the service.
        filtrosFinales.Remove("CUENTA_SESION");
        filtrosFinales["CUENTA_SESION"] = ExtraerCuenta(token);
        // The seller is forced the same way; ExtraerVendedor yields 0 unless the token has all
        // five fields.
        filtrosFinales.Remove("VENDEDOR_SESION");
        filtrosFinales["VENDEDOR_SESION"] = ExtraerVendedor(token);
        // Unlike ImprimirReporteOld, tokens with an account or seller are accepted here, and their
        // identity reaches the service through the two session filters.
        var adj = await _reportesConDbContext.ImprimirReporte(alias, nroReporte, formato, filtrosFinales);
        return adj;
    }

    /// <summary>
    /// True when the runtime reports Unix or MacOSX as the platform id, or when RuntimeInformation
    /// identifies Linux.
    /// </summary>
    private bool IsRunningOnLinux()
    {
        return Environment.OSVersion.Platform == PlatformID.Unix ||
               Environment.OSVersion.Platform == PlatformID.MacOSX ||
               RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    /// <summary>
    /// Reemplaza la fuente Arial por DejaVu Sans y asegura que CanGrow esté en true en todos los TextObject.
    /// </summary>
    private string AdjustFontSizesInXmlForLinux(string reportXml)
    {
        // Off Linux, the layout XML is returned untouched.
        if (!IsRunningOnLinux())
            return reportXml;

        try
        {
            // Reemplazar Arial por DejaVu Sans manteniendo el mismo tamaño
            var result = reportXml;
            var arialCount = Regex.Matches(reportXml, @"Arial", RegexOptions.IgnoreCase).Count;

            // The replacement is a case-insensitive substring match anywhere in the XML, so
            // Font="Arial, 10pt" becomes Font="DejaVu Sans, 10pt" and "Arial Narrow" becomes
            // "DejaVu Sans Narrow"; sizes are not changed.
            result = Regex.Replace(result, @"Arial", "DejaVu Sans", RegexOptions.IgnoreCase);

            var dejaVuCount = Regex.Matches(result, "DejaVu Sans").Count;

            // CanGrow="true" en TextObject: cubre casos con/sin otros atributos intermedios
            var textObjectPatterns = new[]
            {
                @"<TextObject([^>]*?)(?:\s+CanGrow=""[^""]*"")?([^>]*?)>",
                @"<TextObject([^>]*?)(?:\s+CanGrow='[^']*')?([^>]*?)>"
            };

            var textObjectCount = Regex.Matches(result, @"<TextObject").Count;
            Console.WriteLine($"🔍 Encontrados {textObjectCount} objetos TextObject para ajustar CanGrow");

            // Group 1 is lazy, so in practice it stays empty and an existing CanGrow usually lands
            // in group 2, which is why both groups are checked. For example, <TextObject
            // Name="T1"> becomes <TextObject CanGrow="true" Name="T1">, while CanGrow="false" is
            // rewritten in place.
            for (int i = 0; i < textObjectPatterns.Length; i++)
            {
                var pattern = textObjectPatterns[i];
                result = Regex.Replace(result, pattern, match =>
                {
                    var beforeCanGrow = match.Groups[1].Value;
                    var afterCanGrow = match.Groups[2].Value;

                    // Existing values in either quote style are set to true, within the matched
                    // tag only.
                    if (beforeCanGrow.Contains("CanGrow=") || afterCanGrow.Contains("CanGrow="))
                    {
                        var updated = match.Value;
                        updated = Regex.Replace(updated, @"CanGrow=""[^""]*""", "CanGrow=\"true\"");
                        updated = Regex.Replace(updated, @"CanGrow='[^']*'", "CanGrow='true'");
                        Console.WriteLine("📝 Actualizando CanGrow existente a true");
                        return updated;
                    }
                    else
                    {
                        // With no CanGrow present, the attribute is inserted right after the
                        // element name.
                        var newTextObject = $"<TextObject{beforeCanGrow} CanGrow=\"true\"{afterCanGrow}>";
                        Console.WriteLine("📝 Agregando CanGrow=\"true\" a TextObject");
                        return newTextObject;
                    }
                });
            }

            return result;
        }
        catch (Exception)
        {
            // Any failure returns the original XML, so callers get either the fully adjusted
            // layout or the untouched one.
            return reportXml;
        }
    }

    /// <summary>
    /// Tokens last eight hours from issue; the alias is null when there is no HTTP context, no user
    /// or no Alias claim.
    /// </summary>
    public string GenerarToken(int cuenta = 0, int vendedor = 0)
    {
        var alias = _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value;

        return GenerarTokenSeguridad(TimeSpan.FromHours(8), alias ?? null, cuenta, vendedor);
    }

    /// <summary>
    /// The signed text and the signature are joined by '|' before base64 encoding; base64 never
    /// contains '|', so the signature is always the last field after splitting.
    /// </summary>
    private string GenerarTokenSeguridad(TimeSpan validez, string alias, int cuenta, int vendedor)
    {
        // A missing Settings:Llave makes Encoding.GetBytes throw inside HMACSHA256Hash, so no
        // token can be issued.
        string secreto = _config["Settings:Llave"];
        // The expiry is UTC and is written with the round-trip "O" format, ending in Z, so it
        // parses back to the same instant and Kind.
        DateTime expiracion = DateTime.UtcNow.Add(validez);
        string datos = DatosToken(alias, expiracion, cuenta, vendedor);
        string firma = Convert.ToBase64String(HMACSHA256Hash(secreto, datos));
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{datos}|{firma}"));
    }

    /// <summary>Campos firmados: alias, expiración y opcionalmente cuenta/vendedor.</summary>
    private static string DatosToken(string alias, DateTime expira, int cuenta, int vendedor) =>
        vendedor <= 0
            ? (cuenta <= 0 ? $"{alias}|{expira:O}" : $"{alias}|{expira:O}|{cuenta}")
            : $"{alias}|{expira:O}|{cuenta}|{vendedor}";


    public bool ValidarToken(string tokenBase64)
    {
        try
        {
            string texto = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tokenBase64));
            string[] partes = texto.Split('|');
            int n = partes.Length;
            // Three, four or five fields match what DatosToken emits: alias|expiry|signature;
            // alias|expiry|account|signature when only the account is positive; or
            // alias|expiry|account|seller|signature when the seller is positive, in which case the
            // account may be 0.
            if (n < 3 || n > 5)
                return false;

            string alias = partes[0];
            // RoundtripKind restores the UTC Kind, which the UtcNow comparison needs;
            // re-formatting with "O" must also reproduce the exact signed text, or the signatures
            // differ.
            DateTime expira = DateTime.Parse(partes[1], null, System.Globalization.DateTimeStyles.RoundtripKind);
            string firma = partes[^1];

            int cuenta = 0;
            int vendedor = 0;
            if (partes.Length >= 4)
            {
                // NumberStyles.None accepts only digits, so signs or spaces invalidate the token;
                // a four-field token must carry a positive account, because DatosToken never
                // writes a lone account of 0.
                if (!int.TryParse(partes[2], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out cuenta))
                    return false;
                if (partes.Length == 4 && cuenta <= 0)
                    return false;
            }

            if (partes.Length == 5)
            {
                if (!int.TryParse(partes[3], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out vendedor))
                    return false;
                // The seller field must be positive, mirroring DatosToken, which drops the seller
                // whenever it is not positive.
                if (vendedor <= 0)
                    return false;
            }

            // The expiry is checked before the signature; both failures return false alike.
            if (DateTime.UtcNow > expira)
                return false;

            string secreto = _config["Settings:Llave"];
            // The expected signature is recomputed from DatosToken's formatting of the parsed
            // alias, expiry, account and seller, not from the raw text.
            string firmaCorrecta = Convert.ToBase64String(HMACSHA256Hash(secreto, DatosToken(alias, expira, cuenta, vendedor)));
            return firma == firmaCorrecta;
        }
        catch
        {
            // Any decoding, parsing or key error, such as bad base64, an unparsable date or a
            // missing Settings:Llave, yields false rather than an exception.
            return false;
        }
    }

    /// <summary>Cuenta codificada en el token; 0 si no aplica. Debe usarse solo tras validar el token.</summary>
    public int ExtraerCuenta(string tokenBase64)
    {
        // Decodes without verifying the signature or catching errors, so malformed base64 throws
        // FormatException; three-field tokens yield 0.
        var texto = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tokenBase64));
        var partes = texto.Split('|');
        if (partes.Length < 4)
            return 0;
        return int.TryParse(partes[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var c)
            ? c
            : 0;
    }

    /// <summary>Vendedor codificado en el token; 0 si no aplica. Debe usarse solo tras validar el token.</summary>
    public int ExtraerVendedor(string tokenBase64)
    {
        var texto = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tokenBase64));
        var partes = texto.Split('|');
        // Only a five-field token carries a seller, at index 3; an unparsable value gives 0 rather
        // than an error.
        if (partes.Length != 5)
            return 0;
        return int.TryParse(partes[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : 0;
    }

    private byte[] HMACSHA256Hash(string key, string data)
    {
        // The UTF-8 bytes of the key are the HMAC key and the UTF-8 bytes of the signed text are
        // the message; callers base64-encode the 32-byte digest.
        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key));
        return hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
    }

    public string ExtraerAlias(string tokenBase64)
    {
        // Returns the first pipe field without checking the signature; every print entry point in
        // this class calls ValidarToken before it.
        var datosBytes = Convert.FromBase64String(tokenBase64);
        string texto = System.Text.Encoding.UTF8.GetString(datosBytes);
        var partes = texto.Split('|');
        var alias = partes[0];
        return alias;
    }

    /// <summary>
    /// Imprime el reporte asociado al tipo de chequera (Xmllay) con los datos del lote enviado desde la pantalla.
    /// Usa la chequera y el tipo de cheques actuales del DB (no parámetros sueltos).
    /// </summary>
    public async Task<byte[]> ImprimirChequesPropiosAsync(string alias, ImprimirChequesPropiosRequestDTO dto)
    {
        if (string.IsNullOrEmpty(alias) || dto.Lineas.Count == 0)
            return [];

        // All lines must belong to one chequera; for example, lines for chequeras 3 and 5 return
        // an empty array instead of printing either.
        var chequeras = dto.Lineas.Select(l => l.Cheque).Distinct().ToList();
        if (chequeras.Count != 1)
            return [];
        short chequeraId = chequeras[0];
        // Duplicate cheque numbers collapse here, so each cheque prints once however many lines
        // name it.
        var numeros = dto.Lineas.Select(l => l.Numero).Distinct().ToList();

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The chequera row and its type are read from the database; only the chequera id and the
        // numbers come from the request.
        var chequera = await db.Chequeras.AsNoTracking().FirstOrDefaultAsync(c => c.Numero == chequeraId);
        if (chequera is null)
            return [];

        var tipo = await db.Tipochequeras.AsNoTracking().FirstOrDefaultAsync(t => t.Numero == chequera.Tipo);
        // A missing type, a blank Xmllay layout or a type named MANUAL in any casing means there
        // is nothing to print.
        if (tipo is null || string.IsNullOrWhiteSpace(tipo.Xmllay) ||
            tipo.Nombre.Equals("MANUAL", StringComparison.OrdinalIgnoreCase))
            return [];

        // EF Core turns numeros.Contains into an IN list; numbers with no stored cheque are
        // dropped silently, and the result is empty only when none match.
        var cs = await db.Chequespro.AsNoTracking()
            .Where(c => c.Cheque == chequeraId && numeros.Contains(c.Numero)).ToListAsync();
        if (cs.Count == 0)
            return [];

        using var ds = new DataSet();
        // Datos para el reporte: CHEQUERA (pie), CHEQUE (bandas)
        var dtCh = new DataTable("CHEQUERA");
        // The single CHEQUERA row repeats the stored chequera's number, account, range and type.
        dtCh.Columns.Add("NUMERO", typeof(short));
        dtCh.Columns.Add("CUENTA", typeof(short));
        dtCh.Columns.Add("DESDE", typeof(int));
        dtCh.Columns.Add("HASTA", typeof(int));
        dtCh.Columns.Add("TIPO", typeof(short));
        dtCh.Rows.Add(chequera.Numero, chequera.Cuenta, chequera.Desde, chequera.Hasta, chequera.Tipo);
        ds.Tables.Add(dtCh);

        var dtC = new DataTable("CHEQUE");
        dtC.Columns.Add("CHEQUE", typeof(short));
        dtC.Columns.Add("NUMERO", typeof(int));
        dtC.Columns.Add("FECHA", typeof(DateTime));
        dtC.Columns.Add("FECVEN", typeof(DateTime));
        dtC.Columns.Add("MONTO", typeof(decimal));
        dtC.Columns.Add("TITULA", typeof(string));
        dtC.Columns.Add("NOALAO", typeof(bool));
        dtC.Columns.Add("IMPLETRAS", typeof(string));

        // Rows are added in ascending cheque number; a null TITULA becomes an empty string, a null
        // NOALAO becomes false, and IMPLETRAS holds ImporteEnLetras' text for the amount cast from
        // decimal to double.
        foreach (var c in cs.OrderBy(c => c.Numero))
            dtC.Rows.Add(c.Cheque, c.Numero, c.Fecha, c.Fecven, c.Monto, c.Titula ?? "", c.Noalao.GetValueOrDefault(),
                FuncionesComunes.ImporteEnLetras((double)c.Monto));

        ds.Tables.Add(dtC);

        using var rep = new Report();
        // RegisterData exposes each table under its TableName; the loop then looks each one up and
        // enables any it finds, before the layout is loaded.
        rep.RegisterData(ds);
        foreach (DataTable t in ds.Tables)
        {
            FastReport.Data.DataSourceBase? ds2 = rep.GetDataSource(t.TableName);
            if (ds2 != null)
                ds2.Enabled = true;
        }

        // The order is the same as in the other print paths: load the layout, adjust it, then let
        // Prepare build the pages from the registered tables.
        rep.LoadFromString(tipo.Xmllay);
        SabioAPI.Tools.FastReportRuntime.AjustarRecorteTexto(rep);
        rep.Prepare();

        // PrintOptimized is left at its default here; the method returns the buffered PDF bytes.
        using var export = new PDFExport { EmbeddingFonts = true, Compressed = true };
        using var ms = new MemoryStream();
        rep.Export(export, ms);
        return ms.ToArray();
    }

}
