/*
 * Handles liquidation queries, previews and saves for consigned and non-consigned sales. Each
 * entry point reads the caller's database alias from the "Alias" claim, opens a context for that
 * alias and loads the use case tied to a form name before it does any work. Query methods catch
 * any exception, log it and return an unsuccessful response instead of throwing. Preview and save
 * methods pass PrevisualizarAsync or GrabarAsync a lambda that builds the liquidation from the
 * context, use case and alias, along with request.Liquidar. Static helpers check non-consigned
 * sales, build titles, filter article codes and read sale points.
 */
using SabioAPI.Services.Domain;
using Comunes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using System.Globalization;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        public const string ListadoVentas = "ventas";
        public const string ListadoRemitos = "remitos";
        public const string ListadoAgrupado = "agrupado";
        private const string FormatoPdf = "pdf";

        /// <summary>
        /// The es-AR culture formats the currency and quantity values that appear in the warning
        /// texts built by ControlarNoConsig.
        /// </summary>
        private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>
        /// Gives ObtenerAlias the current request's user claims.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IComprobantesContablesService _comprobantesContablesService;
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IGrabacionIdempotenteService _grabacionIdempotente;
        private readonly IReportesSistemaService _reportesSistemaService;

        public LiquidacionesService(IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService,
            IComprobantesContablesService comprobantesContablesService, IPkSequenceService pkSequenceService,
            IGrabacionIdempotenteService grabacionIdempotente, IReportesSistemaService reportesSistemaService)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _comprobantesContablesService = comprobantesContablesService;
            _pkSequenceService = pkSequenceService;
            _grabacionIdempotente = grabacionIdempotente;
            _reportesSistemaService = reportesSistemaService;
        }

        /// <summary>
        /// Returns Success false when there is no alias, the commission is negative, the use case
        /// cannot be resolved, or an exception is thrown. Otherwise it returns the first element of
        /// the tuple from LiquiConsigConsultaAsync and discards the second.
        /// </summary>
        public async Task<LiquiConsigConsultaResponseDTO> ConsultarConsigAsync(string useCase,
            LiquiConsigConsultaRequestDTO request)
        {
            try
            {
                var alias = ObtenerAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    return new LiquiConsigConsultaResponseDTO
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // Rejects a negative commission before any database context is created.
                if (request.Comision < 0)
                {
                    return new LiquiConsigConsultaResponseDTO
                    {
                        Success = false,
                        Error = CreateParameterError("La comisión debe ser mayor a cero.")
                    };
                }

                // The context is disposed when the try block exits, including when an exception is
                // then caught below.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The form name selects the consigned use case; a null caso comes back together
                // with the error to return.
                var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, "frmLiquiConsig");
                if (caso == null)
                {
                    return new LiquiConsigConsultaResponseDTO { Success = false, Error = error };
                }

                var (respuesta, _) = await LiquiConsigConsultaAsync(db, caso, request);
                return respuesta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Liquidaciones: consulta de consignados {UseCase}", useCase);
                return new LiquiConsigConsultaResponseDTO
                {
                    Success = false,
                    Error = CreateGenericError("No se pudo consultar la liquidación.", ex)
                };
            }
        }

        /// <summary>
        /// Follows the same path as the consigned query but has no commission check and uses the
        /// non-consigned form name.
        /// </summary>
        public async Task<LiquiNoConsigConsultaResponseDTO> ConsultarNoConsigAsync(string useCase,
            LiquiNoConsigConsultaRequestDTO request)
        {
            try
            {
                var alias = ObtenerAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    return new LiquiNoConsigConsultaResponseDTO
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, "frmLiquiNoConsig");
                if (caso == null)
                {
                    return new LiquiNoConsigConsultaResponseDTO { Success = false, Error = error };
                }

                // The db and caso arguments select the private overload rather than this public
                // method.
                var (respuesta, _) = await ConsultarNoConsigAsync(db, caso, request);
                return respuesta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Liquidaciones: consulta de no consignados {UseCase}", useCase);
                return new LiquiNoConsigConsultaResponseDTO
                {
                    Success = false,
                    Error = CreateGenericError("No se pudo consultar la liquidación.", ex)
                };
            }
        }

        /// <summary>
        /// El signo del filtro de no consignados: sólo «+» o «-», y nunca con con_cae.
        /// </summary>
        private static string? SignoNoConsig(LiquiCasoDeUso caso, LiquiNoConsigConsultaRequestDTO request)
        {
            // With CAE the sign is always ignored. Otherwise it is trimmed and kept only if it is
            // exactly a plus or minus. For example, " - " becomes "-", while "*" or null becomes
            // null.
            var signo = caso.ConCae ? null : request.Signo?.Trim();
            return signo is "+" or "-" ? signo : null;
        }

        private static string Titulo(LiquiCasoDeUso caso)
        {
            if (!caso.EsConsig)
            {
                // Non-consigned titles depend only on ConCae.
                return (caso.ConCae ? "Liquidación pecuaria electrónica de ventas. " : "Liquidación manual de ventas. ")
                    + "No consigandos, comisión por producto y lista.";
            }

            // For Compro3 holding A and B and TipPro holding 1, this gives "...(A;B) T.Prod. (1)
            // ". Sale points are added only when there are any, and the IVA note only when IvaCero
            // is nonzero.
            var titulo = (caso.ConCae
                    ? "Liquidación pecuaria electrónica de remitos consignados valorizados. ("
                    : "Liquidación manual de remitos consignados valorizados. (")
                + string.Join(";", caso.Compro3) + ") T.Prod. (" + string.Join(";", caso.TipPro) + ") ";
            if (caso.PtosVtas.Count > 0)
            {
                titulo += " PV.: " + string.Join(";", caso.PtosVtas);
            }

            if (caso.IvaCero != 0)
            {
                titulo += " Acepta IVA en cero.";
            }

            return titulo;
        }

        /// <summary>
        /// Revisa la mezcla de signos en comisión y en cantidad, y los campos vacíos.
        /// Devuelve también las marcas de lo encontrado.
        /// </summary>
        private static ControlNoConsig ControlarNoConsig(List<LiquiVentaNoConsigDTO> ventas, bool conCae,
            List<string> avisos)
        {
            // Each flag is set once, so each kind of warning is added for the first offending item
            // only.
            var comi0 = false;
            var areaVacio = false;
            var areaNumero = false;

            foreach (var item in ventas)
            {
                // The first product with a zero list or zero commission adds a warning; later ones
                // are skipped.
                if (!areaVacio && (item.Lista == 0 || item.Comision == 0))
                {
                    areaVacio = true;
                    avisos.Add("Se encontró el producto: " + item.Producto + " sin comisión o lista de precio asignada.");
                }

                // The AFIP-code warning applies only when conCae is set.
                if (!comi0 && conCae && LiquiConsigCalculo.CodigoAfiEnCero(item.Codafi))
                {
                    comi0 = true;
                    avisos.Add("Se encontró el producto: " + item.Producto + " sin código de AFIP asignado.");
                }
            }

            if (ventas.Count > 0)
            {
                // A mixed-sign check runs only if some product's total commission is positive. The
                // last product with a negative total is reported. For example, if A totals 10 and
                // B totals -3, B is named and areaNumero is set.
                var comision = Sumas(ventas, v => v.Codart, v => v.Comision);
                if (comision.Any(k => k.Value > 0))
                {
                    // When nothing matches, LastOrDefault on the pairs returns a default whose Key
                    // is null, and the null test depends on that.
                    var negativo = comision.LastOrDefault(k => k.Value < 0);
                    if (negativo.Key != null)
                    {
                        areaNumero = true;
                        avisos.Add($"El producto {negativo.Key} tiene comisión negativa. ({negativo.Value.ToString("C", EsAr).Trim()})" +
                            " Hay mezcla de signos. Seleccione otro período, exclúyalo o liquide por signos separados.");
                    }
                }

                var cantidad = Sumas(ventas, v => v.Codart, v => v.Cantid);
                if (cantidad.Any(k => k.Value > 0))
                {
                    // For quantities, a total of zero counts as a problem as well as a negative
                    // one.
                    var negativo = cantidad.LastOrDefault(k => k.Value <= 0);
                    if (negativo.Key != null)
                    {
                        areaNumero = true;
                        avisos.Add($"El producto {negativo.Key} esta en cantidad cero o negativo. ({negativo.Value.ToString(EsAr).Trim()})"
                            + " Hay mezcla de signos. Seleccione otro período, exclúyalo o liquide por signos separados.");
                    }
                }

                // Totals per AFIP code are checked only with CAE and only if no mixed sign has
                // been found yet, so at most one sign warning comes from this block.
                if (!areaNumero && conCae)
                {
                    var afip = Sumas(ventas, v => v.Codafi, v => v.Cantid);
                    if (afip.Any(k => k.Value > 0))
                    {
                        var negativo = afip.LastOrDefault(k => k.Value <= 0);
                        if (negativo.Key != null)
                        {
                            areaNumero = true;
                            avisos.Add($"El codigo de corte Afip {negativo.Key} esta cantidad en cero o negativo. ({negativo.Value.ToString(EsAr).Trim()})"
                                + " Hay mezcla de signos. Seleccione otro período, exclúyalo o liquide por signos separados.");
                        }
                    }
                }
            }

            return new ControlNoConsig(comi0, areaVacio, areaNumero);
        }

        private static List<KeyValuePair<string, decimal>> Sumas(List<LiquiVentaNoConsigDTO> ventas,
            Func<LiquiVentaNoConsigDTO, string> clave, Func<LiquiVentaNoConsigDTO, decimal> valor)
        {
            // GroupBy keeps keys in the order they first appear, so "last" above means the last
            // distinct key met in the list.
            return ventas.GroupBy(clave).Select(g => new KeyValuePair<string, decimal>(g.Key, g.Sum(valor))).ToList();
        }

        /// <summary>
        /// Sólo los artículos de origen 1-9999 (hasta cuatro dígitos) o 80000-89999;
        /// con Ralmevan, 70000-79999. Lo que no es numérico no se liquida.
        /// </summary>
        private static bool OrigenLiquidable(string? codart, bool esRalmevan)
        {
            var origen = codart?.Trim() ?? string.Empty;
            // Rejecting empty, non-digit and six-or-more-character codes means the parse below
            // sees one to five ASCII digits and cannot overflow.
            if (origen.Length == 0 || origen.Length >= 6
                || !origen.All(c => c is >= '0' and <= '9'))
            {
                return false;
            }

            var valor = int.Parse(origen, CultureInfo.InvariantCulture);
            // The && binds before ||, so the test is (length under 5 and 1-9999) or 80000-89999.
            // For example, "0123" passes with value 123, "00123" fails because its length is 5,
            // and "85000" passes.
            return esRalmevan ? valor >= 70000 && valor <= 79999
                : origen.Length < 5 && valor is >= 1 and <= 9999 || valor is >= 80000 and <= 89999;
        }

        /// <summary>
        /// El punto de venta del nrocom: desde la tercera posición, hasta seis caracteres
        /// recortados; -1 si no es numérico.
        /// </summary>
        private static int PuntoDeVenta(string? nrocom)
        {
            // One or two characters leave no sale point to read.
            if (string.IsNullOrEmpty(nrocom) || nrocom.Length <= 2)
            {
                return -1;
            }

            // For "FA00012345" this takes "000123" and returns 123. A shorter value such as "A 12"
            // takes "12" and returns 12.
            var punto = nrocom.Substring(2, Math.Min(6, nrocom.Length - 2)).Trim();
            return int.TryParse(punto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor)
                ? valor
                : -1;
        }

        /// <summary>El sábado anterior o igual a hoy.</summary>
        private static DateTime UltimoSabado(DateTime hoy)
        {
            // Saturday is 6. A Wednesday (3) gives (3-6+7)%7 = 4 days back, a Saturday gives 0,
            // and a Sunday gives 1.
            var dias = ((int)hoy.DayOfWeek - 6 + 7) % 7;
            return hoy.AddDays(-dias);
        }

        private static List<string> ListaComa(string? texto)
        {
            // Null or blank text gives an empty list. Entries are trimmed and any left empty are
            // dropped, so "a, ,b" gives a and b.
            return string.IsNullOrWhiteSpace(texto)
                ? []
                : texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private string? ObtenerAlias()
        {
            // Returns null when there is no context, no user or no Alias claim; callers treat null
            // or empty as unauthorized. The value is lowercased with the current culture.
            return _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        }

        public Task<LiquiPrevisualizacionDTO> PrevisualizarConsigAsync(string useCase,
            LiquiConsigLiquidarRequestDTO request)
        {
            // The lambda captures request and passes 0 as the last argument of
            // ArmarLiquidacionAsync.
            return PrevisualizarAsync(useCase, "frmLiquiConsig",
                (db, caso, alias) => ArmarLiquidacionAsync(db, alias, request, caso, 0), request.Liquidar);
        }

        public Task<LiquiGrabacionResponseDTO> GrabarConsigAsync(string useCase,
            LiquiConsigLiquidarRequestDTO request)
        {
            // Uses the same builder call as the consigned preview, so a save builds its
            // liquidation the same way a preview does.
            return GrabarAsync(useCase, "frmLiquiConsig",
                (db, caso, alias) => ArmarLiquidacionAsync(db, alias, request, caso, 0), request.Liquidar);
        }

        public Task<LiquiPrevisualizacionDTO> PrevisualizarNoConsigAsync(string useCase,
            LiquiNoConsigLiquidarRequestDTO request)
        {
            // The non-consigned preview builds through ArmarLiquidacionACrearAsync, which takes
            // caso before request.
            return PrevisualizarAsync(useCase, "frmLiquiNoConsig",
                (db, caso, alias) => ArmarLiquidacionACrearAsync(db, alias, caso, request), request.Liquidar);
        }
    }
}
