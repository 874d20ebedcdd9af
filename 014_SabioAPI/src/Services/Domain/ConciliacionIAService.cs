using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.Services.Domain
{
    public partial class ConciliacionIAService : ServiceErrorBase, IConciliacionIAService
    {
        private readonly FileProcessorService _fileProcessor;
        private readonly IConciliacionBancariaService _conciliacionService;
        private readonly ILibroBancoService _libroBancoService;
        private readonly IModelClient _modelClient;
        private readonly ISabioAIVisionAnalysisService _vision;
        private readonly RalbeTiaOptions _agents;
        private readonly ICobrosPagosService _cobrosPagos;

        /// <summary>
        /// Semilla fija para hacer determinista la pasada de matching: fijarla acerca la salida a
        /// determinista para una misma entrada, así analizar el mismo extracto dos veces devuelve lo mismo.
        /// </summary>
        private const int SemillaDeterminista = 1234;

        /// <summary>
        /// Etapas que reporta la pasada a medida que corre, en vez de una espera muda. Los nombres
        /// describen qué hace el proceso de cara al usuario.
        /// </summary>
        private const string PasoAbriendo = "Abriendo el archivo";
        private const string PasoLeyendo = "Leyendo el extracto";
        private const string PasoErp = "Buscando lo no conciliado";
        private const string PasoCruzando = "Cruzando importes y fechas";
        private const string PasoRevisando = "Revisando lo que no coincide";
        private const string PasoClasificando = "Clasificando lo que falta en el ERP";

        /// <summary>
        /// Tope, en días, de diferencia entre la fecha del extracto y la contable del ERP para considerarlo
        /// el mismo movimiento.
        /// </summary>
        internal const int VentanaDias = 5;

        /// <summary>
        /// Días de margen default hacia atrás al decidir hasta dónde consultar el ERP.
        /// </summary>
        private const int MargenDiasConsulta = 30;

        /// <summary>
        /// Límite aproximado de texto por pasada de normalización. Un extracto largo se parte en pasadas
        /// independientes que se procesan en paralelo, así no se vuelve lento ni se corta.
        /// </summary>
        private const int CaracteresPorParte = 9000;

        /// <summary>
        /// Lecturas en paralelo al partir un extracto largo, para no saturar la API.
        /// </summary>
        private const int LecturasALaVez = 4;

        private const string PromptNormalizacion = """
Sos un asistente experto en leer extractos/resúmenes bancarios argentinos en cualquier formato
(CSV, TXT, PDF exportado a texto, Excel). Te paso el contenido textual de un extracto bancario.

Devolvé SOLO un JSON (sin markdown, sin ```), con esta forma:
{"esExtracto":true,"motivo":"","resumen":"1 línea","cuentaId":0,"movimientos":[{"fecha":"yyyy-MM-dd","debito":0,"credito":0,"referencia":"","descripcion":"","cuit":""}]}

¿ES UN EXTRACTO?
- Un extracto o resumen bancario es una lista de movimientos de una cuenta: fechas con débitos
  y créditos, o una columna de importes, más un concepto. No importa el banco ni el diseño.
- Una factura, un recibo, una orden de pago, una planilla de sueldos, un contrato, un mail o
  un texto sin movimientos de cuenta NO es un extracto: esExtracto=false, movimientos=[], y
  en motivo una línea diciendo qué parece ser (sin nombrar empresas).
- Si sí es extracto, esExtracto=true y motivo puede ir vacío.

DETECCIÓN DE LA CUENTA:
- Junto al extracto te paso una lista "Cuentas bancarias del ERP" con su "id", el número de cuenta como figura en el banco y el banco.
- Identificá a CUÁL de esas cuentas corresponde este extracto, comparando el número de cuenta / CBU / banco que aparece en el encabezado del archivo con los de la lista (compará por los dígitos, ignorando guiones, barras, espacios y puntos).
- Devolvé en "cuentaId" el "id" EXACTO de esa cuenta. Si no podés determinarlo con seguridad, devolvé cuentaId: 0.

REGLAS:
- Un movimiento por cada línea de transacción real del extracto.
- "debito": importe que SALE de la cuenta (débito/egreso/pago), SIEMPRE positivo. Si la línea es un crédito, debito=0.
- "credito": importe que ENTRA a la cuenta (crédito/ingreso/depósito/transferencia recibida), SIEMPRE positivo. Si la línea es un débito, credito=0.
- Los importes deben ser números con punto decimal y SIN separador de miles (ej: 1234567.89). Convertí "1.234.567,89" a 1234567.89.
- Muchos extractos traen una sola columna "Importe" donde los negativos (entre paréntesis o con signo) son débitos y los positivos son créditos: clasificá vos en debito/credito según corresponda.
- "fecha": fecha del movimiento en formato yyyy-MM-dd. Si el año viene con 2 dígitos asumí 20YY.
- "referencia": número de comprobante/referencia del banco si la línea lo trae (sino "").
- "descripcion": concepto del movimiento tal cual lo informa el banco.
- "cuit": CUIT de la contraparte si aparece en la descripción (solo números, 11 dígitos), sino "".
- IGNORÁ: encabezados de tabla, líneas de "Saldo", "Saldo Inicial", "Saldo total", subtotales, totales, leyendas legales, datos de la cuenta/titular, pies de página.
- EXTRAÉ TODOS los movimientos del extracto, sin resumir ni omitir, aunque sean muchos (100, 200 o más). El array debe tener una entrada por CADA transacción real.
- NO inventes movimientos ni importes. Si no podés leer el contenido, devolvé movimientos: [].
""";

        private const string PromptExperto = """
Sos un CONTADOR EXPERTO en CONCILIACIÓN BANCARIA ARGENTINA. Tu tarea es emparejar movimientos
de un EXTRACTO bancario con movimientos NO conciliados del LIBRO BANCO del ERP que representan
la MISMA operación, aunque NO sean idénticos.

Te paso dos listas en JSON:
- "extracto": movimientos del banco sin pareja. Cada uno con "i" (índice), fecha, debito, credito, ref, desc, cuit.
- "erp": movimientos no conciliados del ERP sin pareja. Cada uno con "j" (índice), fecha, mov (descripción), ref, debe, haber.

Devolvé SOLO un JSON (sin markdown, sin ```), con esta forma:
{"matches":[{"extracto":<i>,"erp":<j>,"confianza":"Alta|Media|Baja","justificacion":"por qué es el mismo movimiento","diferenciaImporte":0.0}]}

CRITERIO PROFESIONAL (la PRECISIÓN es lo más importante):
- Un débito del extracto (debito>0) SOLO puede emparejar con un débito del ERP (debe>0). Un crédito (credito>0) SOLO con un haber (haber>0). NUNCA cruces débito con crédito.
- EL IMPORTE MANDA: el monto del extracto y el del ERP deben coincidir, o diferir MUY poco (a lo sumo ~1%). Si los montos difieren más que eso, NO los emparejes: son operaciones distintas. Las comisiones, IVA, percepciones e impuestos (Ley 25.413, SIRCREB, IVA RG2408 / Ley 27743) son líneas SEPARADAS del ERP, NO diferencias de monto del mismo movimiento.
- "diferenciaImporte" = importe_extracto - importe_erp (debe ser cercano a 0).
- El mismo movimiento puede tener OTRA FECHA (acreditación diferida, fin de semana, feriado): tolerá algunos días de diferencia, pero el importe igual debe coincidir.
- Las descripciones difieren entre banco y ERP: ayudate con la contraparte por NOMBRE y por CUIT para confirmar, pero NUNCA emparejes montos distintos solo porque la contraparte parezca la misma.
- COLISIONES DE IMPORTE: puede haber VARIOS movimientos del ERP con el mismo importe y tipo. NO elijas por cercanía de fecha: distinguí por la DESCRIPCIÓN, la contraparte y el CUIT/referencia. Si dos operaciones tienen el mismo importe y la misma fecha pero conceptos/contrapartes distintos, son DISTINTAS: no las cruces. Si NO podés distinguir con seguridad cuál es cuál (todo idéntico y sin dato que las separe), NO emparejes: dejalas sin conciliar.
- Asigná confianza: "Alta" (mismo importe exacto, fecha coincidente y operación/contraparte inequívoca), "Media" (mismo importe con fecha corrida o descripción distinta pero contraparte compatible), "Baja" (probable pero dudoso).
- 1 a 1: cada índice de extracto y cada índice de erp se usa como MÁXIMO una vez. Elegí el mejor par.
- Ante la MÍNIMA duda, NO incluyas el par. Es MUCHO mejor dejar sin conciliar que conciliar mal. Si no hay parejas claras, devolvé "matches": [].
""";

        private const string PromptClasificacionCodigo = """
Sos un CONTADOR EXPERTO en tesorería argentina. Te paso los movimientos de un extracto bancario que
NO tienen todavía una contrapartida en el ERP (hay que cargarlos) y el catálogo de "tipos de
movimiento bancario" (CODBANCOS) que la empresa usa para clasificarlos.

Devolvé SOLO un JSON (sin markdown, sin ```), con esta forma:
{"asignaciones":[{"i":<indice>,"codigo":<numero del tipo o null>,"confianza":"Alta|Media|Baja"}]}

CRITERIO:
- Elegí, para cada movimiento, el tipo (CODBANCOS) cuyo nombre mejor describe el concepto (ej: "SIRCREB" o "0,40%" → percepción/régimen SIRCREB; "Impuesto ley 25.413" o "25413" → gravamen Ley 25.413; "comisión" → COMISIONES; una transferencia recibida de un tercero → un tipo de crédito genérico como "TRANSF.CREDITO" o similar).
- El signo del tipo (+/-) DEBE coincidir con el movimiento (crédito → tipo con signo "+", débito → tipo con signo "-").
- Si ningún tipo del catálogo describe razonablemente el movimiento, devolvé "codigo": null (no inventes ni fuerces una clasificación).
- Un movimiento por índice, sin omitir ninguno.
""";

        /// <summary>
        /// Tolerancia de importe para emparejar un movimiento del extracto con uno del ERP: la mayor
        /// entre 1% relativo y $1 absoluto. Así un centavo de redondeo coincide, pero nunca movimientos
        /// de magnitud distinta.
        /// </summary>
        private const decimal ToleranciaImporteRelativa = 0.01m;
        private const decimal ToleranciaImporteAbsoluta = 1m;

        public ConciliacionIAService(
            FileProcessorService fileProcessor,
            IConciliacionBancariaService conciliacionService,
            ILibroBancoService libroBancoService,
            IModelClient modelClient,
            ISabioAIVisionAnalysisService vision,
            IAgentOptionsResolver agentsOptions,
            ICobrosPagosService cobrosPagos)
        {
            _fileProcessor = fileProcessor;
            _conciliacionService = conciliacionService;
            _libroBancoService = libroBancoService;
            _modelClient = modelClient;
            _vision = vision;
            _agents = agentsOptions.Current;
            _cobrosPagos = cobrosPagos;
        }

        /// <summary>
        /// Solo propone. Decide "qué es cada fila" y arma lo no conciliado del ERP, pero no escribe nada:
        /// el usuario revisa el preview y recién ahí otro endpoint carga y concilia.
        /// </summary>
        public async Task<ConciliacionIAPreviewResponseDTO> AnalizarAsync(
            byte[] contenido,
            string nombreArchivo,
            short cuenta,
            DateTime? desde,
            DateTime? hasta,
            string? identificadorExtracto,
            string? instrucciones,
            int? margenDiasConsulta = null,
            CancellationToken ct = default,
            ConciliacionIAOpciones? opciones = null)
        {
            var response = new ConciliacionIAPreviewResponseDTO();
            var progreso = opciones?.Progreso;

            // ── validaciones de entrada ──────────────────────────────────────
            if (contenido == null || contenido.Length == 0)
            {
                return Fallar(response, CreateParameterError("Debe adjuntar el archivo del extracto bancario."));
            }

            if (!_agents.HasConfiguredApiKey())
            {
                return Fallar(response, CreateGenericError(
                    "El módulo de IA no está disponible en esta instalación.", null, 500));
            }

            try
            {
                // 1. Leer y normalizar el extracto.
                progreso?.Report(new ConciliacionIAProgresoDTO { Paso = PasoAbriendo });
                var texto = await LeerContenidoAdjuntoAsync(contenido, nombreArchivo, ct);
                if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("[Error al procesar archivo"))
                {
                    return Fallar(response, CreateParameterError(
                        "No se pudo leer el contenido del archivo del extracto."));
                }

                var lookups = await _libroBancoService.ObtenerLookupsAsync();
                var cuentas = lookups.CuentasBancarias ?? new List<LibroBancoCuentaBancariaDTO>();
                response.TiposMovimiento = lookups.TiposMovimiento ?? new List<LibroBancoTipoMovimientoDTO>();

                var norm = await NormalizarExtractoAsync(texto, instrucciones, cuentas, progreso, ct);
                if (norm.Ilegible)
                {
                    return Fallar(response, CreateGenericError(
                        "No se pudo leer el extracto completo. Probá de nuevo.", null, 500));
                }

                if (!norm.EsExtracto)
                {
                    return Fallar(response, CreateParameterError(
                        string.IsNullOrWhiteSpace(norm.Motivo)
                            ? "El archivo no parece un extracto bancario."
                            : norm.Motivo));
                }

                var extracto = norm.Movimientos;
                response.CantExtracto = extracto.Count;
                if (!string.IsNullOrWhiteSpace(norm.Resumen))
                {
                    response.Resumen = norm.Resumen;
                }

                // Hay que saber con qué cuenta se concilia. Manda la del archivo: un extracto subido en la
                // pantalla de una cuenta puede ser de otra, y ahí filtrar el ERP por la equivocada devuelve
                // movimientos que no tienen nada que ver.
                short cuentaEfectiva = cuenta;
                // The account id returned by the model is trusted only if it matches the Numero of
                // one of the ERP accounts. An unknown id, or 0 (which NormalizarExtractoAsync
                // never stores), leaves the account requested by the caller in place.
                var cuentaDetectada = norm.CuentaId is { } idDetectado
                    ? cuentas.FirstOrDefault(c => c.Numero == idDetectado)
                    : null;
                if (cuentaDetectada is not null)
                {
                    cuentaEfectiva = cuentaDetectada.Numero;
                    response.CuentaDetectadaPorIA = cuentaDetectada.Numero != cuenta;
                }

                if (cuentaEfectiva <= 0)
                {
                    return Fallar(response, CreateParameterError(
                        "No se pudo identificar la cuenta bancaria del extracto y no se indicó ninguna. " +
                        "Indicá contra qué cuenta bancaria hay que conciliar."));
                }

                // El número tiene que ser el interno del ERP (el de la lista de cuentas bancarias).
                var cuentaInfo = cuentas.FirstOrDefault(c => c.Numero == cuentaEfectiva);
                if (cuentaInfo is null)
                {
                    return Fallar(response, CreateParameterError(
                        $"La cuenta bancaria {cuentaEfectiva} no existe en el ERP. Indicá el número interno de la " +
                        "cuenta (el de la lista de cuentas bancarias) contra la que hay que conciliar."));
                }

                response.CuentaUtilizada = cuentaEfectiva;
                response.CuentaUtilizadaDescripcion = cuentaInfo?.Descripcion;

                // 2. Rango de fechas a consultar en el ERP, por fecha contable.
                var fechasExtracto = extracto.Where(m => m.Fecha.HasValue).Select(m => m.Fecha!.Value.Date).ToList();
                if (fechasExtracto.Count > 0)
                {
                    response.FechaExtractoDesde = fechasExtracto.Min();
                    response.FechaExtractoHasta = fechasExtracto.Max();
                }

                // Fecha del extracto por defecto: el hasta del rango del archivo; si no hay, el hasta/desde
                // del filtro, y en último caso hoy.
                var fechaExtractoDefault = response.FechaExtractoHasta ?? hasta ?? desde ?? DateTime.Today;
                response.FechaExtractoDefault = fechaExtractoDefault;

                var (deslizaDesde, hasta2) = RangoConsulta(extracto, desde, hasta, margenDiasConsulta);

                // Período evaluado: el del extracto (o el que indique el usuario). Desde el ERP se consulta
                // además la ventana de días anterior, para emparejar lo que el ERP registró algunos días antes.
                DateTime? periodoDesde = null;
                // When SoloPeriodo is set, the ERP query starts VentanaDias before the period so
                // that entries booked a few days early can still pair. Only ERP rows dated from
                // periodoDesde onward are reported as unmatched, though.
                if (opciones?.SoloPeriodo == true)
                {
                    var per = opciones.PeriodoDesde ?? response.FechaExtractoDesde ?? deslizaDesde;
                    periodoDesde = per?.Date;

                    if (periodoDesde.HasValue)
                    {
                        deslizaDesde = periodoDesde.Value.AddDays(-VentanaDias);
                    }

                    response.PeriodoDesde = periodoDesde;
                }

                response.FechaErpDesde = periodoDesde ?? deslizaDesde;
                response.FechaErpHasta = hasta2;

                // 3. Movimientos del ERP en la cuenta.
                progreso?.Report(new ConciliacionIAProgresoDTO { Paso = PasoErp });
                var consulta = await _conciliacionService.ConsultarAsync(new ConciliacionFiltrosDTO
                {
                    CuentaBancaria = cuentaEfectiva,
                    FecContableDesde = deslizaDesde,
                    FecContableHasta = hasta2,
                    Estado = 0
                });

                if (!consulta.Success)
                {
                    return Fallar(response, consulta.Error ?? CreateGenericError(
                        "No se pudieron obtener los movimientos del ERP.", null, 500));
                }

                var erpLibre = consulta.Filas;

                // Lo que excede el último día del extracto queda fuera de la conciliación.
                if (fechasExtracto.Count > 0)
                {
                    var corte = fechasExtracto.Max();
                    // Rows are dropped when either the posting date or the due date falls after
                    // the statement's last day. FecVen falls back to FecAsi when it is null.
                    erpLibre = erpLibre.Where(f => f.FecAsi.Date <= corte && (f.FecVen ?? f.FecAsi).Date <= corte).ToList();
                }

                // Se separan los ya conciliados de los pendientes.
                var erpConciliado = erpLibre.Where(f => f.Concil).ToList();
                erpLibre = erpLibre.Where(f => !f.Concil).ToList();

                response.CantNoConciliado = erpLibre.Count;

                if (extracto.Count == 0)
                {
                    // Sin movimientos leídos no hay nada que cruzar. La pantalla no puede quedar en blanco en
                    // silencio: se envía lo que quedó sin conciliar del ERP con un aviso claro.
                    response.Resumen = "No se detectaron movimientos en el archivo del extracto.";
                    response.ErpSinMatch = erpLibre;
                    return response;
                }

                // Identificador del extracto: el indicado, o año(4) + mes(2) de la fecha del extracto.
                string? extDefault = identificadorExtracto?.Trim();
                if (string.IsNullOrWhiteSpace(extDefault))
                {
                    // When no identifier is given, the default uses year and month of the default
                    // statement date. For example, a statement ending 2024-03-28 yields "202403".
                    extDefault = fechaExtractoDefault.ToString("yyyyMM", CultureInfo.InvariantCulture);
                }

                response.ExtractoIdDefault = extDefault;

                var matches = new List<ConciliacionIAMatchDTO>();
                var extractoLibre = new List<MovimientoExtractoDTO>(extracto);
                var erpLibre2 = new List<LibroBancoFilaDTO>(erpLibre);

                // Catálogo de tipos indexado por número: permite mostrar "N° y NOMBRE" juntos en la pantalla.
                var tiposPorNumero = response.TiposMovimiento.ToDictionary(t => t.Numero);

                progreso?.Report(new ConciliacionIAProgresoDTO { Paso = PasoCruzando });

                // 4. Matching determinista (sin LLM).
                MatchDeterminista(extractoLibre, erpLibre2, matches, extDefault, fechaExtractoDefault, tiposPorNumero);
                response.CantDeterminista = matches.Count;

                // 5. Matching experto para el resto.
                if (extractoLibre.Count > 0 && erpLibre2.Count > 0)
                {
                    progreso?.Report(new ConciliacionIAProgresoDTO { Paso = PasoRevisando });

                    var iaMatches = await MatchExpertoAsync(
                        extractoLibre, erpLibre2, instrucciones, extDefault, fechaExtractoDefault, ct, tiposPorNumero);
                    response.CantIA = iaMatches.Count;
                    matches.AddRange(iaMatches);
                }

                // Sin pareja = movimientos del BANCO (débito/crédito) que todavía no se cargaron en el ERP.
                var sinMatchExtracto = extractoLibre;
                var sinMatchErp = erpConciliado;

                // Se descarta de lo pendiente lo que ya figura en el ERP.
                var inicioExtracto = fechasExtracto.Count > 0
                    ? fechasExtracto.Min()
                    : (DateTime?)null;

                DescartarYaEnErp(sinMatchExtracto, sinMatchErp, inicioExtracto, extDefault);

                if (extractoLibre.Count > 0)
                {
                    progreso?.Report(new ConciliacionIAProgresoDTO { Paso = PasoClasificando });
                }

                // Lo que queda sin pareja se clasifica por tipo de movimiento para poder cargarlo.
                await ClasificarTiposMovimientoAsync(sinMatchExtracto, response.TiposMovimiento, ct);

                // OrderBy is a stable sort, so within each confidence level the deterministic
                // matches stay ahead of the AI matches in the order they were found.
                response.Matches = matches.OrderBy(m => RankConfianza(m.Confianza)).ToList();
                response.ExtractoSinMatch = extractoLibre;
                response.ErpSinMatch = periodoDesde.HasValue
                    ? erpLibre2.Where(f => f.FecAsi.Date >= periodoDesde.Value).ToList()
                    : erpLibre2;
                response.Resumen = (cuentaInfo is not null
                        ? $"Cuenta {cuentaInfo.Descripcion}{(response.CuentaDetectadaPorIA ? " (detectada del archivo)" : "")} | "
                        : "") +
                    $"Extracto: {response.CantExtracto} mov. | No conciliados ERP: {response.CantNoConciliado} | " +
                    $"Matches: {matches.Count} ({response.CantDeterminista} exactos, {response.CantIA} por IA) | " +
                    $"Sin pareja: {extractoLibre.Count} del banco, {response.ErpSinMatch.Count} del ERP.";

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ConciliacionIAService.AnalizarAsync cuenta {Cuenta}", cuenta);
                return Fallar(response, CreateGenericError(
                    "No se pudo analizar el extracto con IA.", ex, 500));
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Normalización
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Normaliza el extracto pasada a pasada para que un resumen largo no se corte por tokens ni se
        /// vuelva lento.
        /// </summary>
        /// <param name="cuentas">
        /// Cuentas bancarias del ERP. Se le pasan a la pasada principal para que identifique a cuál
        /// corresponde el extracto por el número de cuenta / CBU que aparece en el archivo.
        /// </param>
        private async Task<NormalizacionResultado> NormalizarExtractoAsync(
            string texto,
            string? instrucciones,
            IReadOnlyList<LibroBancoCuentaBancariaDTO> cuentas,
            IProgress<ConciliacionIAProgresoDTO>? progreso,
            CancellationToken ct)
        {
            var resultado = new NormalizacionResultado();
            var partes = PartirExtracto(texto);
            var titulos = partes.Count > 1 ? TitulosDeColumnas(texto) : null;

            // El primero va solo: es el único que lleva las cuentas del ERP, así que la cuenta se detecta ahí.
            var leidas = 0;
            void ReportarProgreso()
            {
                progreso?.Report(new ConciliacionIAProgresoDTO
                {
                    Paso = PasoLeyendo,
                    Hecho = partes.Count > 1 ? Volatile.Read(ref leidas) : null,
                    Total = partes.Count > 1 ? partes.Count : null
                });
            }

            ReportarProgreso();

            // Part 1 runs alone and first because it is the only part that receives the ERP
            // account list and decides esExtracto. If that reply says the file is not a statement,
            // the remaining parts are never requested.
            var primera = await LeerParteAsync(partes[0], 1, partes.Count, null, instrucciones, cuentas, ct);
            if (primera == null)
            {
                resultado.Ilegible = true;
                return resultado;
            }

            resultado.Resumen = primera.Resumen;
            resultado.Motivo = Limpiar(primera.Motivo);
            if (primera.CuentaId is > 0)
            {
                resultado.CuentaId = (short)primera.CuentaId.Value;
            }

            // A null Movimientos with EsExtracto true or missing still continues, because the
            // parallel parts may carry the movements. In that case leido[0] contributes nothing
            // through the ?? below.
            if (primera.Movimientos == null || primera.EsExtracto == false)
            {
                resultado.EsExtracto = primera.EsExtracto ?? false;
                if (!resultado.EsExtracto)
                {
                    return resultado;
                }
            }

            var leido = new NormalizacionRaw?[partes.Count];
            leido[0] = primera;
            Interlocked.Increment(ref leidas);
            ReportarProgreso();

            // Acotado para que la API no devuelva 429 al lanzar todas las pasadas juntas.
            using var turnos = new SemaphoreSlim(LecturasALaVez);

            async Task LeerUnaAsync(int i)
            {
                await turnos.WaitAsync(ct);
                try
                {
                    leido[i] = await LeerParteAsync(partes[i], i + 1, partes.Count, titulos, instrucciones, cuentas, ct);
                }
                finally
                {
                    turnos.Release();
                }

                Interlocked.Increment(ref leidas);
                ReportarProgreso();
            }

            // Parts 2..n start together, but the semaphore lets only LecturasALaVez calls run at
            // once. Each task writes only its own slot in leido, so the array needs no lock. The
            // shared counter is updated with Interlocked because tasks finish concurrently.
            await Task.WhenAll(Enumerable.Range(1, partes.Count - 1).Select(LeerUnaAsync));

            // A single unreadable part fails the whole statement. Returning the other parts would
            // silently drop movements, and the preview would then report them as not present.
            if (leido.Any(l => l == null))
            {
                resultado.Ilegible = true;
                return resultado;
            }

            var indice = 0;
            // Parts are flattened in their original order, so Indice follows file order across
            // parts. Lines where both debit and credit come out as zero are skipped without
            // consuming an index, which keeps the indices contiguous.
            foreach (var raw in leido.SelectMany(l => l!.Movimientos ?? new List<MovimientoRaw>()))
            {
                var mov = new MovimientoExtractoDTO
                {
                    Fecha = ParseFecha(raw.Fecha),
                    Debito = Math.Abs(JsonADecimal(raw.Debito)),
                    Credito = Math.Abs(JsonADecimal(raw.Credito)),
                    Referencia = Limpiar(JsonATexto(raw.Referencia)),
                    Descripcion = Limpiar(raw.Descripcion),
                    Cuit = SoloDigitos(JsonATexto(raw.Cuit)),
                    LineaOriginal = Limpiar(raw.Descripcion)
                };

                if (mov.Debito == 0 && mov.Credito == 0)
                {
                    continue;
                }

                mov.Indice = indice++;
                resultado.Movimientos.Add(mov);
            }

            // If the model omitted esExtracto, the presence of at least one movement decides
            // whether the file is a statement.
            resultado.EsExtracto = primera.EsExtracto ?? resultado.Movimientos.Count > 0;
            return resultado;
        }

        /// <summary>
        /// Una pasada de normalización sobre un fragmento. Hace hasta dos intentos si la respuesta se corta
        /// o no es JSON válido.
        /// </summary>
        private async Task<NormalizacionRaw?> LeerParteAsync(
            string parte,
            int numero,
            int total,
            string? titulos,
            string? instrucciones,
            IReadOnlyList<LibroBancoCuentaBancariaDTO> cuentas,
            CancellationToken ct)
        {
            var modelo = _agents.Modelos.Auxiliar;

            var prompt = PromptNormalizacion;
            if (!string.IsNullOrWhiteSpace(instrucciones))
            {
                prompt += "\n\nInstrucciones adicionales del usuario:\n" + instrucciones!.Trim();
            }

            string mensajeUsuario;
            if (numero == 1)
            {
                var cuentasTexto = string.Join("\n", cuentas.Select(c => $"- id={c.Numero} | nro={c.Ctaban} | banco={c.Banco}"));
                mensajeUsuario =
                    $"Cuentas bancarias del ERP (elegí a cuál corresponde el extracto y devolvé su id en cuentaId):\n{cuentasTexto}\n\n" +
                    (total > 1 ? $"El extracto es largo y te lo paso por partes: esta es la parte 1 de {total}.\n\n" : "") +
                    "Contenido del extracto bancario:\n\n" + parte;
            }
            else
            {
                mensajeUsuario =
                    $"Esta es la parte {numero} de {total} de un extracto bancario que ya se identificó (devolvé esExtracto true " +
                    "y cuentaId 0). No trae el encabezado: extraé todos los movimientos de este fragmento." +
                    (titulos != null ? "\nTítulos de las columnas del extracto: " + titulos : "") +
                    "\n\nFragmento del extracto bancario:\n\n" + parte;
            }

            // A reply cut at the output token cap is never parsed, since its JSON is left
            // unclosed. Both attempts reuse the same prompt and seed, and after two failures the
            // part is reported as null, which marks the whole statement as unreadable.
            for (var intento = 1; intento <= 2; intento++)
            {
                var (texto, truncado) = await InvocarIAAsync(modelo, prompt, mensajeUsuario, ct);
                if (!truncado)
                {
                    try
                    {
                        var raw = JsonSerializer.Deserialize<NormalizacionRaw>(LimpiarJson(texto),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (raw != null)
                        {
                            return raw;
                        }
                    }
                    catch (JsonException ex)
                    {
                        MyLogger.logger.Warning(ex,
                            "ConciliacionIAService: no se pudo parsear la parte {Parte} de {Total} del extracto (intento {Intento}).",
                            numero, total, intento);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parte el texto en fragmentos de hasta <see cref="CaracteresPorParte"/>, cortando solo donde
        /// empieza una línea con fecha para no partir un movimiento al medio. Si no aparece una línea con
        /// fecha, se corta por tamaño.
        /// </summary>
        internal static List<string> PartirExtracto(string texto)
        {
            // Un texto corto va en una sola pasada.
            if (texto.Length <= 12_000)
            {
                return new List<string> { texto };
            }

            var partes = new List<string>();
            var actual = new StringBuilder();

            foreach (var linea in texto.Split('\n'))
            {
                // A cut is made only once the buffer reaches CaracteresPorParte and the next line
                // starts with a date, so a movement is not split in half. At 18000 characters the
                // cut is forced anyway, so a text with no dated lines still produces bounded
                // parts. The cut happens before appending, so the dated line opens the next part.
                if (actual.Length >= CaracteresPorParte && (EmpiezaConFecha.IsMatch(linea) || actual.Length >= 18_000))
                {
                    partes.Add(actual.ToString());
                    actual.Clear();
                }

                actual.Append(linea).Append('\n');
            }

            if (actual.Length > 0)
            {
                partes.Add(actual.ToString());
            }

            return partes;
        }

        private static readonly Regex EmpiezaConFecha = new(@"^\s*\d{1,2}[/\-.]\d{1,2}([/\-.]\d{2,4})?\b", RegexOptions.Compiled);

        /// <summary>
        /// Primera línea (de las 200 primeras) que parezca encabezado de columnas: corta y con al menos
        /// tres palabras de título distintas. Se pasa a las partes siguientes, que no traen el encabezado.
        /// </summary>
        internal static string? TitulosDeColumnas(string texto)
        {
            return texto.Split('\n').Take(200).Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && l.Length < 300
                    && PalabraDeTitulo.Matches(l).Select(m => m.Value.ToLowerInvariant()).Distinct().Count() >= 3);
        }

        private static readonly Regex PalabraDeTitulo = new(
            @"d[eé]bitos?|cr[eé]ditos?|importe|saldo|fecha|descripci[oó]n|concepto|\bdebe\b|\bhaber\b|monto|referencia|comprobante",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ────────────────────────────────────────────────────────────────────
        // Matching determinista (sin LLM)
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Pasada determinista: empareja por referencia exacta o por (tipo + importe exacto), y solo cuando
        /// el candidato del ERP es único. Las ambigüedades quedan para la IA.
        /// </summary>
        private static void MatchDeterminista(
            List<MovimientoExtractoDTO> extractoLibre,
            List<LibroBancoFilaDTO> erpLibre,
            List<ConciliacionIAMatchDTO> matches,
            string? extDefault,
            DateTime fechaExtractoDefault,
            Dictionary<short, LibroBancoTipoMovimientoDTO> tiposPorNumero)
        {
            // Primero por referencia exacta y único candidato.
            foreach (var mov in extractoLibre.ToList())
            {
                var esDebito = mov.Debito > 0;
                var importe = Math.Round(esDebito ? mov.Debito : mov.Credito, 2);
                var refMov = NormalizarReferencia(mov.Referencia);

                if (string.IsNullOrEmpty(refMov))
                {
                    continue;
                }

                // Both sides are compared after stripping to digits and removing leading zeros,
                // and the amount must also match exactly. A pair is accepted only when exactly one
                // ERP row qualifies; ties are left for the amount pass or the AI.
                var candidatos = erpLibre
                    .Where(f => MismoTipoEImporte(f, esDebito, importe)
                                && (NormalizarReferencia(f.NumChe) == refMov || NormalizarReferencia(f.Nrocom) == refMov))
                    .ToList();

                if (candidatos.Count == 1)
                {
                    AgregarMatch(matches, mov, candidatos[0], "Alta", "Determinista",
                        "Importe y número de referencia coinciden.", extDefault, fechaExtractoDefault, requiereRevision: false, tiposPorNumero);
                    extractoLibre.Remove(mov);
                    erpLibre.Remove(candidatos[0]);
                }
            }

            // Después por importe con único candidato. Si la fecha cae fuera de la ventana, el par queda
            // con confianza media y para revisar; si hay varios candidatos, va a la IA.
            foreach (var mov in extractoLibre.OrderBy(m => m.Fecha ?? DateTime.MaxValue).ThenByDescending(m => m.Debito + m.Credito).ToList())
            {
                var esDebito = mov.Debito > 0;
                var importe = Math.Round(esDebito ? mov.Debito : mov.Credito, 2);

                var candidatos = erpLibre
                    .Where(f => MismoTipoEImporte(f, esDebito, importe))
                    .ToList();

                if (candidatos.Count == 0 || candidatos.Count > 1)
                {
                    continue;
                }

                var fChosen = candidatos[0];
                var dias = DiasEntre(mov, fChosen);
                // The date gap uses FecVen when present, otherwise FecAsi. A movement without a
                // date gets int.MaxValue, so it still pairs but is marked Media and flagged for
                // review.
                var confianza = dias <= VentanaDias ? "Alta" : "Media";
                AgregarMatch(
                    matches, mov, fChosen,
                    confianza,
                    "Determinista",
                    dias <= VentanaDias
                        ? "Importe exacto, candidato único y fecha dentro de la ventana."
                        : $"Importe exacto y candidato único, pero la fecha del ERP está corrida {dias} día(s): conviene revisar.",
                    extDefault, fechaExtractoDefault,
                    requiereRevision: dias > VentanaDias,
                    tiposPorNumero);
                extractoLibre.Remove(mov);
                erpLibre.Remove(fChosen);
            }
        }

        private static bool ImporteCompatible(MovimientoExtractoDTO mov, LibroBancoFilaDTO f)
        {
            var esDebito = mov.Debito > 0;
            var importeErp = esDebito ? f.Debe : f.Haber;
            if (importeErp <= 0)
            {
                return false;
            }

            var importeExt = esDebito ? mov.Debito : mov.Credito;
            var tolerancia = Math.Max(ToleranciaImporteAbsoluta, importeErp * ToleranciaImporteRelativa);
            return Math.Abs(importeExt - importeErp) <= tolerancia;
        }

        /// <summary>
        /// Mismo tipo (débito con débito, crédito con crédito) e importe exacto (redondeado a 2). Es
        /// "exacto": las comisiones y percepciones del banco se cargan como líneas propias del ERP, no como
        /// bruto vs. neto del mismo movimiento.
        /// </summary>
        private static bool MismoTipoEImporte(LibroBancoFilaDTO f, bool esDebito, decimal importe)
        {
            // Both sides are rounded to 2 decimals before comparing. For example, ERP 1500.004
            // equals statement 1500.00, while 1500.01 does not.
            return esDebito
                ? f.Debe > 0 && Math.Round(f.Debe, 2) == importe
                : f.Haber > 0 && Math.Round(f.Haber, 2) == importe;
        }

        /// <summary>
        /// Indica si la fila del ERP ya está marcada con el identificador de este mismo extracto.
        /// </summary>
        private static bool MismoExtracto(LibroBancoFilaDTO f, string? extDefault)
        {
            // An identifier made only of blanks never counts as a match. The comparison ignores
            // case and surrounding spaces on the ERP side only.
            return !string.IsNullOrWhiteSpace(f.ExtCon) && f.ExtCon.Trim().Equals(extDefault, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saca de lo pendiente del banco cada movimiento que ya figura conciliado en el ERP: una
        /// fila conciliada del mismo tipo e importe exacto, marcada con este extracto o conciliada
        /// desde el inicio del extracto. Cada fila del ERP descarta un solo movimiento.
        /// </summary>
        private static void DescartarYaEnErp(
            List<MovimientoExtractoDTO> sinMatchExtracto,
            List<LibroBancoFilaDTO> erpConciliado,
            DateTime? inicioExtracto,
            string? extDefault)
        {
            var disponibles = erpConciliado
                .Where(f => MismoExtracto(f, extDefault)
                            || (inicioExtracto.HasValue && f.FecCon.HasValue && f.FecCon.Value.Date >= inicioExtracto.Value.Date))
                .ToList();

            foreach (var mov in sinMatchExtracto.ToList())
            {
                var esDebito = mov.Debito > 0;
                var importe = Math.Round(esDebito ? mov.Debito : mov.Credito, 2);
                var fila = disponibles.FirstOrDefault(f => MismoTipoEImporte(f, esDebito, importe));
                if (fila is null)
                {
                    continue;
                }

                sinMatchExtracto.Remove(mov);
                disponibles.Remove(fila);
            }
        }

        private static int DiasEntre(MovimientoExtractoDTO mov, LibroBancoFilaDTO f)
        {
            // A missing date yields int.MaxValue, so such a row always falls outside any day
            // window.
            return mov.Fecha.HasValue
                ? Math.Abs((mov.Fecha.Value.Date - (f.FecVen ?? f.FecAsi).Date).Days)
                : int.MaxValue;
        }

        // ────────────────────────────────────────────────────────────────────
        // Matching experto (IA)
        // ────────────────────────────────────────────────────────────────────

        private async Task<List<ConciliacionIAMatchDTO>> MatchExpertoAsync(
            List<MovimientoExtractoDTO> extractoLibre,
            List<LibroBancoFilaDTO> erpLibre,
            string? instrucciones,
            string? extDefault,
            DateTime fechaExtractoDefault,
            CancellationToken ct,
            Dictionary<short, LibroBancoTipoMovimientoDTO> tiposPorNumero)
        {
            var resultado = new List<ConciliacionIAMatchDTO>();

            var modelo = _agents.Modelos.Agente;

            // Solo mandamos al modelo los movimientos que tienen un candidato del ERP con importe compatible
            // (débito con débito, crédito con crédito, dentro de la tolerancia): el resto no puede emparejar
            // y el preview los reporta igual como sin pareja.
            var extractoConCandidato = extractoLibre
                .Where(m => erpLibre.Any(f => ImporteCompatible(m, f)))
                .ToList();
            var erpConCandidato = erpLibre
                .Where(f => extractoConCandidato.Any(m => ImporteCompatible(m, f)))
                .ToList();

            if (extractoConCandidato.Count == 0)
            {
                return resultado;
            }

            var extractoJson = extractoConCandidato.Select(m => new
            {
                i = m.Indice,
                fecha = m.Fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                debito = m.Debito,
                credito = m.Credito,
                referencia = m.Referencia,
                descripcion = m.Descripcion,
                cuit = m.Cuit
            }).ToList();

            var erpJson = erpConCandidato.Select((f, j) => new
            {
                j,
                fecha = (f.FecVen ?? f.FecAsi).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                movimiento = f.Movimi,
                referencia = f.NumChe,
                debe = f.Debe,
                haber = f.Haber
            }).ToList();

            var sb = new StringBuilder();
            sb.Append("{\"extracto\":");
            sb.Append(JsonSerializer.Serialize(extractoJson));
            sb.Append(",\"erp\":");
            sb.Append(JsonSerializer.Serialize(erpJson));
            sb.Append('}');

            var prompt = PromptExperto;
            if (!string.IsNullOrWhiteSpace(instrucciones))
            {
                prompt += "\n\nInstrucciones adicionales del usuario:\n" + instrucciones!.Trim();
            }

            // Hasta dos intentos: si la salida no se puede parsear como JSON, se reintenta una vez.
            ExpertoRaw? doc = null;
            // The loop condition ends as soon as a reply parses with a non-null matches list, so
            // the second call happens only when the first reply was unparseable or lacked that
            // list. Unlike the normalization pass, a reply cut by the output token cap is not
            // rejected here; it simply fails to parse and counts as an attempt.
            for (var intento = 1; intento <= 2 && doc?.Matches == null; intento++)
            {
                var (texto, _) = await InvocarIAAsync(modelo, prompt, sb.ToString(), ct);

                try
                {
                    doc = JsonSerializer.Deserialize<ExpertoRaw>(LimpiarJson(texto),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException ex)
                {
                    MyLogger.logger.Warning(ex, "ConciliacionIAService: no se pudo parsear el matching experto (intento {Intento}).", intento);
                }
            }

            if (doc?.Matches == null)
            {
                return resultado;
            }

            var extractoPorIndice = extractoConCandidato.ToDictionary(m => m.Indice);
            var usadosExtracto = new HashSet<int>();
            var usadosErp = new HashSet<int>();

            foreach (var m in doc.Matches)
            {
                if (m.Extracto is null || m.Erp is null)
                {
                    continue;
                }

                var idxExtracto = m.Extracto.Value;
                var idxErp = m.Erp.Value;

                // The model answers with positions in erpJson, which was numbered with Select((f,
                // j) => ...), so j is an index into erpConCandidato and must be range-checked
                // before use. Extract rows, by contrast, are identified by their stable Indice, so
                // they are resolved through the dictionary below.
                if (idxErp < 0 || idxErp >= erpJson.Count)
                {
                    continue;
                }

                if (!extractoPorIndice.TryGetValue(idxExtracto, out var movExt))
                {
                    continue;
                }

                // This enforces one-to-one pairing even when the model repeats an index: the first
                // pair in reply order wins and later pairs reusing either side are dropped.
                if (usadosExtracto.Contains(idxExtracto) || usadosErp.Contains(idxErp))
                {
                    continue;
                }

                var erpRow = erpConCandidato[idxErp];
                var esDebito = movExt.Debito > 0;

                // Regla dura: débito con débito, crédito con crédito.
                var compatibleTipo = esDebito ? erpRow.Debe > 0 : erpRow.Haber > 0;
                if (!compatibleTipo)
                {
                    continue;
                }

                // Importes que deben estar prácticamente alineados (tolerancia ~1%).
                var impExt = esDebito ? movExt.Debito : movExt.Credito;
                var impErp = esDebito ? erpRow.Debe : erpRow.Haber;
                var diferencia = Math.Abs(impExt - impErp);
                // The tolerance is the larger of $1 and 1% of the ERP amount. For example, ERP 50
                // gives a tolerance of 1, so 50.90 passes. ERP 200000 gives 2000, so 201500 passes
                // and 202500 does not.
                var tolerancia = Math.Max(ToleranciaImporteAbsoluta, impErp * ToleranciaImporteRelativa);
                if (diferencia > tolerancia)
                {
                    continue;
                }

                usadosExtracto.Add(idxExtracto);
                usadosErp.Add(idxErp);

                var confianza = NormalizarConfianza(m.Confianza);
                var justificacion = string.IsNullOrWhiteSpace(m.Justificacion) ? "Propuesto por el análisis contable de la IA." : m.Justificacion!.Trim();

                AgregarMatch(
                    resultado, movExt, erpRow, confianza, "IA", justificacion,
                    extDefault, fechaExtractoDefault,
                    requiereRevision: !string.Equals(confianza, "Alta", StringComparison.OrdinalIgnoreCase),
                    tiposPorNumero);
            }

            // Sacar de las listas "libres" los que ya tienen pareja, así el resto de la pasada no los ofrece dos veces.
            foreach (var idx in usadosExtracto)
            {
                // Extract rows are removed by Indice, and ERP rows are removed through
                // erpConCandidato by reference. This is necessary because the caller later reports
                // whatever is left in both lists as unmatched.
                extractoLibre.RemoveAll(e => e.Indice == idx);
            }

            foreach (var idx in usadosErp)
            {
                erpLibre.Remove(erpConCandidato[idx]);
            }

            return resultado;
        }

        // ────────────────────────────────────────────────────────────────────
        // Clasificación por tipo de movimiento ("COD BANCOS" del ERP)
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Para los movimientos del extracto que no tienen pareja en el ERP, sugiere el TIPO DE MOVIMIENTO
        /// BANCARIO del catálogo del ERP que corresponde para cargarlo.
        /// <para>
        /// Si la respuesta no se puede parsear o trae un código inexistente o de otro signo, el movimiento
        /// queda como estaba, sin sugerencia.
        /// </para>
        /// </summary>
        private async Task ClasificarTiposMovimientoAsync(
            List<MovimientoExtractoDTO> sinMatch,
            List<LibroBancoTipoMovimientoDTO> tipos,
            CancellationToken ct)
        {
            var tiposAsignables = tipos.Where(t => t.AsignableManualmente).ToList();
            if (tiposAsignables.Count == 0 || sinMatch.Count == 0)
            {
                return;
            }

            try
            {
                var modelo = _agents.Modelos.Auxiliar;

                var movimientosJson = sinMatch.Select(m => new
                {
                    i = m.Indice,
                    fecha = m.Fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    debito = m.Debito,
                    credito = m.Credito,
                    concepto = m.Descripcion
                });

                var tiposJson = tiposAsignables.Select(t => new { numero = t.Numero, nombre = t.Nombre, signo = t.Signo });

                var sb = new StringBuilder();
                sb.Append("{\"movimientos\":");
                sb.Append(JsonSerializer.Serialize(movimientosJson));
                sb.Append(",\"tipos\":");
                sb.Append(JsonSerializer.Serialize(tiposJson));
                sb.Append('}');

                var (texto, _) = await InvocarIAAsync(modelo, PromptClasificacionCodigo, sb.ToString(), ct);

                var doc = JsonSerializer.Deserialize<ClasificacionRaw>(LimpiarJson(texto),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (doc?.Asignaciones == null)
                {
                    return;
                }

                // Indexado auxiliar: la IA devuelve índices, acá los resolvemos a la fila real.
                var porIndice = sinMatch.ToDictionary(m => m.Indice);
                var tiposPorNumero = tiposAsignables.ToDictionary(t => t.Numero);

                foreach (var asignacion in doc.Asignaciones)
                {
                    // A null code, or a code outside the manually assignable catalogue, leaves the
                    // movement without a suggestion. The model's own confidence value is read but
                    // not used.
                    if (asignacion.Codigo is not short codigo || !tiposPorNumero.TryGetValue(codigo, out var tipo))
                    {
                        // null o un código inexistente: se deja exactamente como estaba (vacío), sin adivinar.
                        continue;
                    }

                    if (!porIndice.TryGetValue(asignacion.I, out var mov))
                    {
                        continue;
                    }

                    if (!SignoCoherente(tipo, mov.Debito > 0))
                    {
                        // Aunque la IA se equivoque, nunca se sugiere un tipo del otro signo
                        // (un crédito con tipo negativo): sería un movimiento imposible en el ERP.
                        continue;
                    }

                    mov.CodigoBancoSugerido = tipo.Numero;
                    mov.CodigoBancoNombre = tipo.Nombre;
                    mov.CodigoBancoCuenta = tipo.Cuenta;
                }
            }
            catch (JsonException ex)
            {
                MyLogger.logger.Warning(ex, "ConciliacionIAService: no se pudo parsear la clasificación de tipos de movimiento.");
            }
        }

        private static bool SignoCoherente(LibroBancoTipoMovimientoDTO tipo, bool esDebito)
        {
            return esDebito ? tipo.Signo == "-" : tipo.Signo == "+";
        }

        // ────────────────────────────────────────────────────────────────────
        // Helpers
        // ────────────────────────────────────────────────────────────────────

        private static void AgregarMatch(
            List<ConciliacionIAMatchDTO> destino,
            MovimientoExtractoDTO mov,
            LibroBancoFilaDTO erp,
            string confianza,
            string origen,
            string justificacion,
            string? extDefault,
            DateTime fechaExtractoDefault,
            bool requiereRevision,
            Dictionary<short, LibroBancoTipoMovimientoDTO> tiposPorNumero)
        {
            var esDebito = mov.Debito > 0;
            var erpDebito = erp.Debe;
            var erpCredito = erp.Haber;
            var importeExt = esDebito ? mov.Debito : mov.Credito;
            var importeErp = esDebito ? erpDebito : erpCredito;

            // The suggested bank code for a match comes from the ERP row's NumMov, not from the
            // model. If the number is not in the catalogue, the code fields stay null.
            tiposPorNumero.TryGetValue(erp.NumMov, out var tipoErp);

            destino.Add(new ConciliacionIAMatchDTO
            {
                IndiceExtracto = mov.Indice,
                FechaExtracto = mov.Fecha,
                DebitoExtracto = mov.Debito,
                CreditoExtracto = mov.Credito,
                ReferenciaExtracto = mov.Referencia,
                DescripcionExtracto = mov.Descripcion,
                NumeroCuenta = erp.NumeroCuenta,
                Asient = erp.Asient,
                Reglon = erp.Reglon,
                FechaErp = erp.FecAsi,
                FechaVencimientoErp = erp.FecVen,
                MovimientoErp = erp.Movimi,
                ReferenciaErp = erp.NumChe,
                DebeErp = erpDebito,
                HaberErp = erpCredito,
                FecConPropuesta = fechaExtractoDefault,
                ExtConPropuesto = extDefault,
                Confianza = confianza,
                Origen = origen,
                Justificacion = justificacion,
                DiferenciaImporte = Math.Round(importeExt - importeErp, 2),
                RequiereRevision = requiereRevision,
                Incluir = !requiereRevision,
                CodigoBancoSugerido = tipoErp?.Numero,
                CodigoBancoNombre = tipoErp?.Nombre,
                CodigoBancoCuenta = tipoErp?.Cuenta
            });
        }

        /// <summary>
        /// Acota la consulta al ERP al primer y último día que trae el extracto, con un margen de días
        /// hacia atrás por las liquidaciones diferidas. Si el extracto no trae fechas, se usa el rango
        /// indicado.
        /// </summary>
        private static (DateTime? desde, DateTime? hasta) RangoConsulta(
            List<MovimientoExtractoDTO> extracto, DateTime? desde, DateTime? hasta, int? margenDiasConsulta = null)
        {
            var fechas = extracto.Where(m => m.Fecha.HasValue).Select(m => m.Fecha!.Value.Date).ToList();

            if (fechas.Count == 0)
            {
                return (desde, hasta);
            }

            // Margen hacia atrás configurable (entre 0 y 365 días); sin valor aplica el default.
            var margen = margenDiasConsulta is { } m ? Math.Clamp(m, 0, 365) : MargenDiasConsulta;
            var deslizaDesde = fechas.Min().AddDays(-margen);

            // The upper bound is the last statement date, not the caller's hasta. The caller's
            // range is used only when no movement has a date.
            return (deslizaDesde, fechas.Max());
        }

        // ────────────────────────────────────────────────────────────────────
        // Lectura del archivo adjunto
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Texto del archivo adjunto: un zip se lee entrada por entrada, una imagen se transcribe, los
        /// archivos de texto se decodifican y el resto pasa por el procesador de archivos.
        /// </summary>
        private async Task<string> LeerContenidoAdjuntoAsync(byte[] bytes, string fileName, CancellationToken ct)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();

            if (ext == ".zip")
            {
                return await LeerZipAsync(bytes, ct);
            }

            if (EsImagen(ext))
            {
                return await TranscribirImagenAsync(bytes, fileName, ext, ct);
            }

            if (ext is ".csv" or ".txt" or ".md")
            {
                return DecodificarTexto(bytes);
            }

            return _fileProcessor.ExtractText(Convert.ToBase64String(bytes), fileName);
        }

        /// <summary>
        /// Lee hasta 15 entradas de un zip (sin carpetas de sistema, ocultos, vacíos, zips anidados ni
        /// entradas de más de 8 MB) y junta su texto, cada una con su nombre como encabezado.
        /// </summary>
        private async Task<string> LeerZipAsync(byte[] bytes, CancellationToken ct)
        {
            try
            {
                var sb = new StringBuilder();
                var leidos = 0;

                using var ms = new MemoryStream(bytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

                foreach (var entrada in zip.Entries)
                {
                    // At most 15 entries that actually yielded text are read. Skipped or
                    // unreadable entries do not count toward the limit.
                    if (leidos >= 15)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(entrada.Name)
                        || entrada.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase)
                        || entrada.Name.StartsWith('.'))
                    {
                        continue;
                    }

                    // Entries are filtered by their declared uncompressed length before being
                    // opened, so only entries declared at 8,000,000 bytes or less are buffered in
                    // memory.
                    if (entrada.Length <= 0 || entrada.Length > 8_000_000)
                    {
                        continue;
                    }

                    // Nested zips are skipped, so the recursive call below never reaches
                    // LeerZipAsync again.
                    if (Path.GetExtension(entrada.Name).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    await using var stream = entrada.Open();
                    using var pieza = new MemoryStream();
                    await stream.CopyToAsync(pieza, ct);

                    var texto = await LeerContenidoAdjuntoAsync(pieza.ToArray(), entrada.Name, ct);
                    // The "[Error al procesar archivo" prefix is how read failures are reported as
                    // text, here and in AnalizarAsync. Changing that prefix in one place requires
                    // changing it in the other.
                    if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("[Error al procesar archivo"))
                    {
                        continue;
                    }

                    sb.Append("--- ").Append(entrada.Name).Append(" ---\n");
                    sb.Append(texto).Append('\n');
                    leidos++;
                }

                return sb.ToString();
            }
            catch (InvalidDataException)
            {
                return "[Error al procesar archivo zip: el archivo está dañado o no es un zip.]";
            }
        }

        private async Task<string> TranscribirImagenAsync(byte[] bytes, string fileName, string ext, CancellationToken ct)
        {
            var analisis = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
            {
                ImageBytes = bytes,
                MimeType = MimeDeImagen(ext),
                FileName = fileName,
                UserPrompt = "Transcribí todo el texto visible, en orden. Incluí fechas, importes, conceptos y números de cuenta. No inventes líneas que no se vean.",
                RoleContext = "Conciliación bancaria",
                TaskContext = "extracto_bancario",
                MaxTokens = 4000
            }, ct);

            return analisis.Success ? analisis.AnalysisText : $"[Error al procesar archivo {fileName}: {analisis.Error}]";
        }

        private static bool EsImagen(string ext) =>
            ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp";

        private static string MimeDeImagen(string ext) => ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };

        /// <summary>
        /// Decodifica como UTF-8 y, si aparecen caracteres inválidos, como Latin-1.
        /// </summary>
        private static string DecodificarTexto(byte[] bytes)
        {
            var texto = Encoding.UTF8.GetString(bytes);
            // U+FFFD appears when the bytes are not valid UTF-8. Latin-1 maps every byte to a
            // character, so the fallback always yields text, although the output may not be the
            // intended characters.
            if (texto.Contains('\uFFFD'))
            {
                texto = Encoding.Latin1.GetString(bytes);
            }

            return texto;
        }

        /// <summary>
        /// Pedido único al modelo con salida acotada. Devuelve el texto y si la respuesta se cortó por el
        /// tope de tokens de salida (en ese caso el JSON quedó sin cerrar y no se puede usar).
        /// </summary>
        private async Task<(string texto, bool truncado)> InvocarIAAsync(
            string modelo,
            string systemPrompt,
            string userContent,
            CancellationToken ct)
        {
            var result = await ModelOneShot.CompleteAsync(_modelClient, new ModelRequest
            {
                Model = modelo,
                System = systemPrompt,
                Messages = [ModelMessage.UserText(userContent)],
                MaxOutputTokens = Math.Max(16_000, _agents.Modelos.MaxOutputTokens),
                ThinkingEffort = "low",
                Seed = SemillaDeterminista
            }, ct);

            // Cortada por tope de salida: el JSON quedó sin cerrar y no se puede usar.
            if (result.StopReason == ModelStopReason.MaxTokens)
            {
                MyLogger.logger.Warning("ConciliacionIAService: la pasada con {Modelo} se cortó por el tope de tokens de salida.", modelo);
            }

            // The truncation flag lets the caller discard an unclosed JSON instead of parsing it.
            return (result.Text, result.StopReason == ModelStopReason.MaxTokens);
        }

        /// <summary>
        /// Extrae el objeto JSON aunque la respuesta lo traiga envuelto en ``` o en texto de más: corta
        /// desde el primer '{' hasta que se cierra su balance, sin importar qué hay fuera.
        /// </summary>
        internal static string LimpiarJson(string? respuesta)
        {
            var texto = (respuesta ?? "").Trim();

            if (texto.StartsWith("```"))
            {
                var primerSalto = texto.IndexOf('\n');
                if (primerSalto > 0)
                {
                    texto = texto[(primerSalto + 1)..];
                }

                if (texto.EndsWith("```"))
                {
                    texto = texto[..^3];
                }
            }

            texto = texto.Trim();

            var inicio = texto.IndexOf('{');
            if (inicio < 0)
            {
                return texto;
            }

            var profundidad = 0;
            var enCadena = false;

            // The scan tracks whether it is inside a string, and skips the character after a
            // backslash, so braces inside string values do not change the depth. If the braces
            // never balance, the trimmed text is returned as is and deserialization fails.
            for (var i = inicio; i < texto.Length; i++)
            {
                var c = texto[i];

                if (enCadena)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        enCadena = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    enCadena = true;
                }
                else if (c == '{')
                {
                    profundidad++;
                }
                else if (c == '}')
                {
                    profundidad--;
                    if (profundidad == 0)
                    {
                        return texto[inicio..(i + 1)];
                    }
                }
            }

            return texto;
        }

        private static int RankConfianza(string? confianza) => confianza switch
        {
            "Alta" => 0,
            "Media" => 1,
            "Baja" => 2,
            _ => 3
        };

        /// <summary>
        /// Unknown or missing confidence values become Media. Only Alta makes an AI pair skip the
        /// review flag.
        /// </summary>
        private static string NormalizarConfianza(string? c) => (c ?? "").Trim().ToLowerInvariant() switch
        {
            "alta" => "Alta",
            "media" => "Media",
            "baja" => "Baja",
            _ => "Media"
        };

        /// <summary>
        /// Normaliza una referencia bancaria para comparar por número: el extracto puede guardar los
        /// comprobantes con ceros a la izquierda ("0005235263") y el ERP sin ellos ("5235263"). Solo
        /// dígitos y se le sacan los ceros iniciales — quedan iguales los dos.
        /// </summary>
        private static string NormalizarReferencia(string? referencia)
        {
            var digitos = SoloDigitos(referencia);
            // An all-zero reference such as "000" becomes "", and the deterministic pass treats ""
            // as having no reference.
            return string.IsNullOrEmpty(digitos) ? "" : digitos.TrimStart('0');
        }

        private static string? SoloDigitos(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            var d = Regex.Replace(s, @"[^0-9]", "");
            return string.IsNullOrEmpty(d) ? null : d;
        }

        private static string? Limpiar(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        private static DateTime? ParseFecha(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            string[] formatos = { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "dd-MM-yyyy" };

            if (DateTime.TryParseExact(s.Trim(), formatos, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }

            // Formats outside the list fall back to a lenient es-AR parse. For example, "5/3/2024"
            // is read as 5 March.
            if (DateTime.TryParse(s.Trim(), CultureInfo.GetCultureInfo("es-AR"),
                DateTimeStyles.None, out parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Importes en formato argentino o inglés o con signos/paréntesis. Un importe entre paréntesis o
        /// con signo menos se devuelve negativo.
        /// </summary>
        private static decimal ParseDecimalFlexible(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0;
            }

            var limpio = s.Trim();
            // The sign is detected before non-numeric characters are stripped, because stripping
            // removes the parentheses. For example, "(1.234,50)" becomes -1234.50.
            var negativo = (limpio.StartsWith("(") && limpio.EndsWith(")")) || limpio.StartsWith("-");
            limpio = Regex.Replace(limpio, @"[^0-9.,-]", "");

            var tieneComa = limpio.Contains(',');
            var tienePunto = limpio.Contains('.');

            if (tieneComa && tienePunto)
            {
                // El separador decimal es el que aparece más a la derecha.
                limpio = limpio.LastIndexOf(',') > limpio.LastIndexOf('.')
                    ? limpio.Replace(".", "").Replace(",", ".")
                    : limpio.Replace(",", "");
            }
            else if (tieneComa)
            {
                limpio = limpio.Replace(",", ".");
            }

            // Text that cannot be parsed becomes 0, and movements with both sides at 0 are later
            // dropped.
            if (!decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor))
            {
                return 0;
            }

            return negativo ? -Math.Abs(valor) : valor;
        }

        private static ConciliacionIAPreviewResponseDTO Fallar(ConciliacionIAPreviewResponseDTO response, ErrorModelDTO error)
        {
            response.Success = false;
            response.Error = error;
            return response;
        }

        private static ConciliacionIACargarFaltantesResponseDTO Fallar(ConciliacionIACargarFaltantesResponseDTO response, ErrorModelDTO error)
        {
            response.Success = false;
            response.Error = error;
            return response;
        }

        // ────────────────────────────────────────────────────────────────────
        // Cargar faltantes (carga + conciliación)
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Carga en el libro banco los movimientos del extracto que no tienen contrapartida, con el tipo de
        /// movimiento elegido, y los concilia contra el extracto. Si la conciliación falla, se revierte la
        /// carga. Los errores se informan por movimiento.
        /// </summary>
        public async Task<ConciliacionIACargarFaltantesResponseDTO> CargarFaltantesAsync(
            ConciliacionIACargarFaltantesRequestDTO request, CancellationToken ct = default)
        {
            var response = new ConciliacionIACargarFaltantesResponseDTO();

            if (request.CuentaBancaria <= 0)
            {
                return Fallar(response, CreateParameterError("Debe indicar la cuenta bancaria."));
            }

            if (request.Items.Count == 0)
            {
                return Fallar(response, CreateParameterError("No hay movimientos para cargar."));
            }

            if (string.IsNullOrWhiteSpace(request.ExtCon))
            {
                return Fallar(response, CreateParameterError("Falta el identificador de extracto."));
            }

            var lookups = await _libroBancoService.ObtenerLookupsAsync();
            var tiposAsignables = (lookups.TiposMovimiento ?? new List<LibroBancoTipoMovimientoDTO>())
                .Where(t => t.AsignableManualmente)
                .ToDictionary(t => t.Numero);

            foreach (var item in request.Items)
            {
                var esDebito = item.Debito > 0;
                var importe = esDebito ? item.Debito : item.Credito;
                // An item without its own date is posted with the statement date.
                var fecha = (item.Fecha ?? request.FechaExtracto).Date;
                var etiqueta = $"{fecha:dd/MM/yyyy} · {importe:N2}";

                if (importe <= 0)
                {
                    response.Errores.Add(etiqueta + ": no tiene un importe válido.");
                    continue;
                }

                // Only manually assignable types are accepted, and the type's sign must match the
                // side of the movement, the same rule applied to AI suggestions.
                if (!tiposAsignables.TryGetValue(item.TipoMovimiento, out var tipo))
                {
                    response.Errores.Add(etiqueta + ": el tipo de movimiento no es válido para carga manual.");
                    continue;
                }

                if (!SignoCoherente(tipo, esDebito))
                {
                    response.Errores.Add(etiqueta + ": el tipo de movimiento elegido no coincide con débito/crédito.");
                    continue;
                }

                var alta = await _libroBancoService.AgregarMovimientoAsync(new LibroBancoAgregarRequestDTO
                {
                    CuentaBancaria = request.CuentaBancaria,
                    Fecha = fecha,
                    FechaVencimiento = fecha,
                    TipoMovimiento = item.TipoMovimiento,
                    Monto = importe,
                    Obsolmedorn = item.Descripcion,
                    NroComprobante = item.Referencia
                });

                if (!alta.Success)
                {
                    response.Errores.Add(etiqueta + ": " + (alta.Error?.Detail ?? "no se pudo cargar el movimiento."));
                    continue;
                }

                var concil = await _conciliacionService.GrabarAsync(new ConciliacionGrabarRequestDTO
                {
                    CuentaBancaria = request.CuentaBancaria,
                    Items = new List<ConciliacionItemGrabarDTO>
                    {
                        new()
                        {
                            // The new entry is reconciled at line 1 of the posting number that
                            // AgregarMovimientoAsync returns.
                            Numero = request.CuentaBancaria,
                            Asient = alta.NumeroAsiento,
                            Reglon = 1,
                            Concil = true,
                            FecCon = request.FechaExtracto,
                            ExtCon = request.ExtCon
                        }
                    }
                });

                if (concil.Success)
                {
                    response.Cargados++;
                    continue;
                }

                // No quedó conciliado: se revierte la carga para no dejar un movimiento suelto en el ERP.
                var reversion = await _libroBancoService.EliminarMovimientoAsync(new LibroBancoEliminarRequestDTO
                {
                    Numero = request.CuentaBancaria,
                    Asient = alta.NumeroAsiento,
                    Reglon = 1
                });

                response.Errores.Add(reversion.Success
                    ? etiqueta + ": no se pudo conciliar (" + concil.Error?.Detail + "); se revirtió la carga."
                    : $"{etiqueta}: se cargó (asiento {alta.NumeroAsiento}) pero no se pudo conciliar ({concil.Error?.Detail}) NI revertir la carga ({reversion.Error?.Detail}). Revisar manualmente ese asiento.");
            }

            // The call fails only when nothing was posted. With partial success it returns
            // Success, and the per-item errors are in Errores.
            if (response.Cargados == 0 && response.Errores.Count > 0)
            {
                return Fallar(response, CreateGenericError(
                    response.Errores.Count == 1
                        ? response.Errores[0]
                        : $"No se pudo cargar ningún movimiento ({response.Errores.Count} error(es)).",
                    null, 500));
            }

            return response;
        }

        /// <summary>
        /// Genera en el ERP el comprobante contable (recibo de cobro o de pago) de UN movimiento del
        /// extracto que no tiene contrapartida, y lo concilia contra ese mismo movimiento. A diferencia de
        /// <see cref="CargarFaltantesAsync"/>, que carga un movimiento directo en el libro banco, acá se
        /// graba el comprobante con su transferencia bancaria y, si se pide, se aplica a los comprobantes
        /// pendientes de la cuenta.
        /// </summary>
        public async Task<ConciliacionIAGenerarComprobanteResponseDTO> GenerarComprobanteAsync(
            ConciliacionIAGenerarComprobanteRequestDTO request, CancellationToken ct = default)
        {
            var response = new ConciliacionIAGenerarComprobanteResponseDTO();
            var codigo = (request.CodigoComprobante ?? string.Empty).Trim().ToUpperInvariant();
            var esDebito = request.Debito > 0;
            var importe = Math.Round(esDebito ? request.Debito : request.Credito, 2);

            if (request.CuentaBancaria <= 0)
            {
                return Fallar(response, CreateParameterError("Falta la cuenta bancaria."));
            }

            if (codigo.Length == 0)
            {
                return Fallar(response, CreateParameterError("Falta el comprobante a generar."));
            }

            if (request.Cuenta <= 0)
            {
                return Fallar(response, CreateParameterError(esDebito
                    ? "Elegí el proveedor."
                    : "Elegí el cliente."));
            }

            if (importe <= 0)
            {
                return Fallar(response, CreateParameterError("El movimiento no tiene un importe válido."));
            }

            if (string.IsNullOrWhiteSpace(request.ExtCon))
            {
                return Fallar(response, CreateParameterError("Falta el número de extracto."));
            }

            // El comprobante se da del lado del ERP uno por uno, no en bloque: cada uno necesita SU caja,
            // SU cliente y a veces aplicación sobre comprobantes pendientes que para cada caso son otros.
            try
            {
                ComprobanteConfigDTO config;
                try
                {
                    config = await _cobrosPagos.GetConfigAsync(codigo);
                }
                catch (InvalidOperationException)
                {
                    return Fallar(response, CreateParameterError($"El comprobante {codigo} no existe en la empresa."));
                }

                // Un débito se paga y un crédito se cobra: no vale destrabarse eligiendo el otro tipo.
                var esPago = esDebito ? config.EsPagos : config.EsCobros;
                if (!esPago)
                {
                    return Fallar(response, CreateParameterError(esDebito
                        ? $"{codigo} no es un comprobante de pagos."
                        : $"{codigo} no es un comprobante de cobros."));
                }

                // A cash box without an open shift, or no cash box at all, yields turno 0 and
                // stops the process before anything is written.
                var turno = request.Caja > 0
                    ? await _cobrosPagos.ObtenerTurnoCajaAbiertaAsync(request.Caja)
                    : 0;
                if (turno == 0)
                {
                    return Fallar(response, CreateParameterError("Elegí una caja con turno abierto."));
                }

                var fecha = request.Fecha.Date;
                var aplicaciones = new List<AplicacionLineaDTO>();

                if (request.Aplicar && config.MuestraGrillaAplicaciones)
                {
                    var pendientes = await _cobrosPagos.ObtenerComprobantesPendientesAsync(
                        codigo, request.Cuenta, 0, fecha);

                    var resto = importe;
                    // Pending documents of the opposite sign, with a positive balance and Moneda
                    // <= 1, are applied oldest first by due date, falling back to document date,
                    // with ties broken by posting number. For example, a payment of 1000 against
                    // balances of 600 and 700 applies 600 and 400.
                    foreach (var pendiente in pendientes
                                 .Where(p => p.Signo != config.Signo && p.Saldo > 0 && p.Moneda <= 1)
                                 .OrderBy(p => p.FecVen ?? p.Fecha).ThenBy(p => p.Asient))
                    {
                        if (resto <= 0)
                        {
                            break;
                        }

                        var aplica = Math.Min(resto, pendiente.Saldo);
                        aplicaciones.Add(new AplicacionLineaDTO
                        {
                            Asient = pendiente.Asient,
                            Aplica = aplica,
                            Compro = pendiente.Compro.Trim(),
                            Signo = pendiente.Signo,
                            SaldoReferencia = pendiente.Saldo
                        });

                        resto -= aplica;
                    }
                }

                var descripcion = (request.Descripcion ?? string.Empty).Trim();

                var grabado = await _cobrosPagos.GrabarComprobanteCobroPagoAsync(new ComprobanteContableRequestDTO
                {
                    CodigoComprobante = codigo,
                    IdempotencyKey = request.IdempotencyKey,
                    TurnoCaja = turno,
                    Fecha = fecha,
                    Cuenta = request.Cuenta,
                    MontoTotal = importe,
                    Obsolmedorn = descripcion.Length > 0
                        ? "Conciliación bancaria: " + descripcion
                        : "Conciliación bancaria",
                    Transferencias = new List<TransferenciaLineaDTO>
                    {
                        new()
                        {
                            NumeroCuentaBanco = request.CuentaBancaria,
                            Fecha = fecha,
                            Monto = importe,
                            Pesos = importe,
                            Obsolmedorn = descripcion.Length > 50 ? descripcion[..50] : descripcion
                        }
                    },
                    Aplicaciones = aplicaciones.Count > 0 ? aplicaciones : null
                });

                if (!grabado.Success || grabado.NumeroAsiento <= 0)
                {
                    return Fallar(response, grabado.Error ?? CreateGenericError(
                        "No se pudo grabar el comprobante.", null, 500));
                }

                response.Comprobante = MercadoLibre.MercadoLibreVentasErp.Numero(codigo, grabado.NroComprobante);
                response.NumeroAsiento = grabado.NumeroAsiento;
                response.Aplicado = aplicaciones.Sum(a => a.Aplica);

                // Se busca la fila del libro banco que generó el comprobante recién grabado y se concilia solo
                // esa contra el extracto; el resto de los movimientos no se toca.
                var consulta = await _conciliacionService.ConsultarAsync(new ConciliacionFiltrosDTO
                {
                    CuentaBancaria = request.CuentaBancaria,
                    FecContableDesde = fecha,
                    FecContableHasta = fecha,
                    Estado = 2
                });

                var fila = consulta.Success
                    ? consulta.Filas.FirstOrDefault(f => f.Asient == grabado.NumeroAsiento)
                    : null;

                if (fila is not null)
                {
                    var concil = await _conciliacionService.GrabarAsync(new ConciliacionGrabarRequestDTO
                    {
                        CuentaBancaria = request.CuentaBancaria,
                        Items = new List<ConciliacionItemGrabarDTO>
                        {
                            new()
                            {
                                Numero = fila.NumeroCuenta,
                                Asient = fila.Asient,
                                Reglon = fila.Reglon,
                                Concil = true,
                                FecCon = request.FechaExtracto.Date,
                                ExtCon = request.ExtCon.Trim()
                            }
                        }
                    });

                    response.Conciliado = concil.Success;
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ConciliacionIAService.GenerarComprobanteAsync cuenta {Cuenta} comprobante {Compro}",
                    request.CuentaBancaria, codigo);

                return Fallar(response, CreateGenericError(
                    "No se pudo generar el comprobante.", ex, 500));
            }
        }

        private static ConciliacionIAGenerarComprobanteResponseDTO Fallar(
            ConciliacionIAGenerarComprobanteResponseDTO response, ErrorModelDTO error)
        {
            response.Success = false;
            response.Error = error;
            return response;
        }


        private static decimal JsonADecimal(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetDecimal(out var n) ? n : 0,
            JsonValueKind.String => ParseDecimalFlexible(el.GetString()),
            _ => 0
        };

        private static string? JsonATexto(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.ToString(),
            _ => null
        };

        // ────────────────────────────────────────────────────────────────────
        // DTOs internos para parsear la salida de la IA
        // ────────────────────────────────────────────────────────────────────

        private sealed class NormalizacionRaw
        {
            public bool? EsExtracto { get; set; }
            public string? Motivo { get; set; }
            public string? Resumen { get; set; }
            public int? CuentaId { get; set; }
            public List<MovimientoRaw>? Movimientos { get; set; }
        }

        private sealed class NormalizacionResultado
        {
            public bool Ilegible { get; set; }
            public bool EsExtracto { get; set; }
            public string? Motivo { get; set; }
            public short? CuentaId { get; set; }
            public string? Resumen { get; set; }
            public List<MovimientoExtractoDTO> Movimientos { get; } = new();
        }

        // Importes, referencia y CUIT se leen como JsonElement porque el modelo los devuelve a veces como
        // número y a veces como texto.
        private sealed class MovimientoRaw
        {
            public string? Fecha { get; set; }
            public JsonElement Debito { get; set; }
            public JsonElement Credito { get; set; }
            public JsonElement Referencia { get; set; }
            public string? Descripcion { get; set; }
            public JsonElement Cuit { get; set; }
        }

        private sealed class ExpertoRaw
        {
            public List<MatchRaw>? Matches { get; set; }
        }

        private sealed class MatchRaw
        {
            public int? Extracto { get; set; }
            public int? Erp { get; set; }
            public string? Confianza { get; set; }
            public string? Justificacion { get; set; }
        }

        private sealed class ClasificacionRaw
        {
            public List<AsignacionRaw>? Asignaciones { get; set; }
        }

        private sealed class AsignacionRaw
        {
            public int I { get; set; }
            public short? Codigo { get; set; }
            public string? Confianza { get; set; }
        }
    }
}
