using System.Data;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Tools;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using static Comunes.FuncionesComunes;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Imprime los reportes del sistema con sus propios diseños de informes.
///
/// La plantilla .frx va embebida en esta DLL por cada tipo de informe
/// (<c>Resources/ReportesSistema/*.frx</c>) y el dataset lo prepara el servicio que
/// hace la consulta.
///
/// El informe ya diseñado se lee de la tabla <c>exportaciones</c> (<c>TIPREP</c>). La
/// primera vez que se lo pide, si el cliente todavía no lo guardó, se graba en esa tabla
/// la plantilla embebida: desde ese momento el reporte queda como un diseño más del
/// cliente y lo puede volver a afinar en el Diseñador de Reportes.
///
/// El logo del informe sale de la tabla <c>imagenes</c> (<c>TIPO</c> 3) con el nombre que
/// indica el parámetro <c>IMG_LOGITO</c>, y se incrusta en la foto del informe. Si el
/// parámetro está en blanco o la imagen no se encuentra, el informe se arma igual sin logo.
/// </summary>
public class ReportesSistemaService : ServiceErrorBase, IReportesSistemaService
{
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IArchivoTemporalService _archivosTemporales;

    // Marca con la que se graban los diseños que aportó la migración del sistema viejo:
    // esas filas no se toman como diseño del cliente.
    private const string DescripcionMigrada = "CONVERTIDO SISTEMA VIEJO";

    // PARAMETROS.IMG_LOGITO con el nombre de la imagen del logo (p. ej. LOGITO.JPG) y
    // la tabla IMAGENES con sus imágenes; TIPO 3 son las de los informes.
    private const string ParametroLogo = "IMG_LOGITO";
    private const short TipoImagenLogo = 3;

    // Objetos fijos de las plantillas que arrastran el criterio que eligió el usuario y
    // el logo de la empresa: el rótulo de los filtros dibuja su texto o se oculta, y la
    // foto recibe el logo cuando la empresa tiene uno.
    private const string ObjetoFiltros = "txtFiltros";
    private const string ObjetoLogo = "logo";

    private const string NombreTabla = "dt";
    private const int LargoMinimoDiseno = 100;

    public ReportesSistemaService
    (
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor,
        IArchivoTemporalService archivosTemporales
    )
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _httpContextAccessor = httpContextAccessor;
        _archivosTemporales = archivosTemporales;
    }

    private string? ObtenerAlias()
    {
        ClaimsPrincipal? user = _httpContextAccessor.HttpContext?.User;
        // This is the value of the first claim of type "Alias". It is null when there is no
        // request, no user or no such claim.
        return user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
    }

    /// <inheritdoc />
    public async Task<string> ObtenerPlantillaAsync(EReportesSistema tipo)
    {
        string? alias = ObtenerAlias();

        // Without an alias there is no company database to open. The empty string makes
        // RenderizarAsync answer with the "design it first" message.
        if (string.IsNullOrEmpty(alias))
            return string.Empty;

        try
        {
            using SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias);

            int tiprep = (int)tipo;

            // Si hay más de uno, se toma el de número más bajo; no cuentan los aportados
            // por migración.
            ExportacionesModel? guardado = await dbContext.Exportaciones
                .Where(e => e.Tiprep == tiprep
                            && (e.Descri == null || !e.Descri.ToUpper().Contains(DescripcionMigrada)))
                .OrderBy(e => e.Numero)
                .FirstOrDefaultAsync();

            // Si el cliente ya lo guardó en el Diseñador, manda su diseño.
            if (guardado is not null && !string.IsNullOrWhiteSpace(guardado.Fastre))
                return guardado.Fastre;

            // Si no, se siembra la plantilla .NET embebida.
            string porDefecto = LeerPlantillaDelProducto(tipo);

            // With no embedded template, nothing is written to the table, and the caller receives
            // an empty design.
            if (string.IsNullOrWhiteSpace(porDefecto))
                return string.Empty;

            // A row that exists but has a blank Fastre is filled in place instead of adding a
            // second one. The lowest-number lookup therefore keeps returning that same row.
            if (guardado is not null)
            {
                guardado.Fastre = porDefecto;
            }
            else
            {
                // The new number is one above the highest Numero in the whole table, not only
                // among rows of this type, and it is 1 when the table is empty.
                int numero = (await dbContext.Exportaciones.AsNoTracking()
                    .MaxAsync(e => (int?)e.Numero) ?? 0) + 1;

                dbContext.Exportaciones.Add(new ExportacionesModel
                {
                    Numero = numero,
                    Nombre = NombreDe(tipo),
                    Descri = DescripcionDe(tipo),
                    Fastre = porDefecto,
                    Sistema = true,
                    Tiprep = tiprep
                });
            }

            // A single save covers either the update of the existing row or the insert of the new
            // one.
            await dbContext.SaveChangesAsync();

            return porDefecto;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ReportesSistemaService.ObtenerPlantillaAsync tipo {Tipo}", tipo);

            // Sin base disponible se puede dibujar con la que viene con el producto.
            return LeerPlantillaDelProducto(tipo);
        }
    }

    /// <summary>
    /// Lee la plantilla .frx que viene embebida en el producto para un tipo de reporte.
    /// </summary>
    private static string LeerPlantillaDelProducto(EReportesSistema tipo)
    {
        // For example, a type with value 5 whose file is "balance" resolves to
        // SabioAPI.Resources.ReportesSistema.5-balance.frx. An unmapped type gives a name ending
        // in "-.frx", which is not found and yields an empty template.
        string resource = $"SabioAPI.Resources.ReportesSistema.{(int)tipo}-{ArchivoDe(tipo)}.frx";

        Assembly assembly = Assembly.GetExecutingAssembly();

        using Stream? stream = assembly.GetManifestResourceStream(resource);

        if (stream is null)
        {
            MyLogger.logger.Warning("No está embebida la plantilla {Recurso} del reporte del sistema.", resource);
            return string.Empty;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Nombre del archivo con la plantilla embebida de cada tipo de reporte.
    /// </summary>
    private static string ArchivoDe(EReportesSistema tipo)
    {
        return tipo switch
        {
            EReportesSistema.Asientos => "asientos",
            EReportesSistema.Percepciones => "percepciones",
            EReportesSistema.Retenciones => "retenciones",
            EReportesSistema.Balance => "balance",
            EReportesSistema.LibroDiario => "librodiario",
            EReportesSistema.Cuentas => "cuentas",
            EReportesSistema.ResumenIva => "resumeniva",
            EReportesSistema.TraspasoCaja => "traspasocajas",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Nombre con que se graba la plantilla en <c>exportaciones</c>.
    /// </summary>
    private static string NombreDe(EReportesSistema tipo)
    {
        return tipo switch
        {
            EReportesSistema.Asientos => "Reporte Asientos",
            EReportesSistema.Percepciones => "Reporte Percepciones",
            EReportesSistema.Retenciones => "Reporte Retenciones",
            EReportesSistema.Balance => "Reporte Balance",
            EReportesSistema.LibroDiario => "Reporte Libro Diario",
            EReportesSistema.Cuentas => "Reporte Cuentas",
            EReportesSistema.ResumenIva => "Reporte Resumen Libro IVA",
            EReportesSistema.TraspasoCaja => "Reporte Traspaso Caja",
            _ => "Reporte del Sistema"
        };
    }

    private static string DescripcionDe(EReportesSistema tipo)
    {
        return tipo switch
        {
            EReportesSistema.Asientos => "Reporte de Asientos del Sistema",
            EReportesSistema.Percepciones => "Reporte de Percepciones del Sistema",
            EReportesSistema.Retenciones => "Reporte de Retenciones del Sistema",
            EReportesSistema.Balance => "Reporte de Balance del Sistema",
            EReportesSistema.LibroDiario => "Reporte de Libro Diario de Asientos del Sistema",
            EReportesSistema.Cuentas => "Reporte de Cuentas Corrientes del Sistema",
            EReportesSistema.ResumenIva => "Reporte de Resumen de Libro IVA del Sistema",
            EReportesSistema.TraspasoCaja => "Reporte de Traspaso de Cajas",
            _ => "Reporte del Sistema"
        };
    }

    /// <inheritdoc />
    public async Task<ReporteArchivoDTO> RenderizarAsync(
        EReportesSistema tipo,
        DataTable tabla,
        IReadOnlyList<KeyValuePair<string, string>> filtros,
        string formato,
        string nombreArchivo,
        DataTable? extras = null)
    {
        // The row count is recorded even when the response ends early, and a null table counts as
        // 0 rows.
        ReporteArchivoDTO respuesta = NuevaRespuesta(formato, nombreArchivo, tabla?.Rows.Count ?? 0);

        if (tabla is null || tabla.Rows.Count == 0)
        {
            respuesta.Mensaje = "No se encontraron registros para imprimir.";
            return respuesta;
        }

        string diseno = await ObtenerPlantillaAsync(tipo);

        // A design of 100 characters or fewer is treated as no design. This is the same threshold
        // LeerDisenoGuardadoAsync applies when it requires more than 100.
        if (string.IsNullOrWhiteSpace(diseno) || diseno.Length <= LargoMinimoDiseno)
        {
            respuesta.Mensaje = "Para visualizar este reporte, es necesario diseñarlo por primera vez en el Diseñador de Reportes.";
            return respuesta;
        }

        byte[]? logo = await ObtenerLogoAsync();

        return await ExportarAsync(respuesta, diseno, tabla, filtros, logo, formato, extras);
    }

    /// <summary>
    /// Dibuja un listado tabular con las columnas que manda el módulo. Si el cliente ya
    /// diseñó ese informe en el Diseñador de Reportes y su diseño trae todos los campos
    /// de la impresión, se usa su diseño.
    /// </summary>
    public async Task<ReporteArchivoDTO> RenderizarTabularAsync(
        DataTable tabla,
        IReadOnlyList<ColumnaReporteTabular> columnas,
        OpcionesReporteTabular opciones,
        string formato,
        string nombreArchivo)
    {
        ReporteArchivoDTO respuesta = NuevaRespuesta(formato, nombreArchivo, tabla?.Rows.Count ?? 0);

        if (tabla is null || tabla.Rows.Count == 0)
        {
            respuesta.Mensaje = "No se encontraron registros para imprimir.";
            return respuesta;
        }

        byte[]? logo = await ObtenerLogoAsync();

        string? diseno = opciones?.DisenoGuardado is EReportesSistema reporte
            ? await LeerDisenoGuardadoAsync(reporte)
            : null;

        // Si el diseño guardado pide campos que esta impresión no trae, se usa el de siempre.
        if (diseno is not null)
        {
            // A non-empty list of missing fields discards the saved design for this print only;
            // the stored row is not changed.
            IReadOnlyList<string>? faltantes = DisenoGuardadoReporte.CamposFaltantes(diseno, tabla);

            if (faltantes is not null && faltantes.Count > 0)
            {
                MyLogger.logger.Warning(
                    "El diseño guardado {Tipo} usa campos que esta impresión no trae ({Campos}): se imprime el de siempre.",
                    opciones!.DisenoGuardado,
                    string.Join(", ", faltantes));

                diseno = null;
            }
        }

        // The module's parameters are copied into a case-insensitive dictionary. This way a module
        // key such as "Empresa" blocks the TryAdd of "EMPRESA" below instead of sitting beside it.
        var parametros = new Dictionary<string, object>(
            opciones?.Parametros ?? new Dictionary<string, object>(),
            StringComparer.OrdinalIgnoreCase);

        // Para las marcas del diseño guardado se ofrecen la empresa y el usuario, si el
        // módulo no los mandó.
        if (diseno is not null)
        {
            // TryAdd keeps any value the module already sent for these keys.
            parametros.TryAdd("EMPRESA", await NombreEmpresaAsync());
            parametros.TryAdd("USUARIO", _httpContextAccessor.HttpContext?.User?.Identity?.Name ?? string.Empty);
        }

        var conLogo = new OpcionesReporteTabular
        {
            Titulo = opciones?.Titulo,
            Subtitulo = opciones?.Subtitulo,
            Filtros = opciones?.Filtros ?? Array.Empty<KeyValuePair<string, string>>(),
            // El pie de página del reporte: sale de la empresa y el usuario. El que pone
            // el módulo prevalece si lo manda.
            PieDePagina = string.IsNullOrEmpty(opciones?.PieDePagina)
                ? await ObtenerPieDePaginaAsync()
                : opciones.PieDePagina,
            Apaisada = opciones?.Apaisada ?? false,
            FontSize = opciones?.FontSize ?? 0f,
            SinTotales = opciones?.SinTotales ?? false,
            HojaInicial = opciones?.HojaInicial ?? 0,
            Parametros = parametros
        };

        if (diseno is not null)
        {
            return await ExportarAsync(
                respuesta,
                InyectarLogo(diseno, logo),
                formato,
                informe => DisenoGuardadoReporte.Armar(informe, tabla, conLogo));
        }

        string xml = ReporteTabularBuilder.Construir(tabla, columnas, conLogo);

        // An empty filter list here hides the txtFiltros label if the generated layout has one.
        return await ExportarAsync(respuesta, xml, tabla, Array.Empty<KeyValuePair<string, string>>(), logo, formato);
    }

    /// <summary>
    /// El diseño que la empresa guardó en el Diseñador de Reportes, si lo hay. Sale de
    /// la tabla <c>exportaciones</c>, el mismo lugar de donde se lee en
    /// <c>ObtenerPlantillaAsync</c>. Lo aportado por migración no cuenta: ese lleva la
    /// marca <c>CONVERTIDO SISTEMA VIEJO</c>.
    /// </summary>
    private async Task<string?> LeerDisenoGuardadoAsync(EReportesSistema tipo)
    {
        string? alias = ObtenerAlias();

        if (string.IsNullOrEmpty(alias))
            return null;

        try
        {
            using SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias);

            int tiprep = (int)tipo;

            // Si hay más de uno, el de número más bajo.
            string? fastre = await dbContext.Exportaciones.AsNoTracking()
                .Where(e => e.Tiprep == tiprep
                            && (e.Descri == null || !e.Descri.ToUpper().Contains(DescripcionMigrada)))
                .OrderBy(e => e.Numero)
                .Select(e => e.Fastre)
                .FirstOrDefaultAsync();

            // A null Fastre, or one of 100 characters or fewer, counts as no saved design, so the
            // built-in tabular layout is used.
            return fastre is not null && fastre.Length > LargoMinimoDiseno ? fastre : null;
        }
        catch (Exception ex)
        {
            // Read failures fall back to the built-in layout instead of failing the print.
            MyLogger.logger.Warning("No se pudo leer el diseño guardado {Tipo}: {Mensaje}", tipo, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Responde a “Imprimir” de las grillas con los datos que se están viendo, como PDF.
    /// El pie de página, si el módulo no lo manda, es el nombre de la empresa.
    /// </summary>
    public async Task<byte[]> TabularPdfAsync(
        string alias,
        DataTable tabla,
        IReadOnlyList<ColumnaReporteTabular> columnas,
        OpcionesReporteTabular opciones)
    {
        if (tabla is null || tabla.Rows.Count == 0)
            return Array.Empty<byte>();

        string? empresa;

        // This uses the alias passed in rather than the request claim, so it works without an
        // HttpContext. Database errors from this read are not caught and reach the caller.
        using (SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias))
        {
            empresa = await dbContext.Empresas.AsNoTracking()
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();
        }

        OpcionesReporteTabular conLogo = new()
        {
            Titulo = opciones?.Titulo,
            Subtitulo = opciones?.Subtitulo,
            Filtros = opciones?.Filtros ?? Array.Empty<KeyValuePair<string, string>>(),
            PieDePagina = string.IsNullOrEmpty(opciones?.PieDePagina)
                ? empresa?.Trim() ?? string.Empty
                : opciones.PieDePagina,
            Apaisada = opciones?.Apaisada ?? false,
            FontSize = opciones?.FontSize ?? 0f,
            SinTotales = opciones?.SinTotales ?? false,
            HojaInicial = opciones?.HojaInicial ?? 0
        };

        string xml = ReporteTabularBuilder.Construir(tabla, columnas, conLogo);

        // A missing logo leaves the layout unchanged, because InyectarLogo returns the XML as it
        // is.
        byte[]? logo = await LogoAsync(alias);
        string xmlConLogo = InyectarLogo(xml, logo);

        // The builder delegate is handed to ExportarPdf, which creates the report from the same
        // prepared XML.
        return FastReportRuntime.ExportarPdf(
            () => Armar(xmlConLogo, tabla, Array.Empty<KeyValuePair<string, string>>()),
            out _);
    }

    /// <summary>
    /// This overload wires the standard data loading into the generic export, after the logo has
    /// been injected into the design.
    /// </summary>
    private Task<ReporteArchivoDTO> ExportarAsync(
        ReporteArchivoDTO respuesta,
        string diseno,
        DataTable tabla,
        IReadOnlyList<KeyValuePair<string, string>> filtros,
        byte[]? logo,
        string formato,
        DataTable? extras = null)
    {
        return ExportarAsync(
            respuesta,
            InyectarLogo(diseno, logo),
            formato,
            xml => Armar(xml, tabla, filtros, extras));
    }

    private async Task<ReporteArchivoDTO> ExportarAsync(
        ReporteArchivoDTO respuesta,
        string xml,
        string formato,
        Func<string, FastReport.Report> armar)
    {
        try
        {
            // Any format other than "excel", in any letter case, goes through the PDF path.
            bool excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);

            byte[] contenido;

            if (excel)
            {
                // The Excel path prepares the report here, while the PDF path leaves preparation
                // to ExportarPdf.
                FastReportRuntime.EnsureReady();

                using FastReport.Report report = armar(xml);

                FastReportRuntime.AjustarRecorteTexto(report);

                report.Prepare();

                // The page count is 0 when no prepared pages are available.
                respuesta.Paginas = report.PreparedPages?.Count ?? 0;

                using var ms = new MemoryStream();

                using var excelExport = new FastReport.Export.OoXML.Excel2007Export
                {
                    Seamless = true,
                    Wysiwyg = false,
                    DataOnly = false
                };

                excelExport.Export(report, ms);

                contenido = ms.ToArray();
            }
            else
            {
                contenido = FastReportRuntime.ExportarPdf(() => armar(xml), out int paginas);

                respuesta.Paginas = paginas;
            }

            // With no alias claim, the file is stored under an empty alias.
            string alias = ObtenerAlias() ?? string.Empty;

            respuesta.ArchivoId = await _archivosTemporales.GuardarAsync(
                alias,
                contenido,
                respuesta.ContentType,
                respuesta.NombreArchivo);

            // An empty id means the file could not be stored. The response is marked failed even
            // though the report was rendered.
            if (string.IsNullOrEmpty(respuesta.ArchivoId))
            {
                respuesta.Success = false;
                respuesta.Error = CreateGenericError("No se pudo preparar el reporte para mostrarlo.");
            }

            return respuesta;
        }
        catch (Exception ex)
        {
            // Any failure while building, preparing, exporting or storing becomes a generic error
            // on the response. The method never throws.
            MyLogger.logger.Error(ex, "ReportesSistemaService: no se pudo dibujar el reporte.");

            respuesta.Success = false;
            respuesta.Error = CreateGenericError("No se pudo generar el reporte.");

            return respuesta;
        }
    }

    /// <summary>
    /// Arma el informe a partir del .frx y el dataset cargado con los datos de la
    /// consulta, y escribe el criterio que eligió el usuario en el rótulo de filtros.
    ///
    /// <para>Cuando la consulta trae un segundo dataset, se pasa por
    /// <paramref name="extras"/> y se registra con su propio nombre, que es con el que el
    /// diseño lo va a buscar.</para>
    /// </summary>
    private static FastReport.Report Armar(
        string xml,
        DataTable tabla,
        IReadOnlyList<KeyValuePair<string, string>> filtros,
        DataTable? extras = null)
    {
        var report = new FastReport.Report();

        try
        {
            // El dataset debe ir registrado con el nombre con el que el .frx lo busca.
            var dataset = new DataSet();

            // Working on a copy lets the table be renamed to "dt" without renaming the caller's
            // table. Extras keep their own TableName, which is the name the design looks for.
            DataTable copia = tabla.Copy();
            copia.TableName = NombreTabla;

            dataset.Tables.Add(copia);

            if (extras is not null)
                dataset.Tables.Add(extras.Copy());

            report.RegisterData(dataset);

            FastReport.Data.DataSourceBase? origen = report.GetDataSource(NombreTabla);

            // The registered sources are enabled so the loaded layout can bind to them.
            if (origen is not null)
                origen.Enabled = true;

            if (extras is not null)
            {
                FastReport.Data.DataSourceBase? aparte = report.GetDataSource(extras.TableName);

                if (aparte is not null)
                    aparte.Enabled = true;
            }

            report.LoadFromString(xml);

            EscribirFiltros(report, filtros);

            return report;
        }
        catch
        {
            // A report that fails halfway is disposed before the exception is rethrown. On
            // success, the caller owns the report and must dispose it.
            report.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Escribe el criterio del listado en el rótulo que la plantilla deja en su parte
    /// superior. Si no hay ninguno, el rótulo se oculta para no imprimir un paréntesis
    /// vacío encima del informe.
    /// </summary>
    internal static void EscribirFiltros(FastReport.Report report, IReadOnlyList<KeyValuePair<string, string>>? filtros)
    {
        // A layout without a text object named txtFiltros is left as it is.
        if (report.FindObject(ObjetoFiltros) is not FastReport.TextObject rotulo)
            return;

        if (filtros is null || filtros.Count == 0)
        {
            rotulo.Visible = false;
            return;
        }

        // The label text is interpreted as HTML tags when it is rendered.
        rotulo.TextRenderType = FastReport.TextRenderType.HtmlTags;
        rotulo.Text = ReporteTabularBuilder.TextoFiltros(filtros);
    }

    /// <summary>
    /// Incrusta el logo como base64 en la foto del informe. Si la foto ya traía
    /// <c>Image=</c> (el del Diseñador), se reemplaza por el embebido, que se agrega al
    /// final de los atributos del objeto. Sin logo o sin foto, el diseño queda igual.
    /// </summary>
    internal static string InyectarLogo(string xml, byte[]? logo)
    {
        if (logo is null || logo.Length == 0 || string.IsNullOrEmpty(xml))
            return xml;

        // The lazy [^>]*? parts keep the match inside a single tag, and the cierre group keeps a
        // trailing "/", so <PictureObject Name="logo"/> stays self-closing. Only the first
        // PictureObject named logo is matched.
        var regex = new Regex(
            "<PictureObject\\b(?<atributos>[^>]*?Name=\"" + ObjetoLogo + "\"[^>]*?)(?<cierre>/?)>",
            RegexOptions.IgnoreCase);

        Match match = regex.Match(xml);

        if (!match.Success)
            return xml;

        string base64 = Convert.ToBase64String(logo);

        // Si ya traía Image= (el del Diseñador), se reemplaza por el embebido.
        string atributos = match.Groups["atributos"].Value;
        // Any Image attribute already in the tag is removed, so the rebuilt tag never carries two
        // Image attributes; the embedded logo is then appended after the remaining attributes.
        atributos = Regex.Replace(atributos, "\\s+Image=\"[^\"]*\"", string.Empty, RegexOptions.IgnoreCase);

        string reemplazo = $"<PictureObject{atributos} Image=\"{base64}\"{match.Groups["cierre"].Value}>";

        // Removing and inserting at the same index swaps exactly the matched tag and leaves the
        // rest of the layout untouched.
        return xml.Remove(match.Index, match.Length).Insert(match.Index, reemplazo);
    }

    /// <summary>
    /// La foto del logo que se imprime al frente de los informes: parámetro
    /// <c>IMG_LOGITO</c> con el nombre y la imagen en <c>IMAGENES</c> con tipo 3.
    /// <c>null</c> si no hay parámetro, la imagen falta o no se puede leer; el informe se
    /// arma igual, sin logo.
    ///
    /// La búsqueda es por coincidencia de prefijo, en mayúsculas y sin el <c>.jpg</c>, no
    /// por igualdad exacta.
    /// </summary>
    public Task<byte[]?> ObtenerLogoAsync()
    {
        // The alias comes from the current request's claims, so this returns null outside a
        // request.
        return LogoAsync(ObtenerAlias());
    }

    private async Task<byte[]?> LogoAsync(string? alias)
    {
        if (string.IsNullOrEmpty(alias))
            return null;

        try
        {
            using SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias);

            string? nombre = await dbContext.Parametros.AsNoTracking()
                .Where(p => p.Codigo == ParametroLogo)
                .Select(p => p.Texto1)
                .FirstOrDefaultAsync();

            // A blank or missing IMG_LOGITO parameter means no logo, without querying the images.
            if (string.IsNullOrWhiteSpace(nombre))
                return null;

            // The name is upper-cased before ".JPG" is removed, so the extension is dropped in any
            // letter case. For example, " logito.jpg" becomes "LOGITO", which then matches any
            // TIPO 3 image whose name starts with LOGITO.
            string clave = nombre.ToUpperInvariant().Trim().Replace(".JPG", string.Empty);

            return await dbContext.Imagenes.AsNoTracking()
                .Where(i => i.Tipo == TipoImagenLogo
                            && i.Nombre != null
                            && i.Nombre.ToUpper().StartsWith(clave))
                .Select(i => i.Imagen)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning("No se pudo leer el logo para el reporte: {Mensaje}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// El nombre de la empresa para <c>{EMPRESA}</c> de las marcas de un diseño.
    /// </summary>
    private async Task<string> NombreEmpresaAsync()
    {
        string? alias = ObtenerAlias();

        if (string.IsNullOrEmpty(alias))
            return string.Empty;

        try
        {
            using SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias);

            string? nombre = await dbContext.Empresas.AsNoTracking()
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            return nombre?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning("No se pudo leer la empresa para el reporte: {Mensaje}", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// El pie de página de los reportes: el nombre de la empresa seguido de
    /// <c>" Usuario: "</c> y el del usuario. Si no se conoce la empresa, solo el usuario.
    /// </summary>
    public async Task<string> ObtenerPieDePaginaAsync()
    {
        string? alias = ObtenerAlias();
        string usuario = _httpContextAccessor.HttpContext?.User?.Identity?.Name ?? string.Empty;

        if (string.IsNullOrEmpty(alias))
            return usuario;

        try
        {
            using SabioDbContext.SabioDbContext dbContext = _sabioDbContextFactory.CreateDbContext(alias);

            string? nombre = await dbContext.Empresas.AsNoTracking()
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            // Example: a company named " MI EMPRESA " and user "admin" give "MI EMPRESA Usuario:
            // admin".
            return string.IsNullOrWhiteSpace(nombre) ? usuario : nombre.Trim() + " Usuario: " + usuario;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning("No se pudo leer la empresa para el pie del reporte: {Mensaje}", ex.Message);
            // Any database failure still yields a footer with the user name, which is empty when
            // there is no identity.
            return usuario;
        }
    }

    private static ReporteArchivoDTO NuevaRespuesta(string formato, string nombreArchivo, int filas)
    {
        bool excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);

        // A blank name becomes "reporte", so the file ends up as reporte.pdf or reporte.xlsx.
        string sinExtension = string.IsNullOrWhiteSpace(nombreArchivo) ? "reporte" : nombreArchivo.Trim();

        return new ReporteArchivoDTO
        {
            Filas = filas,
            NombreArchivo = excel ? sinExtension + ".xlsx" : sinExtension + ".pdf",
            ContentType = excel
                ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                : "application/pdf"
        };
    }
}
