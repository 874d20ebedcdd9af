/*
 * Builds the printable accounting listings for PDF or Excel output: journal, perceptions,
 * withholdings, VAT book and VAT summary, entries, balance, ledger, chart of accounts and a single
 * entry. Each public method uses the same steps: it replaces null filters with a default DTO, runs
 * the screen's query service and returns Fallo when the query fails. It then copies the rows into
 * a DataTable named "dt" and hands that table, with filter pairs, to IReportesSistemaService,
 * either against a stored template or as a tabular listing. Catalog names shown in headers are
 * read through a per-tenant DbContext, and those reads fall back to nulls on any error.
 */
using System.Data;
using static Comunes.FuncionesComunes;
using Comunes.Models.Menu;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Prepara los listados de contabilidad para la impresion: consulta los datos con el
/// servicio de cada consulta y los entrega al motor de reportes del sistema, de modo
/// que se impriman o descarguen como PDF o Excel (sin paginar).
/// </summary>
public class ImpresionContabilidadService : ServiceErrorBase, IImpresionContabilidadService
{
    // Nombre de la tabla de datos que se entrega al motor de reportes.
    private const string NombreTabla = "dt";

    // Tamaño de letra del listado de retenciones.
    private const float FuenteRetenciones = 6f;

    // Columnas del Listado de Retenciones: los nombres son los de las columnas de la
    // tabla de datos del detalle.
    private static readonly ColumnaReporteTabular[] ColumnasRetenciones =
    [
        new()
        {
            // Every Nombre must match a column that TablaRetencionesDetalle adds. That table also
            // carries columns not listed here, such as DOMICI, ASIENT or NUMINT. The thirteen
            // widths add up to 100: 8+5+17+7+8+20+5+5+5+5+5+5+5. ALICUO, a rate rather than an
            // amount, is the only column flagged NoSumar.
            Nombre = "CONSTA",
            Etiqueta = "Const.",
            Ancho = 8
        },
        new()
        {
            Nombre = "FECHA",
            Etiqueta = "Fecha",
            Ancho = 5,
            Formato = "dd/MM/yyyy"
        },
        new()
        {
            Nombre = "TITULA",
            Etiqueta = "Titular",
            Ancho = 17
        },
        new()
        {
            Nombre = "CUIT",
            Etiqueta = "CUIT",
            Ancho = 7
        },
        new()
        {
            Nombre = "NROCOM",
            Etiqueta = "Pago",
            Ancho = 8
        },
        new()
        {
            Nombre = "REGGAN",
            Etiqueta = "Concepto",
            Ancho = 20
        },
        new()
        {
            Nombre = "CONGAN",
            Etiqueta = "Cond.",
            Ancho = 5
        },
        new()
        {
            Nombre = "PAGACT",
            Etiqueta = "Pag.Act.",
            Ancho = 5,
            Formato = "c"
        },
        new()
        {
            Nombre = "MINIMO",
            Etiqueta = "Minimo",
            Ancho = 5,
            Formato = "c"
        },
        new()
        {
            Nombre = "FIJO",
            Etiqueta = "Fijo",
            Ancho = 5,
            Formato = "c"
        },
        new()
        {
            Nombre = "BASE",
            Etiqueta = "Sujeto",
            Ancho = 5,
            Formato = "c"
        },
        new()
        {
            Nombre = "ALICUO",
            Etiqueta = "Ali.",
            Ancho = 5,
            NoSumar = true
        },
        new()
        {
            Nombre = "TOTAL",
            Etiqueta = "Total",
            Ancho = 5,
            Formato = "c"
        }
    ];

    /// <summary>
    /// Columnas del Libro IVA en modo totalizado, con el ancho de cada una fijado
    /// explícito.
    /// </summary>
    private static readonly ColumnaReporteTabular[] ColumnasLibroIvaTotalizado =
    [
        new()
        {
            // These names must match the six common columns plus the totalized branch of
            // TablaLibroIva. Column "A" holds the row's Anulado value. The twelve widths add up to
            // 100. ALICU is a rate, so it is flagged NoSumar while the amount columns use the "c"
            // format.
            Nombre = "A",
            Etiqueta = "A",
            Ancho = 3
        },
        new()
        {
            Nombre = "FECHA",
            Etiqueta = "Fecha",
            Ancho = 7,
            Formato = "dd/MM/yyyy"
        },
        new()
        {
            Nombre = "COMPRO",
            Etiqueta = "Comprobante",
            Ancho = 13
        },
        new()
        {
            Nombre = "TITULA",
            Etiqueta = "Razon Social",
            Ancho = 20
        },
        new()
        {
            Nombre = "CUIT",
            Etiqueta = "CUIT",
            Ancho = 10
        },
        new()
        {
            Nombre = "COND",
            Etiqueta = "Cond.",
            Ancho = 4
        },
        new()
        {
            Nombre = "ALICU",
            Etiqueta = "Alicu",
            Ancho = 6,
            NoSumar = true
        },
        new()
        {
            Nombre = "NETO",
            Etiqueta = "Neto Grav",
            Ancho = 7,
            Formato = "c"
        },
        new()
        {
            Nombre = "NOGRAB",
            Etiqueta = "No Grav",
            Ancho = 7,
            Formato = "c"
        },
        new()
        {
            Nombre = "IVA",
            Etiqueta = "IVA",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "RETPER",
            Etiqueta = "Ret./Per.",
            Ancho = 7,
            Formato = "c"
        },
        new()
        {
            Nombre = "TOTAL",
            Etiqueta = "Total",
            Ancho = 10,
            Formato = "c"
        }
    ];

    /// <summary>
    /// Columnas del Libro IVA en modo detallado, con las netas e IVA por alícuota.
    /// </summary>
    private static readonly ColumnaReporteTabular[] ColumnasLibroIvaDetallado =
    [
        new()
        {
            // These names match the six common columns plus the detailed branch of TablaLibroIva.
            // There is no single rate column here: net and VAT are split into one pair per rate
            // (10.50, 21.00, 27.00), followed by the non-taxed, withholding and total columns. The
            // widths add up to 100: 2+6+12+8+7+4, then nine columns of 6, then 7.
            Nombre = "A",
            Etiqueta = "A",
            Ancho = 2
        },
        new()
        {
            Nombre = "FECHA",
            Etiqueta = "Fecha",
            Ancho = 6,
            Formato = "dd/MM/yyyy"
        },
        new()
        {
            Nombre = "COMPRO",
            Etiqueta = "Comprobante",
            Ancho = 12
        },
        new()
        {
            Nombre = "TITULA",
            Etiqueta = "Razon Social",
            Ancho = 8
        },
        new()
        {
            Nombre = "CUIT",
            Etiqueta = "CUIT",
            Ancho = 7
        },
        new()
        {
            Nombre = "COND",
            Etiqueta = "Cond",
            Ancho = 4
        },
        new()
        {
            Nombre = "NE1050",
            Etiqueta = "NET/10.50",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "IV1050",
            Etiqueta = "IVA/10.50",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "NE2100",
            Etiqueta = "NET/21.00",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "IV2100",
            Etiqueta = "IVA/21.00",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "NE2700",
            Etiqueta = "NET/27.00",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "IV2700",
            Etiqueta = "IVA/27.00",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "NOGRAB",
            Etiqueta = "NO Grab.",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "RETPER",
            Etiqueta = "Ret/Per",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "OTRARE",
            Etiqueta = "Otras Ret.",
            Ancho = 6,
            Formato = "c"
        },
        new()
        {
            Nombre = "TOTAL",
            Etiqueta = "Total",
            Ancho = 7,
            Formato = "c"
        }
    ];

    // Servicios de los que se toman los datos existentes. No se duplica ninguna consulta:
    // lo que la pantalla muestra es lo que se imprime, con los mismos filtros.
    private readonly ILibroDiarioService _libroDiarioService;
    private readonly IPercepcionesConsultaService _percepcionesService;
    private readonly IRetencionesConsultaService _retencionesService;
    private readonly ILibroIvaService _libroIvaService;
    private readonly IContabilidadConsultasService _contabilidadConsultasService;
    private readonly IPlanCuentasService _planCuentasService;

    // Servicios transversales a todas las impresiones del sistema: sólo prepara y entrega.
    private readonly IReportesSistemaService _reportesSistemaService;

    // Fábrica de conexiones por empresa: se usa para resolver los nombres de los
    // catálogos que aparecen en el filtro de las impresiones.
    private readonly ISabioDbContextFactory _sabioDbContextFactory;

    // Configuración del sistema: se consulta para saber si el menú habilita la descarga
    // del libro IVA Ventas al cliente.
    private readonly ISistemaConfigService _sistemaConfigService;

    /// <summary>
    /// Gives access to the current request's user. The service reads the "Alias" claim for tenant
    /// connections, the "Cliente" role and "UserId" claim for the client download, and
    /// Identity.Name for the VAT summary's user field. When there is no HttpContext, each of these
    /// reads yields null or empty.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// The constructor only stores the injected services. No query or connection is opened until
    /// one of the Imprimir methods runs.
    /// </summary>
    public ImpresionContabilidadService(
        ILibroDiarioService libroDiarioService,
        IPercepcionesConsultaService percepcionesService,
        IRetencionesConsultaService retencionesService,
        ILibroIvaService libroIvaService,
        IContabilidadConsultasService contabilidadConsultasService,
        IPlanCuentasService planCuentasService,
        IReportesSistemaService reportesSistemaService,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IHttpContextAccessor httpContextAccessor
    )
    {
        _libroDiarioService = libroDiarioService;
        _percepcionesService = percepcionesService;
        _retencionesService = retencionesService;
        _libroIvaService = libroIvaService;
        _contabilidadConsultasService = contabilidadConsultasService;
        _planCuentasService = planCuentasService;
        _reportesSistemaService = reportesSistemaService;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Alias de la empresa activa del token, del que se arma la fábrica por tenant.
    /// Puede ser nulo si no hay contexto HTTP (tests) o no está autenticado.
    /// </summary>
    private string ObtenerAlias()
        => _httpContextAccessor.HttpContext?.User?.Claims
               ?.FirstOrDefault(c => c.Type == "Alias")?.Value;

    /// <summary>
    /// Libro Diario en la salida pedida, con los filtros de la pantalla como filtros
    /// informativos.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirLibroDiarioAsync(LibroDiarioFiltrosDTO filtros, string formato)
    {
        // Replacing a null argument with a fresh DTO means neither the query nor
        // FiltrosLibroDiario dereferences null. The query then runs with whatever defaults the DTO
        // declares.
        filtros ??= new LibroDiarioFiltrosDTO();

        LibroDiarioResponseDTO consulta = await _libroDiarioService.ConsultarAsync(filtros);
        // An unsuccessful query stops here without rendering. Fallo passes on the service's own
        // error and builds the file name from the same base, "libro-diario", that the successful
        // path uses.
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "libro-diario");
        }

        // This uses the stored LibroDiarioConsulta template: the table, the declared filters, the
        // requested format and the base file name are passed as they are.
        ReporteArchivoDTO archivo = await _reportesSistemaService.RenderizarAsync(
            EReportesSistema.LibroDiarioConsulta,
            TablaLibroDiario(consulta.Filas),
            FiltrosLibroDiario(filtros),
            formato,
            "libro-diario");

        return archivo;
    }

    /// <summary>
    /// Columnas del Libro Diario: OCULTA y PRESUP se cargan como 0/1.
    /// </summary>
    private static DataTable TablaLibroDiario(List<LibroDiarioFilaDTO> filas)
    {
        // The table name, column names and column types are what the template reads. Rows.Add
        // fills values by position, so the order of these Columns.Add calls and the order of the
        // arguments in the Rows.Add below must stay aligned.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("TIPO", typeof(short));
        dt.Columns.Add("NUMERO", typeof(int));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("CONCEP", typeof(string));
        dt.Columns.Add("REGLON", typeof(short));
        dt.Columns.Add("CUENTA", typeof(string));
        dt.Columns.Add("NOMBRE", typeof(string));
        dt.Columns.Add("DEBE", typeof(decimal));
        dt.Columns.Add("HABER", typeof(decimal));
        dt.Columns.Add("COMPRO", typeof(string));
        dt.Columns.Add("NROCOM", typeof(string));
        dt.Columns.Add("TITULA", typeof(string));
        dt.Columns.Add("OCULTA", typeof(short));
        dt.Columns.Add("CENCOS", typeof(short));
        dt.Columns.Add("DESCEN", typeof(string));
        dt.Columns.Add("PRESUP", typeof(short));

        // An empty list yields a table with columns and no rows. Null strings are stored as empty
        // strings, and the two booleans go through Bandera, so a true value becomes (short)1.
        foreach (LibroDiarioFilaDTO f in filas)
        {
            // The row's Origen value is stored in the TIPO column, and NombreCentro is stored in
            // DESCEN, next to the CENCOS code.
            dt.Rows.Add(
                f.Origen,
                f.Numero,
                f.Fecha,
                f.Concepto ?? string.Empty,
                f.Reglon,
                f.Cuenta ?? string.Empty,
                f.Nombre ?? string.Empty,
                f.Debe,
                f.Haber,
                f.Compro ?? string.Empty,
                f.Nrocom ?? string.Empty,
                f.Titular ?? string.Empty,
                Bandera(f.Oculta),
                f.Cencos,
                f.NombreCentro ?? string.Empty,
                Bandera(f.Presupuesto)
            );
        }

        return dt;
    }

    /// <summary>
    /// Filtros informativos del listado, con las mismas claves de la pantalla.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosLibroDiario(LibroDiarioFiltrosDTO f)
    {
        // The call order is the order in which the pairs are printed. Numero skips zero or
        // negative values, Fecha skips null dates and Marca skips false flags, so a DTO left at
        // zero, null and false produces an empty list.
        List<KeyValuePair<string, string>> filtros = new();
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Numero(filtros, "Cen. Costo", f.CentroCosto);
        Numero(filtros, "Mes", f.Mes);
        Marca(filtros, "Resumido", f.Resumido);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Numero(filtros, "Uni. Negocio", f.Unineg);
        Numero(filtros, "Año", f.Ano);
        Marca(filtros, "Fin de Mes", f.FinDeMes);
        Numero(filtros, "N° Hoja Desde", f.HojaInicial);
        // PrefijarHaber is declared under the label "Con prefijo 'a'". Like the other Marca
        // entries, it carries an empty value and appears only when true.
        Marca(filtros, "Con prefijo 'a'", f.PrefijarHaber);
        Marca(filtros, "Reales", f.Reales);
        Marca(filtros, "Presupuesto", f.Presupuesto);
        return filtros;
    }

    /// <summary>
    /// Percepciones y Ret.Percep. en la salida pedida; los filtros usan las mismas
    /// claves de la pantalla.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirPercepcionesAsync(
        PercepcionesFiltrosDTO filtros,
        string formato
    )
    {
        // A null argument becomes an empty filter DTO, for the same reason as in the journal.
        filtros ??= new PercepcionesFiltrosDTO();

        PercepcionesResponseDTO consulta = await _percepcionesService.ConsultarAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "percepciones");
        }

        // Perceptions render with the ConsultasViejasPrecep template under the base file name
        // "percepciones", which Fallo also uses on failure.
        ReporteArchivoDTO archivo = await _reportesSistemaService.RenderizarAsync(
            EReportesSistema.ConsultasViejasPrecep,
            TablaPercepciones(consulta.Filas),
            FiltrosPercepciones(filtros),
            formato,
            "percepciones");

        return archivo;
    }

    /// <summary>
    /// Columnas de las percepciones; los importes de la consulta se cargan como double.
    /// </summary>
    private static DataTable TablaPercepciones(List<PercepcionFilaDTO> filas)
    {
        // The amount columns NETO through PER_GAN are typed double, and the row values are cast to
        // match. DEDNET and DEDALI stay decimal, as the DTO gives them. Changing a column type
        // here changes what the template receives.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("CLIE_PROV", typeof(string));
        dt.Columns.Add("COMPRO", typeof(string));
        dt.Columns.Add("NROCOM", typeof(string));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("NETO", typeof(double));
        dt.Columns.Add("IVA", typeof(double));
        dt.Columns.Add("TOTAL", typeof(double));
        dt.Columns.Add("PER_IVA", typeof(double));
        dt.Columns.Add("PER_IBR", typeof(double));
        dt.Columns.Add("PER_GAN", typeof(double));
        dt.Columns.Add("TITULA", typeof(string));
        dt.Columns.Add("IDENTI", typeof(int));
        dt.Columns.Add("CUIT", typeof(string));
        dt.Columns.Add("DOMICI", typeof(string));
        dt.Columns.Add("INGBRU", typeof(string));
        dt.Columns.Add("CODPOS", typeof(string));
        dt.Columns.Add("DEDNET", typeof(decimal));
        dt.Columns.Add("DEDALI", typeof(decimal));
        dt.Columns.Add("TIPO", typeof(short));
        dt.Columns.Add("SIGNO", typeof(string));

        foreach (PercepcionFilaDTO f in filas)
        {
            // Each cast to double or int matches the type of its target column above. Strings fall
            // back to empty when null.
            dt.Rows.Add(
                f.ClienteProveedor ?? string.Empty,
                f.Compro ?? string.Empty,
                f.Nrocom ?? string.Empty,
                f.Fecha,
                (double)f.Neto,
                (double)f.Iva,
                (double)f.Total,
                (double)f.PercepcionIva,
                (double)f.PercepcionIibb,
                (double)f.PercepcionGanancias,
                f.Titular ?? string.Empty,
                (int)f.Identificacion,
                f.Cuit ?? string.Empty,
                f.Domicilio ?? string.Empty,
                f.IngresosBrutos ?? string.Empty,
                f.CodigoPostal ?? string.Empty,
                f.Dednet,
                f.Dedali,
                f.TipoComprobante,
                f.Signo ?? string.Empty
            );
        }

        return dt;
    }

    /// <summary>
    /// Filtros informativos de las percepciones, con las mismas claves de la pantalla.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosPercepciones(PercepcionesFiltrosDTO f)
    {
        List<KeyValuePair<string, string>> filtros = new();
        Texto(filtros, "Comprobante", f.Compro);
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Marca(filtros, "Incluye Libro Banco", f.IncluyeLibroBanco);
        // The label for the account depends on Tipo: 1 prints "Cliente" and any other value prints
        // "Proveedor". Numero still drops the pair when CtaCte is 0.
        Numero(filtros, f.Tipo == 1 ? "Cliente" : "Proveedor", f.CtaCte);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Marca(filtros, "Solo Percepciones Nacionales", f.SoloIva);
        Texto(filtros, "Contabilizadas en", f.CuentaIibb);
        Marca(filtros, "Solo Percepciones Provinciales", f.SoloIibb);
        Numero(filtros, "Tipo de Impuesto", f.Impuesto);
        Marca(filtros, "Solo Percepciones Municipales", f.SoloMunicipalGanancias);
        return filtros;
    }

    /// <summary>
    /// Listado de Retenciones en la salida pedida. El agrupamiento por cuenta
    /// corriente usa la plantilla, como los demás listados; el detalle por renglón
    /// sale como listado tabular apaisado.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirRetencionesAsync(RetencionesFiltrosDTO filtros, string formato)
    {
        // A null argument becomes an empty filter DTO, so both the query and FiltrosRetenciones
        // can read its members.
        filtros ??= new RetencionesFiltrosDTO();

        RetencionesResponseDTO consulta = await _retencionesService.ConsultarAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "retenciones");
        }

        // The type name is looked up once, before the branch, because both the filter list and the
        // tabular title use it. It is null when there is no alias, when the type is not positive,
        // or when the lookup fails.
        string nombreTipo = await NombreTipoRetencionAsync(filtros.Tipo);
        var filtrosDeclarados = FiltrosRetenciones(filtros, nombreTipo);

        // Grouping by current account switches to the stored ConsultaRetenciones template with the
        // grouped table. Otherwise the detailed table is printed as a tabular listing with
        // ColumnasRetenciones.
        if (filtros.AgruparPorCtaCte)
        {
            return await _reportesSistemaService.RenderizarAsync(
                EReportesSistema.ConsultaRetenciones,
                TablaRetencionesAgrupadas(consulta.Filas),
                filtrosDeclarados,
                formato,
                "retenciones");
        }

        // The title becomes "Listado de: <type name>" when a name was read, and "Listado de
        // Retenciones" otherwise. The page is landscape and uses FuenteRetenciones (6) so the
        // thirteen columns fit.
        return await _reportesSistemaService.RenderizarTabularAsync(
            TablaRetencionesDetalle(consulta.Filas),
            ColumnasRetenciones,
            new OpcionesReporteTabular
            {
                Titulo =
                    string.IsNullOrWhiteSpace(nombreTipo)
                        ? "Listado de Retenciones"
                        : "Listado de: " + nombreTipo,
                Filtros = filtrosDeclarados,
                Apaisada = true,
                FontSize = FuenteRetenciones
            },
            formato,
            "retenciones");
    }

    /// <summary>
    /// Columnas de la vista agrupada por cuenta corriente: el proveedor lleva su
    /// número, titular y CUIT en una sola columna.
    /// </summary>
    private static DataTable TablaRetencionesAgrupadas(List<RetencionFilaDTO> filas)
    {
        // The grouped layout has its own column names, such as PROVEEDOR, CONSTANCIA and BASE_IMP.
        // They are not shared with the detail table, so a rename has to follow the template, not
        // ColumnasRetenciones.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("PROVEEDOR", typeof(string));
        dt.Columns.Add("COMPRO", typeof(string));
        dt.Columns.Add("NROCOM", typeof(string));
        dt.Columns.Add("MONTO", typeof(decimal));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("TIP", typeof(string));
        dt.Columns.Add("CONSTANCIA", typeof(string));
        dt.Columns.Add("BASE_IMP", typeof(decimal));
        dt.Columns.Add("ALICUO", typeof(decimal));
        dt.Columns.Add("TOTAL", typeof(decimal));
        dt.Columns.Add("ASIENT", typeof(int));

        foreach (RetencionFilaDTO f in filas)
        {
            // The PROVEEDOR column combines number, trimmed holder and trimmed CUIT. For example,
            // Numtit 15, Titular "ABC  " and Cuit "20-1 " give "15-ABC 20-1". With a null holder
            // and a null CUIT, the text "15- " is trimmed to "15-".
            dt.Rows.Add(
                $"{f.Numtit}-{f.Titular?.Trim()} {f.Cuit?.Trim()}".Trim(),
                f.Compro ?? string.Empty,
                f.Nrocom ?? string.Empty,
                f.Monto,
                f.Fecha,
                f.ComproRetencion ?? string.Empty,
                f.NumeroConstancia ?? string.Empty,
                f.Base,
                f.Alicuota,
                f.Total,
                f.Asiento
            );
        }

        return dt;
    }

    /// <summary>
    /// Un renglon por retencion, con cada dato en su propia columna.
    /// </summary>
    private static DataTable TablaRetencionesDetalle(List<RetencionFilaDTO> filas)
    {
        // The detail table carries every field of the row, including address, locality, tax data
        // and entry numbers. Only the columns named in ColumnasRetenciones are listed, so new
        // printed columns must be added both here and there.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("COMPRO", typeof(string));
        dt.Columns.Add("NROCOM", typeof(string));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("TIP", typeof(string));
        dt.Columns.Add("CONSTA", typeof(string));
        dt.Columns.Add("TITULA", typeof(string));
        dt.Columns.Add("CUIT", typeof(string));
        dt.Columns.Add("BASE", typeof(decimal));
        dt.Columns.Add("ALICUO", typeof(decimal));
        dt.Columns.Add("TOTAL", typeof(decimal));
        dt.Columns.Add("DOMICI", typeof(string));
        dt.Columns.Add("LOCALI", typeof(string));
        dt.Columns.Add("IMPUES", typeof(string));
        dt.Columns.Add("REGGAN", typeof(string));
        dt.Columns.Add("CONGAN", typeof(string));
        dt.Columns.Add("PAGMES", typeof(decimal));
        dt.Columns.Add("PAGACT", typeof(decimal));
        dt.Columns.Add("MINIMO", typeof(decimal));
        dt.Columns.Add("FIJO", typeof(decimal));
        dt.Columns.Add("YARETE", typeof(decimal));
        dt.Columns.Add("INGBRU", typeof(string));
        dt.Columns.Add("ASIENT", typeof(int));
        dt.Columns.Add("NUMINT", typeof(int));

        foreach (RetencionFilaDTO f in filas)
        {
            // NombreRetencion is stored in IMPUES, and NumeroConstancia in CONSTA, the first
            // printed column.
            dt.Rows.Add(
                f.Compro ?? string.Empty,
                f.Nrocom ?? string.Empty,
                f.Fecha,
                f.ComproRetencion ?? string.Empty,
                f.NumeroConstancia ?? string.Empty,
                f.Titular ?? string.Empty,
                f.Cuit ?? string.Empty,
                f.Base,
                f.Alicuota,
                f.Total,
                f.Domicilio ?? string.Empty,
                f.Localidad ?? string.Empty,
                f.NombreRetencion ?? string.Empty,
                f.RegimenGanancias ?? string.Empty,
                f.CondicionGanancias ?? string.Empty,
                f.PagadoMes,
                f.PagadoActual,
                f.Minimo,
                f.Fijo,
                f.YaRetenido,
                f.IngresosBrutos ?? string.Empty,
                f.Asiento,
                f.Numint
            );
        }

        return dt;
    }

    /// <summary>
    /// Filtros del listado, con las claves de la pantalla; el tipo se declara por su
    /// nombre de catálogo cuando se pudo leer.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosRetenciones(
        RetencionesFiltrosDTO f,
        string nombreTipo
    )
    {
        // The type pair is added only when Tipo has a positive value. It shows the catalog name
        // when one was read; otherwise it shows the number in invariant culture, so Tipo 3 without
        // a name prints "3".
        List<KeyValuePair<string, string>> filtros = new();
        if (f.Tipo.HasValue && f.Tipo.Value > 0)
        {
            filtros.Add(
                new KeyValuePair<string, string>(
                    "Tipo de Retencion",
                    string.IsNullOrWhiteSpace(nombreTipo)
                        ? f.Tipo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : nombreTipo
                )
            );
        }

        Numero(filtros, "Cuenta", f.CtaCte);
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Texto(filtros, "Comprob.", f.Compro);
        Marca(filtros, "Ver agrupado por Cta.Cte", f.AgruparPorCtaCte);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        return filtros;
    }

    /// <summary>
    /// Adds the pair only for positive values, so zero means "not filtered" and is never printed.
    /// The number is written in invariant culture, so 1234 prints as "1234".
    /// </summary>
    private static void Numero(
        List<KeyValuePair<string, string>> lista,
        string etiqueta,
        int valor
    )
    {
        if (valor > 0)
        {
            lista.Add(new KeyValuePair<string, string>(etiqueta, valor.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// A null date adds nothing. A present date is written as dd/MM/yyyy in invariant culture, so
    /// the separator is always "/" whatever the server culture.
    /// </summary>
    private static void Fecha(
        List<KeyValuePair<string, string>> lista,
        string etiqueta,
        DateTime? valor
    )
    {
        if (valor.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>(etiqueta, valor.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// A true flag is declared by its label alone, with an empty value. SubtituloMayor checks for
    /// that empty value and prints such labels without a colon. A false flag adds nothing.
    /// </summary>
    private static void Marca(
        List<KeyValuePair<string, string>> lista,
        string etiqueta,
        bool valor
    )
    {
        if (valor)
        {
            lista.Add(new KeyValuePair<string, string>(etiqueta, string.Empty));
        }
    }

    /// <summary>
    /// Nombre del tipo de retención del catálogo Tipocom, en una conexión propia; si
    /// falla se devuelve nulo, porque la sección de filtros se imprime igual sin el
    /// nombre.
    /// </summary>
    private async Task<string> NombreTipoRetencionAsync(short? tipo)
    {
        // No connection is opened when there is no tenant alias or no positive type. Null goes
        // back to the caller, which then uses the generic title and the numeric type.
        string alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias) || !tipo.HasValue || tipo.Value <= 0)
        {
            return null;
        }

        try
        {
            // The context is created for the tenant named by the alias and disposed when the
            // method returns. The query is read-only, using AsNoTracking.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Takes the name of the first Tipocom row whose Numero matches, trimmed. The result is
            // null when no row matches.
            return (await db.Tipocom.AsNoTracking()
                    .Where(t => t.Numero == tipo.Value)
                    .Select(t => t.Nombre)
                    .FirstOrDefaultAsync())?.Trim();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, as a warning. Returning null lets the listing
            // print with the numeric type instead of failing.
            MyLogger.logger.Warning(
                "No se pudo leer el nombre del tipo de retención: {Mensaje}",
                ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Libro IVA Ventas/Compras en la salida pedida: los datos se cargan una vez y se
    /// reparten en dataset + filtros + parámetros del diseño guardado.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirLibroIvaAsync(LibroIvaFiltrosDTO filtros, string formato)
    {
        // A null argument becomes an empty filter DTO. ImprimirIvaVentasDelClienteAsync also
        // reaches this method, with filters it builds itself.
        filtros ??= new LibroIvaFiltrosDTO();

        LibroIvaConsultaDTO consulta = await _libroIvaService.ConsultarAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "libro-iva");
        }

        // TipoLibro 1 selects the sales book, and any other value selects purchases. " -
        // Detallado" is appended based on the Totalizado flag of the query result, not the
        // filter's flag.
        string titulo = filtros.TipoLibro == 1 ? "Libro I.V.A. Ventas" : "Libro I.V.A. Compras";
        if (!consulta.Totalizado)
        {
            titulo += " - Detallado";
        }

        // Nombres de catálogo de los códigos del filtro y datos de la empresa para el
        // encabezado; si no se pueden leer, los parámetros quedan en blanco.
        DatosLibroIva datos = await DatosLibroIvaAsync(filtros);

        // Builds the named parameters for the stored design. HOJINI is null when HojaInicial is 0.
        // PTOVTA is null when blank and trimmed otherwise. The six company values are null
        // whenever DatosLibroIvaAsync returned no company.
        var parametros = new ParametrosImpresion()
            .Fecha("FECDSD", filtros.FechaDesde)
            .Codigo("UNINEG", filtros.Unineg, datos.UniNeg)
            .Marca("TOTALI", consulta.Totalizado)
            .Fecha("FECHST", filtros.FechaHasta)
            .Codigo("TIPMOV", filtros.TipMov, datos.TipMov)
            .Marca("DETALL", !consulta.Totalizado)
            .Valor("HOJINI", filtros.HojaInicial != 0 ? filtros.HojaInicial : null)
            .Marca("EXCLUYE", filtros.ExcluirTipMov)
            .Valor("PTOVTA", string.IsNullOrWhiteSpace(filtros.PtoVta) ? null : filtros.PtoVta.Trim())
            .Filtros(FiltrosLibroIva(filtros, datos))
            .Valor("EMPRESA", datos.Empresa?.Nombre)
            .Valor("CUIT_EMPRESA", datos.Empresa?.Cuit)
            .Valor("INGBRU", datos.Empresa?.Ingbru)
            .Valor("REGIVA", datos.Empresa?.RegIva)
            .Valor("DOMICILIO", datos.Empresa?.Domicilio)
            .Valor("LOCALIDAD", datos.Empresa?.Localidad);

        // The column set and the table branch are both chosen from consulta.Totalizado, so the
        // column names always exist in the table. The page is landscape at font size 7, and
        // HojaInicial and the parameters go to the stored design.
        return await _reportesSistemaService.RenderizarTabularAsync(
            TablaLibroIva(consulta.Filas, consulta.Totalizado),
            consulta.Totalizado ? ColumnasLibroIvaTotalizado : ColumnasLibroIvaDetallado,
            new OpcionesReporteTabular
            {
                Titulo = titulo,
                Subtitulo = SubtituloLibroIva(filtros, datos.Empresa),
                Apaisada = true,
                FontSize = 7f,
                HojaInicial = filtros.HojaInicial,
                DisenoGuardado = EReportesSistema.LibroBancoPrecep,
                Parametros = parametros.Valores
            },
            formato,
            "libro-iva");
    }

    /// <summary>
    /// Filtros informativos del Libro IVA, con las etiquetas de la pantalla.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosLibroIva(
        LibroIvaFiltrosDTO f,
        DatosLibroIva datos
    )
    {
        // Business unit and movement type are declared only by catalog name, so they disappear
        // when the name lookup failed. "Excluir Tipo de Mov." appears only when a movement type is
        // also chosen. Exactly one of "Totalizado" or "Detallado" is declared, based on the
        // filter's flag.
        List<KeyValuePair<string, string>> filtros = new();
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Texto(filtros, "Unidad de Negocio", datos.UniNeg);
        Texto(filtros, "Tipo de Mov.", datos.TipMov);
        Marca(filtros, "Excluir Tipo de Mov.", f.ExcluirTipMov && f.TipMov != 0);
        Texto(filtros, "Pto. de Venta", f.PtoVta);
        Marca(filtros, "Totalizado", f.Totalizado);
        Marca(filtros, "Detallado", !f.Totalizado);
        return filtros;
    }

    /// <summary>
    /// Company data for the header and the parameters: every field is already trimmed, and RegIva
    /// and Localidad hold catalog names, not codes.
    /// </summary>
    private sealed record EmpresaLibroIva(
        string Nombre,
        string Cuit,
        string Ingbru,
        string RegIva,
        string Domicilio,
        string Localidad);

    /// <summary>
    /// Empresa is null when there is no alias, no company row or a read error. UniNeg and TipMov
    /// are null when their code is 0 or no name was found.
    /// </summary>
    private sealed record DatosLibroIva(EmpresaLibroIva Empresa, string UniNeg, string TipMov);

    /// <summary>
    /// Datos que el layout guardado espera como parámetros: empresa (membrete) y los
    /// nombres de los catálogos de unidad de negocio y de movimiento del filtro. Todo se
    /// lee en una conexión propia; si falla, se devuelve sin datos.
    /// </summary>
    private async Task<DatosLibroIva> DatosLibroIvaAsync(LibroIvaFiltrosDTO filtros)
    {
        // Without a tenant alias, no connection is opened and every value comes back null.
        string alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new DatosLibroIva(null, null, null);
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // A code of 0 means no filter, so the lookup is skipped. The name is trimmed later,
            // when the record is built.
            string uniNeg = filtros.Unineg == 0
                ? null
                : await db.Unidadnegocio.AsNoTracking()
                    .Where(u => u.Numero == filtros.Unineg)
                    .Select(u => u.Nombre)
                    .FirstOrDefaultAsync();
            string tipMov = filtros.TipMov == 0
                ? null
                : await db.Tipomov.AsNoTracking()
                    .Where(t => t.Numero == filtros.TipMov)
                    .Select(t => t.Nombre)
                    .FirstOrDefaultAsync();
            // The header uses the first row of Empresas. If there is none, the catalog names read
            // so far are still returned.
            var empresa = await db.Empresas.AsNoTracking().FirstOrDefaultAsync();
            if (empresa == null)
            {
                return new DatosLibroIva(null, uniNeg?.Trim(), tipMov?.Trim());
            }

            // The company stores codes for its VAT regime and locality. Each code is turned into
            // its catalog name with a separate query on the same context.
            string regIva = await db.Regiva.AsNoTracking()
                .Where(r => r.Numero == empresa.Regiva)
                .Select(r => r.Nombre)
                .FirstOrDefaultAsync();
            string localidad = await db.Localidades.AsNoTracking()
                .Where(l => l.Numero == empresa.Locali)
                .Select(l => l.Nombre)
                .FirstOrDefaultAsync();
            return new DatosLibroIva(
                new EmpresaLibroIva(
                    empresa.Nombre?.Trim(),
                    empresa.Cuit?.Trim(),
                    empresa.Ingbru?.Trim(),
                    regIva?.Trim(),
                    empresa.Domici?.Trim(),
                    localidad?.Trim()),
                uniNeg?.Trim(),
                tipMov?.Trim());
        }
        catch (Exception ex)
        {
            // Any error, including one after some names were read, discards everything and returns
            // all nulls. The listing then prints without a company header and without catalog
            // names.
            MyLogger.logger.Warning(
                "No se pudieron leer los datos de la empresa para el Libro IVA: {Mensaje}",
                ex.Message);
            return new DatosLibroIva(null, null, null);
        }
    }

    /// <summary>
    /// Builds the HTML subtitle for the VAT book. It always shows the date range, and it adds the
    /// company lines only when a company was read.
    /// </summary>
    private static string SubtituloLibroIva(LibroIvaFiltrosDTO filtros, EmpresaLibroIva empresa)
    {
        // Fechas del filtro y, si se pudo leer la empresa, su razón social, RegIVA,
        // CUIT, II.BB. y la dirección.
        string desde = (filtros.FechaDesde ?? DateTime.Today).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        string hasta = (filtros.FechaHasta ?? DateTime.Today).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // A missing date prints as today's date. With neither date set, both sides show today in
        // dd/MM/yyyy.
        string subtitulo = "<b>Desde: </b>" + desde + " <b>| Hasta:</b> " + hasta;
        if (empresa == null)
        {
            return subtitulo;
        }

        // Adds two lines separated by "\n": the bold-labelled company name, regime, CUIT and
        // gross-income number, then the address and locality. A null field prints as empty text
        // between the separators.
        return subtitulo
               + $"\n <b>Razon Social:</b> {empresa.Nombre} <b>| RegIva:</b> {empresa.RegIva} <b>| CUIT:</b> {empresa.Cuit} <b>| I.B.:</b> {empresa.Ingbru}"
               + "\n" + empresa.Domicilio + " - " + empresa.Localidad;
    }

    /// <summary>
    /// Columnas del Libro IVA: las comunes a ambos modos más las de importes del
    /// totalizado o del detallado.
    /// </summary>
    private static DataTable TablaLibroIva(List<LibroIvaFilaDTO> filas, bool totalizado)
    {
        // The six common columns come first in both modes, and the amount columns that follow
        // depend on the flag. Each Rows.Add below lists its values in exactly that column order.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("A", typeof(string));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("COMPRO", typeof(string));
        dt.Columns.Add("TITULA", typeof(string));
        dt.Columns.Add("CUIT", typeof(string));
        dt.Columns.Add("COND", typeof(string));

        if (totalizado)
        {
            dt.Columns.Add("ALICU", typeof(decimal));
            dt.Columns.Add("NETO", typeof(decimal));
            dt.Columns.Add("NOGRAB", typeof(decimal));
            dt.Columns.Add("IVA", typeof(decimal));
            dt.Columns.Add("RETPER", typeof(decimal));
            dt.Columns.Add("TOTAL", typeof(decimal));
            foreach (LibroIvaFilaDTO f in filas)
            {
                // Unlike the other tables, string values here are passed without replacing nulls.
                // Column A receives the row's Anulado value.
                dt.Rows.Add(
                    f.Anulado,
                    f.Fecha,
                    f.Comprobante,
                    f.Titular,
                    f.Cuit,
                    f.Condicion,
                    f.Alicuota,
                    f.Neto,
                    f.NoGravado,
                    f.Iva,
                    f.RetPer,
                    f.Total
                );
            }
        }
        else
        {
            // The detailed mode holds net and VAT per rate (10.50, 21.00, 27.00), followed by
            // non-taxed, withholdings, other withholdings and total. These are the names
            // ColumnasLibroIvaDetallado expects.
            dt.Columns.Add("NE1050", typeof(decimal));
            dt.Columns.Add("IV1050", typeof(decimal));
            dt.Columns.Add("NE2100", typeof(decimal));
            dt.Columns.Add("IV2100", typeof(decimal));
            dt.Columns.Add("NE2700", typeof(decimal));
            dt.Columns.Add("IV2700", typeof(decimal));
            dt.Columns.Add("NOGRAB", typeof(decimal));
            dt.Columns.Add("RETPER", typeof(decimal));
            dt.Columns.Add("OTRARE", typeof(decimal));
            dt.Columns.Add("TOTAL", typeof(decimal));
            foreach (LibroIvaFilaDTO f in filas)
            {
                dt.Rows.Add(
                    f.Anulado,
                    f.Fecha,
                    f.Comprobante,
                    f.Titular,
                    f.Cuit,
                    f.Condicion,
                    f.Neto1050,
                    f.Iva1050,
                    f.Neto2100,
                    f.Iva2100,
                    f.Neto2700,
                    f.Iva2700,
                    f.NoGravado,
                    f.RetPer,
                    f.OtrasRet,
                    f.Total
                );
            }
        }

        return dt;
    }

    /// <summary>
    /// Resumen del Libro IVA en la salida pedida, con una fila de parámetros que
    /// lleva las fechas, el tipo de IVA y el usuario.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirResumenIvaAsync(LibroIvaResumenFiltrosDTO filtros, string formato)
    {
        // A null argument becomes an empty filter DTO. Its missing dates then print as today in
        // the parameter row.
        filtros ??= new LibroIvaResumenFiltrosDTO();

        LibroIvaResumenDTO consulta = await _libroIvaService.ConsultarResumenAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "resumen-iva");
        }

        // The data table holds the summary lines, and a second table named "params" carries the
        // header values.
        DataTable dt = TablaResumenIva(consulta.Filas);

        // Fila de parámetros del reporte.
        DataTable parametros = new("params");
        // The parameter columns are added without a type, so they hold strings. The report reads
        // them from the single row added below.
        parametros.Columns.Add("FECDSD");
        parametros.Columns.Add("FECHST");
        parametros.Columns.Add("TIPIVA");
        parametros.Columns.Add("USUARI");
        // Dates here use dots (dd.MM.yyyy), unlike the slash format used elsewhere, and a missing
        // date becomes today. TIPIVA comes from the query result. USUARI is the authenticated
        // name, or empty when there is no user.
        parametros.Rows.Add(
            (filtros.FechaDesde ?? DateTime.Today).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            (filtros.FechaHasta ?? DateTime.Today).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            consulta.TipoIva,
            _httpContextAccessor.HttpContext?.User?.Identity?.Name ?? string.Empty
        );

        // No informative filters are declared for this report: an empty array is passed, and the
        // parameter table is the extra last argument.
        return await _reportesSistemaService.RenderizarAsync(
            EReportesSistema.ResumenIva,
            dt,
            System.Array.Empty<KeyValuePair<string, string>>(),
            formato,
            "resumen-iva",
            parametros
        );
    }

    /// <summary>
    /// Columnas del resumen de IVA: el concepto y un importe por condición de IVA,
    /// más el subtotal.
    /// </summary>
    private static DataTable TablaResumenIva(List<LibroIvaResumenFilaDTO> filas)
    {
        // Every column, including the amounts, is typed string, so the values reach the report
        // exactly as the query formatted them.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("Concepto", typeof(string));
        dt.Columns.Add("REI", typeof(string));
        dt.Columns.Add("CFI", typeof(string));
        dt.Columns.Add("EXE", typeof(string));
        dt.Columns.Add("CEX", typeof(string));
        dt.Columns.Add("MONO", typeof(string));
        dt.Columns.Add("NCA", typeof(string));
        dt.Columns.Add("OTRO", typeof(string));
        dt.Columns.Add("SubTotal", typeof(string));

        foreach (LibroIvaResumenFilaDTO f in filas)
        {
            dt.Rows.Add(
                f.Concepto,
                f.Rei,
                f.Cfi,
                f.Exe,
                f.Cex,
                f.Mono,
                f.Nca,
                f.Otro,
                f.SubTotal
            );
        }

        return dt;
    }

    /// <summary>
    /// Descarga del IVA Ventas por el propio cliente: sólo para usuarios con rol
    /// Cliente y cuando algún nodo del menú de cuenta corriente habilita el parámetro
    /// `DescargaIvaVentas`; si no, se devuelve el error de no autorizado.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirIvaVentasDelClienteAsync(
        LibroIvaFiltrosDTO filtros,
        string formato
    )
    {
        var usuario = _httpContextAccessor.HttpContext?.User;
        // Four checks must all pass: a user is present, the user has the "Cliente" role, the
        // "UserId" claim parses as an int, and that number is positive. A claim of "0" or "abc" is
        // rejected in the same way as a missing user.
        if (usuario == null
            || !usuario.IsInRole("Cliente")
            || !int.TryParse(usuario.FindFirst("UserId")?.Value, out int cuenta)
            || cuenta <= 0)
        {
            // Rejection still produces a file descriptor, with the unauthorized error and the base
            // name "iva-ventas", so the caller handles it like any other failed print.
            return Fallo(
                ServiceErrorBase.CreateUnauthorizedError(
                    "Esta descarga es sólo para clientes."),
                formato,
                "iva-ventas");
        }

        // The download is enabled only by menu configuration, read from the system nodes.
        List<Nodo> nodos = await _sistemaConfigService.LoadNodosAsync(false);
        // The download is enabled when at least one node has EsNodo set, a Formul equal to
        // "CtaCte" or "ConsultaSaldosPanel" ignoring case, and a DescargaIvaVentas parameter that
        // EsVerdadero accepts. A missing key passes null, because GetValueOrDefault is used.
        bool habilitado = nodos.Any(n => n.EsNodo
            && (string.Equals(n.Formul, "CtaCte", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.Formul, "ConsultaSaldosPanel", StringComparison.OrdinalIgnoreCase))
            && ParameParser.EsVerdadero(ParameParser.Parse(n.Parame).UseCaseParams
                .GetValueOrDefault("DescargaIvaVentas")));
        if (!habilitado)
        {
            return Fallo(
                ServiceErrorBase.CreateUnauthorizedError(
                    "La descarga de IVA Ventas no está habilitada."),
                formato,
                "iva-ventas");
        }

        // Libro IVA Ventas totalizado desde la hoja 1, limitado a la cuenta del cliente
        // de la sesión y con las fechas que haya enviado.
        var filtrosCliente = new LibroIvaFiltrosDTO
        {
            TipoLibro = 1,
            Totalizado = true,
            HojaInicial = 1,
            FechaDesde = filtros?.FechaDesde,
            FechaHasta = filtros?.FechaHasta,
            Cuenta = cuenta
        };

        // The client's filters are rebuilt, so only the two dates come from the request. The
        // account is always the session's UserId. Rendering reuses the full VAT-book path, catalog
        // names included.
        return await ImprimirLibroIvaAsync(filtrosCliente, formato);
    }

    /// <summary>
    /// Consulta de asientos en la salida pedida, con los filtros de la pantalla.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirAsientosAsync(
        AsientosConsultaFiltrosDTO filtros,
        string formato
    )
    {
        // A null argument becomes an empty filter DTO before SinPaginacion is set. Note that the
        // flag is written on the caller's own object, not on a copy.
        filtros ??= new AsientosConsultaFiltrosDTO();

        // El listado es sin paginación: la impresión muestra todo el resultado del filtro.
        filtros.SinPaginacion = true;

        // With paging turned off, consulta.Renglones holds every row that matches the filter.
        AsientosConsultaResponseDTO consulta = await _contabilidadConsultasService.ConsultarAsientosAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "asientos");
        }

        // Entries render with the stored MovimientosLibroDiario template under the base name
        // "asientos".
        ReporteArchivoDTO archivo = await _reportesSistemaService.RenderizarAsync(
            EReportesSistema.MovimientosLibroDiario,
            TablaAsientos(consulta.Renglones),
            FiltrosAsientos(filtros),
            formato,
            "asientos");

        return archivo;
    }

    /// <summary>
    /// Columnas de los renglones de asientos: PRESUP se carga como 0/1.
    /// </summary>
    private static DataTable TablaAsientos(List<AsientoRenglonConsultaDTO> filas)
    {
        // CENCOS is a string here, while the journal table stores a short code. PRESUP is again
        // stored as 0/1 through Bandera.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("NUMERO", typeof(int));
        dt.Columns.Add("FECHA", typeof(DateTime));
        dt.Columns.Add("CONCEP", typeof(string));
        dt.Columns.Add("RENGLON", typeof(short));
        dt.Columns.Add("CUENTA", typeof(string));
        dt.Columns.Add("NOMBRE", typeof(string));
        dt.Columns.Add("DEBE", typeof(decimal));
        dt.Columns.Add("HABER", typeof(decimal));
        dt.Columns.Add("CENCOS", typeof(string));
        dt.Columns.Add("PRESUP", typeof(short));

        foreach (AsientoRenglonConsultaDTO f in filas)
        {
            dt.Rows.Add(
                f.Numero,
                f.Fecha,
                f.Concepto ?? string.Empty,
                f.Renglon,
                f.Cuenta ?? string.Empty,
                f.Nombre ?? string.Empty,
                f.Debe,
                f.Haber,
                f.CentroCosto ?? string.Empty,
                Bandera(f.Presupuesto)
            );
        }

        return dt;
    }

    /// <summary>
    /// Filtros informativos de la consulta de asientos, con las claves de la pantalla.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosAsientos(AsientosConsultaFiltrosDTO f)
    {
        // The entry number is printed only when positive, the dates only when present, and the
        // texts only when not blank.
        List<KeyValuePair<string, string>> filtros = new();
        Numero(filtros, "N° asiento", f.NroAsiento);
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Texto(filtros, "Concepto", f.Concepto);
        Texto(filtros, "Cuenta", f.CuentaIncluida);
        Marca(filtros, "Presupuesto", f.Presupuesto);
        return filtros;
    }

    /// <summary>
    /// Balance de Sumas y Saldos en la salida pedida, con un pie de totales y los
    /// totales también declarados como parámetros del diseño guardado.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirBalanceAsync(
        BalanceFiltrosDTO filtros,
        string formato
    )
    {
        // A null argument becomes an empty filter DTO, so the account range and codes read below
        // are always available.
        filtros ??= new BalanceFiltrosDTO();

        BalanceResponseDTO consulta = await _contabilidadConsultasService.ConsultarBalanceAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "balance");
        }

        // The table holds one row per account, with the formatted account code, description,
        // debit, credit and balance.
        var dt = new System.Data.DataTable(NombreTabla);
        dt.Columns.Add("CUENTA", typeof(string));
        dt.Columns.Add("DESCRI", typeof(string));
        dt.Columns.Add("DEBE", typeof(decimal));
        dt.Columns.Add("HABER", typeof(decimal));
        dt.Columns.Add("SALDO", typeof(decimal));

        foreach (BalanceCuentaDTO c in consulta.Cuentas)
        {
            dt.Rows.Add(c.CuentaFormateada, c.Descri ?? string.Empty, c.Debe, c.Haber, c.Saldo);
        }

        // The balance has no single account, so null is passed for it. The range limits and the
        // branch, business-unit and cost-center codes are resolved to names.
        NombresContables nombres = await NombresContablesAsync(
            null, filtros.CuentaDesde, filtros.CuentaHasta,
            filtros.Sucursal, filtros.UniNeg, filtros.CenCos);

        // The same filter list is used for the parameter set and for the listing's filter section.
        var filtrosDeclarados = FiltrosBalance(filtros, nombres);

        // Encabezado desde los parametros del layout.
        var parametros = new ParametrosImpresion()
            .Codigo("UNINEG", filtros.UniNeg, nombres.UniNeg)
            .Codigo("CUEDSD", filtros.CuentaDesde, nombres.CuentaDesde)
            .Fecha("FECDSD", filtros.FechaDesde)
            .Codigo("CENCOS", filtros.CenCos, nombres.CenCos)
            .Codigo("CUEHST", filtros.CuentaHasta, nombres.CuentaHasta)
            .Fecha("FECHST", filtros.FechaHasta)
            .Codigo("SUCURS", filtros.Sucursal, nombres.Sucursal)
            .Marca("SALDO0", filtros.OcultarSaldoCero)
            .Marca("MONLOC", filtros.MonedaLocal)
            .Marca("PRESUP", filtros.Presupuesto)
            .Filtros(filtrosDeclarados)
            // Totales de la consulta, redondeados a 2 decimales.
            .Valor("TOTAL_DEBE", System.Math.Round(consulta.TotalDebe, 2))
            .Valor("TOTAL_HABER", System.Math.Round(consulta.TotalHaber, 2))
            .Valor("TOTAL_SALDO", System.Math.Round(consulta.TotalDebe - consulta.TotalHaber, 2));

        // The five explicit widths add up to 100 (12+40+16+16+16), and amounts use the "n" format.
        // SinTotales is set, so the totals come from PieTotalesBalance in the footer and from the
        // TOTAL_* parameters instead. The title keeps its trailing space.
        return await _reportesSistemaService.RenderizarTabularAsync(
            dt,
            new[]
            {
                new ColumnaReporteTabular
                {
                    Nombre = "CUENTA",
                    Etiqueta = "Cuenta",
                    Ancho = 12
                },
                new ColumnaReporteTabular
                {
                    Nombre = "DESCRI",
                    Etiqueta = "Nombre de la Cuenta",
                    Ancho = 40
                },
                new ColumnaReporteTabular
                {
                    Nombre = "DEBE",
                    Etiqueta = "Debe",
                    Ancho = 16,
                    Formato = "n"
                },
                new ColumnaReporteTabular
                {
                    Nombre = "HABER",
                    Etiqueta = "Haber",
                    Ancho = 16,
                    Formato = "n"
                },
                new ColumnaReporteTabular
                {
                    Nombre = "SALDO",
                    Etiqueta = "Saldo",
                    Ancho = 16,
                    Formato = "n"
                }
            },
            new OpcionesReporteTabular
            {
                Titulo = "Balance de Sumas y Saldos ",
                Filtros = filtrosDeclarados,
                SinTotales = true,
                PieDePagina = PieTotalesBalance(consulta),
                DisenoGuardado = EReportesSistema.BalanceLibroDiario,
                Parametros = parametros.Valores
            },
            formato,
            "balance");
    }

    /// <summary>
    /// Pie con los totales del balance: Debe, Haber y Saldo.
    /// </summary>
    private static string PieTotalesBalance(BalanceResponseDTO consulta)
    {
        // The es-AR culture uses "." for thousands and "," for decimals. For example, totals of
        // 1234567.891 are rounded to 1234567.89 and print as "1.234.567,89". Math.Round without a
        // mode rounds midpoints to even.
        System.Globalization.CultureInfo cultura =
            System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // The footer's Saldo comes from consulta.Saldo, while the TOTAL_SALDO parameter is
        // computed as TotalDebe minus TotalHaber.
        return $"Debe: {System.Math.Round(consulta.TotalDebe, 2).ToString("N2", cultura)}"
            + $" Haber: {System.Math.Round(consulta.TotalHaber, 2).ToString("N2", cultura)}"
            + $" Saldo: {System.Math.Round(consulta.Saldo, 2).ToString("N2", cultura)}";
    }

    /// <summary>
    /// Filtros informativos del balance, con las claves de la pantalla.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosBalance(
        BalanceFiltrosDTO f,
        NombresContables nombres
    )
    {
        // Business unit, cost center and branch are declared only by catalog name. The account
        // limits go through ConNombre, so they print as "code - name", or as the code alone when
        // no name was read.
        List<KeyValuePair<string, string>> filtros = new();
        Texto(filtros, "Uni. Neg.", nombres.UniNeg);
        Texto(filtros, "Cuenta Desde", ConNombre(f.CuentaDesde, nombres.CuentaDesde));
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Texto(filtros, "Cen. Cos.", nombres.CenCos);
        Texto(filtros, "Cuenta Hasta", ConNombre(f.CuentaHasta, nombres.CuentaHasta));
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Texto(filtros, "Sucursal", nombres.Sucursal);
        Marca(filtros, "Ocultar las ctas. con saldo cero.", f.OcultarSaldoCero);
        Marca(filtros, "Ver en moneda Local.", f.MonedaLocal);
        Marca(filtros, "Presupuesto", f.Presupuesto);
        return filtros;
    }

    /// <summary>
    /// Mayores en la salida pedida. Con detalle, un renglon por movimiento; mensualizado,
    /// un renglon por periodo. Saldo inicial, acumulado y totales se declaran como
    /// parametros del diseno guardado; las cuentas del encabezado llevan el nombre del
    /// catalogo al lado del codigo.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirMayorAsync(
        MayorFiltrosDTO filtros,
        string formato
    )
    {
        // A null argument becomes an empty filter DTO. Setting Pagina and PageSize to 0 below
        // writes on the caller's object.
        filtros ??= new MayorFiltrosDTO();

        // El listado es sin paginacion: la impresion muestra todo el resultado del filtro.
        filtros.Pagina = 0;
        // Pagina and PageSize are both 0, which asks for the whole result with no paging, as the
        // comment above states.
        filtros.PageSize = 0;

        MayorResponseDTO consulta = await _contabilidadConsultasService.ConsultarMayorAsync(filtros);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "mayor");
        }

        DataTable dt;
        List<ColumnaReporteTabular> columnas;

        // Monthly mode builds one row per period from consulta.Meses. Otherwise there is one row
        // per movement from consulta.Movimientos. Each mode has its own columns.
        if (filtros.Mensualizado)
        {
            dt = new System.Data.DataTable(NombreTabla);
            dt.Columns.Add("ANOMES", typeof(string));
            dt.Columns.Add("DEBE", typeof(decimal));
            dt.Columns.Add("HABER", typeof(decimal));
            dt.Columns.Add("SALDO", typeof(decimal));
            dt.Columns.Add("ACU", typeof(decimal));

            foreach (MayorMesDTO mes in consulta.Meses)
            {
                // AnoMes is printed as a string label, and the running total goes into ACU next to
                // the period's own SALDO.
                dt.Rows.Add(mes.AnoMes, mes.Debe, mes.Haber, mes.Saldo, mes.Acumulado);
            }

            // The last column takes its data from ACU when Acumulado is set, or from SALDO
            // otherwise, and is always labelled "Saldo". It is flagged NoSumar. The widths here
            // add up to 50.
            columnas = new List<ColumnaReporteTabular>
            {
                new()
                {
                    Nombre = "ANOMES",
                    Etiqueta = "Año-Mes",
                    Ancho = 20
                },
                new()
                {
                    Nombre = "DEBE",
                    Etiqueta = "Debe",
                    Ancho = 10,
                    Formato = "c"
                },
                new()
                {
                    Nombre = "HABER",
                    Etiqueta = "Haber",
                    Ancho = 10,
                    Formato = "c"
                },
                new()
                {
                    Nombre = filtros.Acumulado ? "ACU" : "SALDO",
                    Etiqueta = "Saldo",
                    Ancho = 10,
                    Formato = "c",
                    NoSumar = true
                }
            };
        }
        else
        {
            // The detail table also holds OBSERV, COMPRO and NROCOM, which no column below prints,
            // but they remain in the table given to the renderer.
            dt = new System.Data.DataTable(NombreTabla);
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("CONCEP", typeof(string));
            dt.Columns.Add("ASIENT", typeof(int));
            dt.Columns.Add("DEBE", typeof(decimal));
            dt.Columns.Add("HABER", typeof(decimal));
            dt.Columns.Add("SALDO", typeof(decimal));
            dt.Columns.Add("ACU", typeof(decimal));
            dt.Columns.Add("OBSERV", typeof(string));
            dt.Columns.Add("COMPRO", typeof(string));
            dt.Columns.Add("NROCOM", typeof(string));

            foreach (MayorMovimientoDTO m in consulta.Movimientos)
            {
                dt.Rows.Add(
                    m.Fecha,
                    m.Concepto ?? string.Empty,
                    m.Asiento,
                    m.Debe,
                    m.Haber,
                    m.Saldo,
                    m.Acumulado,
                    m.Detalle ?? string.Empty,
                    m.Compro ?? string.Empty,
                    m.Nrocom ?? string.Empty
                );
            }

            // FECHA and ASIENT are flagged NoSumar along with the balance column, and only debit
            // and credit remain as amounts. The widths add up to 100.
            columnas = new List<ColumnaReporteTabular>
            {
                new()
                {
                    Nombre = "FECHA",
                    Etiqueta = "Fecha",
                    Ancho = 10,
                    Formato = "dd/MM/yyyy",
                    NoSumar = true
                },
                new()
                {
                    Nombre = "CONCEP",
                    Etiqueta = "Concepto",
                    Ancho = 40
                },
                new()
                {
                    Nombre = "ASIENT",
                    Etiqueta = "Nro.",
                    Ancho = 8,
                    NoSumar = true
                },
                new()
                {
                    Nombre = "DEBE",
                    Etiqueta = "Debe",
                    Ancho = 14,
                    Formato = "c"
                },
                new()
                {
                    Nombre = "HABER",
                    Etiqueta = "Haber",
                    Ancho = 14,
                    Formato = "c"
                },
                new()
                {
                    Nombre = filtros.Acumulado ? "ACU" : "SALDO",
                    Etiqueta = "Saldo",
                    Ancho = 14,
                    Formato = "c",
                    NoSumar = true
                }
            };
        }

        // Unlike the balance, the ledger passes its single account too, so the title and the
        // CUENTA parameter can show its name.
        NombresContables nombres = await NombresContablesAsync(
            filtros.Cuenta, filtros.CuentaDesde, filtros.CuentaHasta,
            filtros.Sucursal, filtros.UniNeg, filtros.CenCos);

        // The same list feeds the parameters, the subtitle and the filter section. SubtituloMayor
        // leaves out keys already shown in the header.
        var filtrosDeclarados = FiltrosMayor(filtros, nombres);

        // Saldo inicial, acumulado y totales de la consulta, redondeados a 2 decimales;
        // en el detalle el saldo total es el del último movimiento.
        var parametros = new ParametrosImpresion()
            .Codigo("CUENTA", filtros.Cuenta, nombres.Cuenta)
            .Codigo("SUCURS", filtros.Sucursal, nombres.Sucursal)
            .Fecha("FECDSD", filtros.FechaDesde)
            .Marca("FECING", filtros.UsarFechaIngreso)
            .Codigo("UNINEG", filtros.UniNeg, nombres.UniNeg)
            .Codigo("CENCOS", filtros.CenCos, nombres.CenCos)
            .Fecha("FECHST", filtros.FechaHasta)
            .Marca("MENSUA", filtros.Mensualizado)
            .Codigo("CUEDSD", filtros.CuentaDesde, nombres.CuentaDesde)
            .Codigo("CUEHST", filtros.CuentaHasta, nombres.CuentaHasta)
            .Valor(
                "SALINI",
                filtros.Mensualizado
                    ? null
                    : System.Math.Round(consulta.SaldoInicial, 2).ToString(
                        "N2", System.Globalization.CultureInfo.GetCultureInfo("es-AR")))
            .Marca("ACUMUL", filtros.Acumulado)
            .Marca("REALES", filtros.Reales)
            .Marca("PRESUP", filtros.Presupuesto)
            .Filtros(filtrosDeclarados)
            .Valor("SALDO_INICIAL", System.Math.Round(consulta.SaldoInicial, 2))
            .Valor("TOTAL_DEBE", System.Math.Round(consulta.TotalDebe, 2))
            .Valor("TOTAL_HABER", System.Math.Round(consulta.TotalHaber, 2))
            .Valor(
                "TOTAL_SALDO",
                System.Math.Round(
                    filtros.Mensualizado
                        ? consulta.TotalDebe - consulta.TotalHaber
                        : (consulta.Movimientos.LastOrDefault()?.Saldo ?? consulta.Saldo),
                    2))
            .Valor("ACUMULADO", System.Math.Round(consulta.Acumulado, 2));

        // SALINI is an es-AR formatted string, null in monthly mode. TOTAL_SALDO is debit minus
        // credit when monthly; otherwise it is the last movement's Saldo, or consulta.Saldo when
        // there are no movements. The title and subtitle come from TituloMayor and SubtituloMayor.
        return await _reportesSistemaService.RenderizarTabularAsync(
            dt,
            columnas,
            new OpcionesReporteTabular
            {
                Titulo = TituloMayor(filtros, nombres),
                Subtitulo = SubtituloMayor(filtros, consulta, filtrosDeclarados),
                Filtros = filtrosDeclarados,
                DisenoGuardado = EReportesSistema.MayorLibroDiario,
                Parametros = parametros.Valores
            },
            formato,
            "mayor");
    }

    /// <summary>
    /// Catalog names for the ledger and balance filters, in constructor order: account, branch,
    /// business unit, cost center, range start and range end. Any of them is null when the name was
    /// not read.
    /// </summary>
    private sealed record NombresContables(
        string Cuenta,
        string Sucursal,
        string UniNeg,
        string CenCos,
        string CuentaDesde,
        string CuentaHasta);

    /// <summary>
    /// Nombres de los códigos que aparecen en los filtros —cuentas, sucursal, unidad de
    /// negocio y centro de costo— leídos en una sola conexión propia: si falla, se
    /// devuelven nulos y el filtro se imprime sólo con los códigos.
    /// </summary>
    private async Task<NombresContables> NombresContablesAsync(
        string cuenta,
        string cuentaDesde,
        string cuentaHasta,
        short sucursal,
        short uniNeg,
        short cenCos
    )
    {
        // Without a tenant alias, no connection is opened and all six names are null.
        string alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new NombresContables(null, null, null, null, null, null);
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Blank account codes are dropped, so every requested account is fetched in one query,
            // with Contains translated to an IN list. An empty list matches no accounts.
            var codigos = new[] { cuenta, cuentaDesde, cuentaHasta }
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();
            var cuentas = await db.Plancuentas.AsNoTracking()
                .Where(p => codigos.Contains(p.Cuenta))
                .Select(p => new { p.Cuenta, p.Descri })
                .ToListAsync();
            // Looks up the name in memory among the fetched accounts. It compares the code exactly
            // as given and returns null for a null code or a code that was not found.
            string NombreCuenta(string codigo) =>
                cuentas.FirstOrDefault(c => c.Cuenta == codigo)?.Descri?.Trim();

            // Branch, business unit and cost center use 0 for "not filtered", so those lookups are
            // skipped and the name stays null.
            string sucursalNombre = sucursal == 0
                ? null
                : (await db.Sucursales.AsNoTracking()
                    .Where(s => s.Numero == sucursal)
                    .Select(s => s.Nombre)
                    .FirstOrDefaultAsync())?.Trim();
            string uniNegNombre = uniNeg == 0
                ? null
                : (await db.Unidadnegocio.AsNoTracking()
                    .Where(u => u.Numero == uniNeg)
                    .Select(u => u.Nombre)
                    .FirstOrDefaultAsync())?.Trim();
            string cenCosNombre = cenCos == 0
                ? null
                : (await db.Centros_Costo.AsNoTracking()
                    .Where(c => c.Numero == cenCos)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync())?.Trim();

            // The arguments follow the record's positional order. A swap here would print one
            // catalog name under another label.
            return new NombresContables(
                NombreCuenta(cuenta),
                sucursalNombre,
                uniNegNombre,
                cenCosNombre,
                NombreCuenta(cuentaDesde),
                NombreCuenta(cuentaHasta));
        }
        catch (Exception ex)
        {
            // Any failure discards every name read so far. The ledger or balance then prints its
            // filters with codes only.
            MyLogger.logger.Warning(
                "No se pudieron leer los nombres de los filtros contables: {Mensaje}",
                ex.Message);
            return new NombresContables(null, null, null, null, null, null);
        }
    }

    /// <summary>Título del listado de mayor: la cuenta (con su nombre) y la sucursal.</summary>
    private static string TituloMayor(
        MayorFiltrosDTO f,
        NombresContables nombres
    )
    {
        // With account "1.1.01", its name "Caja" and branch "Central", the title reads "Mayor de
        // la cuenta: 1.1.01 - Caja - Central".
        string titulo = string.IsNullOrWhiteSpace(f.Cuenta)
            ? string.Empty
            : "Mayor de la cuenta: " + f.Cuenta + " - " + nombres.Cuenta;
        if (!string.IsNullOrEmpty(nombres.Sucursal))
        {
            titulo += " - " + nombres.Sucursal;
        }

        // When there is neither an account nor a branch name, the generic title "Mayores
        // contables" is used.
        return string.IsNullOrEmpty(titulo) ? "Mayores contables" : titulo;
    }

    /// <summary>
    /// Subtítulo del mayor: saldo inicial y acumulado (no se muestran en la
    /// mensualizada) más las fechas del rango, en HTML, seguidos de los demás filtros.
    /// </summary>
    private static string SubtituloMayor(
        MayorFiltrosDTO f,
        MayorResponseDTO consulta,
        List<KeyValuePair<string, string>> filtros
    )
    {
        // In detail mode the subtitle starts with the initial balance and the running total, both
        // rounded to 2 decimals and written in es-AR currency format ("C2"). The monthly mode
        // leaves both out.
        System.Globalization.CultureInfo cultura =
            System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        var partes = new List<string>();
        if (!f.Mensualizado)
        {
            partes.Add(
                "<b>Saldo Inicial:</b> "
                + System.Math.Round(consulta.SaldoInicial, 2).ToString("C2", cultura));
            partes.Add(
                "<b>Acumulado:</b> "
                + System.Math.Round(consulta.Acumulado, 2).ToString("C2", cultura));
        }

        // A missing date adds nothing after its bold label, because the null-conditional call
        // yields null and the concatenation skips it.
        partes.Add(
            "<b>Desde:</b> "
            + f.FechaDesde?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            + " <b>Hasta:</b> "
            + f.FechaHasta?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));

        // Los demás filtros se agregan con su etiqueta, salvo los que ya figuran en el
        // título o en el subtítulo.
        string[] yaEnCabecera =
        {
            "Cuenta",
            "Sucursal",
            "Fecha Desde",
            "Fecha Hasta",
            "Acumulado"
        };
        // Keys shown in the title or subtitle are skipped; "Cuenta Desde" and "Cuenta Hasta" still
        // print. An empty-valued flag prints as "<b>Mensualizado</b> ", and a named pair as
        // "<b>Centro de Costo:</b> Norte".
        partes.AddRange(filtros
            .Where(x => !yaEnCabecera.Contains(x.Key))
            .Select(x => $"<b>{x.Key}{(string.IsNullOrEmpty(x.Value) ? "" : ":")}</b> {x.Value}"));

        // The parts are joined with a bold pipe, so the subtitle stays a single HTML line.
        return string.Join(" <b>|</b> ", partes);
    }

    /// <summary>
    /// Filtros informativos de un mayor, con los nombres de los códigos elegidos para
    /// que el listado se lea sin cruzar códigos contra catálogos.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosMayor(
        MayorFiltrosDTO f,
        NombresContables nombres
    )
    {
        // The single account is declared by its code only, while the range limits use ConNombre.
        // "Reales" is declared only when Reales and Presupuesto are both set.
        List<KeyValuePair<string, string>> filtros = new();
        Texto(filtros, "Cuenta", f.Cuenta);
        Texto(filtros, "Cuenta Desde", ConNombre(f.CuentaDesde, nombres.CuentaDesde));
        Texto(filtros, "Cuenta Hasta", ConNombre(f.CuentaHasta, nombres.CuentaHasta));
        Fecha(filtros, "Fecha Desde", f.FechaDesde);
        Fecha(filtros, "Fecha Hasta", f.FechaHasta);
        Marca(filtros, "Fecha de ingreso", f.UsarFechaIngreso);
        Texto(filtros, "Sucursal", nombres.Sucursal);
        Texto(filtros, "Unidad de Negocio", nombres.UniNeg);
        Texto(filtros, "Centro de Costo", nombres.CenCos);
        Marca(filtros, "Mensualizado", f.Mensualizado);
        Marca(filtros, "Acumulado", f.Acumulado);
        Marca(filtros, "Reales", f.Reales && f.Presupuesto);
        Marca(filtros, "Presupuesto", f.Presupuesto);
        return filtros;
    }

    /// <summary>
    /// Plan de Cuentas en la salida pedida, sin paginación y con el filtro del servicio.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirPlanCuentasAsync(string filtro, string formato)
    {
        // The whole list comes from the chart-of-accounts service with fixed arguments after the
        // filter text. The table receives every item in consulta.Items.
        PlanCuentasListadoResponseDTO consulta = await _planCuentasService.ConsultarAsync(filtro, 1, 0, false);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "plan-cuentas");
        }

        // There are two columns: the formatted account code and the description, which becomes
        // empty when null.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("CUENTA", typeof(string));
        dt.Columns.Add("DESCRI", typeof(string));

        foreach (PlanCuentaItemDTO c in consulta.Items)
        {
            dt.Rows.Add(c.CuentaFormateada, c.Descri ?? string.Empty);
        }

        // The widths add up to 100 (20+80), and no filter pairs or parameters are passed, so only
        // the title heads the listing.
        return await _reportesSistemaService.RenderizarTabularAsync(
            dt,
            new[]
            {
                new ColumnaReporteTabular
                {
                    Nombre = "CUENTA",
                    Etiqueta = "Código",
                    Ancho = 20
                },
                new ColumnaReporteTabular
                {
                    Nombre = "DESCRI",
                    Etiqueta = "Descripcion",
                    Ancho = 80
                }
            },
            new OpcionesReporteTabular
            {
                Titulo = "Plan de Cuentas"
            },
            formato,
            "plan-cuentas");
    }

    /// <summary>
    /// Detalle de un asiento en la salida pedida: un renglón por cuenta, con el número
    /// del asiento en el título y la fecha y el concepto en el subtítulo.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirDetalleAsientoAsync(int numero, string formato)
    {
        // There are two failure paths: the service reports failure, or it succeeds without an
        // entry. The second becomes a not-found error under the same "asiento" base name.
        AsientoDetalleResponseDTO consulta = await _contabilidadConsultasService.ObtenerAsientoAsync(numero);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "asiento");
        }

        AsientoDetalleDTO asiento = consulta.Asiento;
        if (asiento == null)
        {
            return Fallo(ServiceErrorBase.CreateNotFoundError("Asiento inexistente."), formato, "asiento");
        }

        // There is one row per entry line. Description and observation become empty when null.
        DataTable dt = new(NombreTabla);
        dt.Columns.Add("REGLON", typeof(short));
        dt.Columns.Add("CUENTA", typeof(string));
        dt.Columns.Add("NOMBRE", typeof(string));
        dt.Columns.Add("DEBE", typeof(decimal));
        dt.Columns.Add("HABER", typeof(decimal));
        dt.Columns.Add("OBSERV", typeof(string));

        foreach (AsientoRenglonEdicionDTO r in asiento.Renglones)
        {
            dt.Rows.Add(
                r.Renglon,
                r.CuentaFormateada,
                r.Descri ?? string.Empty,
                r.Debe,
                r.Haber,
                r.Observ ?? string.Empty
            );
        }

        // The title shows the entry number, for example "Asiento N° 42". The subtitle shows the
        // dd/MM/yyyy date, a dash and the concept. REGLON is flagged NoSumar, and these widths add
        // up to 96.
        return await _reportesSistemaService.RenderizarTabularAsync(
            dt,
            new[]
            {
                new ColumnaReporteTabular
                {
                    Nombre = "REGLON",
                    Etiqueta = "Ren.",
                    Ancho = 6,
                    NoSumar = true
                },
                new ColumnaReporteTabular
                {
                    Nombre = "CUENTA",
                    Etiqueta = "Nro.",
                    Ancho = 16
                },
                new ColumnaReporteTabular
                {
                    Nombre = "NOMBRE",
                    Etiqueta = "Cuenta",
                    Ancho = 30
                },
                new ColumnaReporteTabular
                {
                    Nombre = "DEBE",
                    Etiqueta = "Debe",
                    Ancho = 12,
                    Formato = "c"
                },
                new ColumnaReporteTabular
                {
                    Nombre = "HABER",
                    Etiqueta = "Haber",
                    Ancho = 12,
                    Formato = "c"
                },
                new ColumnaReporteTabular
                {
                    Nombre = "OBSERV",
                    Etiqueta = "Concepto",
                    Ancho = 20
                }
            },
            new OpcionesReporteTabular
            {
                Titulo = $"Asiento N° {asiento.Numero}",
                Subtitulo = asiento.Fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " — " + asiento.Concepto
            },
            formato,
            "asiento");
    }

    /// <summary>
    /// Booleano a 0/1, como se cargan los flags en la tabla de datos.
    /// </summary>
    private static short Bandera(bool valor) => valor ? (short)1 : (short)0;

    /// <summary>Código con su nombre de catálogo ("codigo - nombre") o sólo el código si
    /// no se pudo leer el nombre, como el valor a mostrar en el encabezado.</summary>
    private static string ConNombre(string codigo, string nombre) =>
        string.IsNullOrWhiteSpace(codigo)
            ? null
            : string.IsNullOrEmpty(nombre)
                ? codigo.Trim()
                : codigo.Trim() + " - " + nombre;

    /// <summary>Declara un filtro informativo sólo cuando tiene valor, con la etiqueta
    /// de pantalla.</summary>
    private static void Texto(
        List<KeyValuePair<string, string>> lista,
        string etiqueta,
        string valor
    )
    {
        // Blank or whitespace-only values add nothing, and values that are kept are trimmed. Texts
        // that differ only in outer spaces therefore print the same.
        if (!string.IsNullOrWhiteSpace(valor))
        {
            lista.Add(new KeyValuePair<string, string>(etiqueta, valor.Trim()));
        }
    }

    /// <summary>
    /// Builds the failure result in the requested format. Only "excel", in any letter case, yields
    /// an .xlsx name and the spreadsheet MIME type; any other value, null included, yields .pdf.
    /// For example, base "balance" with "Excel" gives "balance.xlsx".
    /// </summary>
    private static ReporteArchivoDTO Fallo(ErrorModelDTO error, string formato, string nombre)
    {
        bool excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);
        return new ReporteArchivoDTO
        {
            Success = false,
            Error = error,
            NombreArchivo = excel ? nombre + ".xlsx" : nombre + ".pdf",
            ContentType = excel
                ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                : "application/pdf"
        };
    }
}
