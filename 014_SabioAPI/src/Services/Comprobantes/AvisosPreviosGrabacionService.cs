/*
 * Checks a sale or purchase document before it is saved and returns the first warning that still
 * needs the user's confirmation or a supervisor key, or null when saving can go ahead.
 * ControlarVentaAsync runs the stock check, then the credit limit, then the VAT-period date, and
 * stops at the first warning that is still open. ControlarStockAsync and
 * ControlarLimiteCreditoAsync can also be called on their own. Every warning passes through
 * ResolverAvisoAsync, which lets it through on a valid key or on a listed confirmation code and
 * records that in the session audit. Each check opens its own database context for the client
 * alias, and the balance and cheque services run their queries on that same context.
 */
using SabioAPI.Services.Domain;
using System.Globalization;
using System.Linq;

using Comunes;
using SabioAPI.Extensions;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

using Microsoft.EntityFrameworkCore;

using IConfigService = SabioAPI.Services.ISistemaConfigService;
using IDomainCuentasService = SabioAPI.Services.Domain.ICuentasCorrientesService;
using IDomainTesoreriaService = SabioAPI.Services.Domain.ITesoreriaService;
using SabioAPI.Services.Configuration;

namespace SabioAPI.Services.Comprobantes
{
    public sealed partial class AvisosPreviosGrabacionService : ServiceErrorBase, IAvisosPreviosGrabacionService
    {
        /// <summary>Acceso a la base de datos del cliente.</summary>
        private readonly ISabioDbContextFactory _factory;
        /// <summary>Parámetros y configuración de comprobantes del cliente.</summary>
        private readonly IConfigService _parametros;
        /// <summary>Claves para destrabar avisos desde el programa.</summary>
        private readonly IClavesAutorizacionService _claves;
        /// <summary>Cálculo del saldo actual de la cuenta (débitos menos créditos).</summary>
        private readonly IDomainCuentasService _cuentasCorrientes;
        /// <summary>Monto de los cheques a favor que siguen en cartera.</summary>
        private readonly IDomainTesoreriaService _tesoreria;

        /// <summary>Pasadas de auditoría.</summary>
        private readonly EventosEnLogs _eventos;

        /// <summary>
        /// Códigos usados para recordar qué avisos se confirmaron.
        /// Son internos del API, el programa los recibe en la lista de confirmados
        /// tal cual se los indica en la respuesta.
        /// </summary>
        private const string CodigoStock = "STOCK";
        private const string CodigoLimite = "LIMITE";

        /// <summary>
        /// Receives the database factory, configuration, key validation, the account and treasury
        /// domain services, and the audit log through the constructor, and keeps them for every
        /// check.
        /// </summary>
        public AvisosPreviosGrabacionService(
            ISabioDbContextFactory sabioDbContextFactory,
            IConfigService sistemaConfigService,
            IClavesAutorizacionService clavesAutorizacionService,
            IDomainCuentasService cuentasCorrientesService,
            IDomainTesoreriaService tesoreriaService,
            EventosEnLogs eventos)
        {
            _factory = sabioDbContextFactory;
            _parametros = sistemaConfigService;
            _claves = clavesAutorizacionService;
            _cuentasCorrientes = cuentasCorrientesService;
            _tesoreria = tesoreriaService;
            _eventos = eventos;
        }

        /// <summary>
        /// Cultura argentina con la coma decimal para armar montos en los mensajes.
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        // ===================================================================
        //  CONTROL DE VENTA: stock, límite de crédito y período de IVA
        // ===================================================================

        public async Task<ConfirmacionRequeridaDTO?> ControlarVentaAsync(
            string? alias, GrabarVenComRequest request,
            Func<Task<decimal?>>? calcularTotalEnPesos = null)
        {
            var cab = request.Cabecera;
            var config = await _parametros.GetConfigComprobanteContableAsync(alias, request.CodigoComprobante);
            var claves = request.ClavesAutorizacion;
            var confirmados = request.AvisosConfirmados;

            // Only lines that move stock are checked. The deposit is passed only when the
            // configuration shows deposits; otherwise 0 checks every deposit. The 0 for
            // numintModificando excludes no existing document's movements, because a new sale has
            // none.
            var avisoConfirmacion = await ControlarStockAsync(
                alias,
                request.CodigoComprobante,
                config,
                request.Lineas
                    .Where(l => l.MueveStock)
                    .Select(l => new RenglonControlStock(l.Codart, l.Descri, l.Cantid, l.NumintOrigen))
                    .ToList(),
                config.MuestraDepositos ? cab.Deposito : (short)0,
                0,
                claves,
                confirmados);
            // The stock warning wins, so the credit and VAT checks run only once stock passes or
            // has been confirmed or unlocked with a key.
            if (avisoConfirmacion is not null)
                return avisoConfirmacion;

            // El control de límite sólo corre en comprobantes a cuenta corriente
            // que afectan saldos con signo positivo.
            var forpag = cab.Forpag != 0 ? cab.Forpag : config.Forpag;
            // A header Forpag of 0 falls back to the configured one. Only form of payment 2 with a
            // real account reaches the credit check.
            if (forpag == 2 && cab.Cuenta > 0 && config.AfectaSaldos && config.Signo == "+" && (config.Tipo == 1 || config.Tipo == 2))
            {
                // These are declared outside the try block so the comparison after the catch can
                // read them.
                decimal limiteCredito;
                decimal totalAComprometer;
                try
                {
                    await using var dbContext = _factory.CreateDbContext(alias);

                    // Límite de crédito de la cuenta.
                    limiteCredito = await dbContext.Cuentas.AsNoTracking()
                        .Where(c => c.Numint == cab.Cuenta)
                        .Select(c => c.Limcta ?? 0)
                        .FirstOrDefaultAsync();

                    // With a limit of 0 nothing else is queried and the total stays 0, so the
                    // check below never fires. Example: limit 100000, balance 60000, cheques 20000
                    // and document 30000 give 110000, which is over the limit.
                    totalAComprometer = 0m;
                    if (limiteCredito != 0)
                    {
                        // Saldo actual.
                        var saldoActual = await _cuentasCorrientes.ObtenerSaldoAsync(
                            dbContext, cab.Cuenta, DateTime.Now, nPre: -2);

                        // Cheques a favor que siguen en cartera.
                        var chequesEnCartera = await _tesoreria.ObtenerMontoChequesPendientesAsync(
                            dbContext, cab.Cuenta, numDias: 2, numEst: 0, numPre: -2, numTer: -2);

                        // Total del comprobante en pesos.
                        var totalEnPesos = await TotalVentaEnPesosAsync(request, calcularTotalEnPesos);

                        totalAComprometer = saldoActual + chequesEnCartera + totalEnPesos;
                    }
                }
                catch (Exception ex)
                {
                    // This warning is returned directly, without looking at keys or confirmed
                    // codes, so it comes back on every attempt until the queries succeed.
                    MyLogger.logger.Warning(ex, "No se pudo verificar el límite de crédito de la cuenta {Cuenta}.", cab.Cuenta);
                    return new ConfirmacionRequeridaDTO
                    {
                        Codigo = CodigoLimite, Titulo = "Límite de crédito",
                        Mensaje = "No se pudo verificar el límite de crédito de la cuenta. Probá de nuevo en unos segundos."
                    };
                }

                if (limiteCredito != 0 && totalAComprometer > limiteCredito)
                {
                    // The "C2" format with the Argentine culture prints the limit as currency with
                    // a decimal comma.
                    var mensaje = $"Atención: está superando el límite de crédito: {limiteCredito.ToString("C2", Ar)}.";

                    var parametros = await _parametros.GetParametrosAsync(alias);
                    // A supervisor key is required only when CLALIMICTA exists and has a non-blank
                    // Texto1. Otherwise a plain confirmation of the LIMITE code is enough.
                    var tieneClaveCredito = parametros.TryGetValue("CLALIMICTA", out var pClaveCredito)
                        && !string.IsNullOrWhiteSpace(pClaveCredito.Texto1);

                    // Null means the warning was resolved, so control goes on to the VAT-period
                    // check.
                    var respuesta = await ResolverAvisoAsync(
                        alias, CodigoLimite, "Límite de crédito", mensaje,
                        tieneClaveCredito ? "CLALIMICTA" : null,
                        claves, confirmados);
                    if (respuesta != null)
                        return respuesta;
                }
            }

            // Fecha fuera del período de IVA habilitado: se avisa con qué fecha
            // se imputará el comprobante en IVA.
            if (config.EsCompras && !config.EsPresupuesto)
            {
                // Both bounds of FECIVA must be set. The comparison uses dates only, so a document
                // dated before Fecha1 is imputed at Fecha1 and one after Fecha2 at Fecha2,
                // whatever the time of day.
                var parametros = await _parametros.GetParametrosAsync(alias);
                if (parametros.TryGetValue("FECIVA", out var pFechas)
                    && pFechas.Fecha1.HasValue && pFechas.Fecha2.HasValue)
                {
                    string? mensaje = null;
                    if (cab.Fecha.Date < pFechas.Fecha1.Value.Date)
                        mensaje = $"Se imputará en IVA con fecha: {pFechas.Fecha1.Value:dd/MM/yyyy}";
                    else if (cab.Fecha.Date > pFechas.Fecha2.Value.Date)
                        mensaje = $"Se imputará en IVA con fecha: {pFechas.Fecha2.Value:dd/MM/yyyy}";
                    if (mensaje is not null)
                    {
                        // No key parameter is passed, so only listing FECIVA among the confirmed
                        // codes lets this warning through.
                        var confirmacion = await ResolverAvisoAsync(
                            alias, "FECIVA", "Período de IVA", mensaje, null, claves, confirmados);
                        if (confirmacion != null)
                            return confirmacion;
                    }
                }
            }

            // Reached only when every check passed or was confirmed.
            return null;
        }

        /// <summary>
        /// Faltante de stock: los renglones que bajan stock se comparan, por artículo, con el stock
        /// físico del depósito (0 = todos) sin los movimientos del comprobante que se modifica.
        /// </summary>
        public async Task<ConfirmacionRequeridaDTO?> ControlarStockAsync(
            string? alias, string codigoComprobante, ComprobanteConfigDTO config,
            IReadOnlyList<RenglonControlStock> renglones, short deposito, int numintModificando,
            IReadOnlyDictionary<string, string>? claves, IReadOnlyCollection<string>? confirmados)
        {
            // Como en el carrito: sólo controla el comprobante que baja o compromete stock y no tiene SINCTRLSTK.
            var bajaStock = (config.AfectaStock && config.SignoStock == "-")
                            || (config.ComprometeStock && config.SignoCompromisoStock == "-");
            // Returns early when the configuration disables stock control, when the document
            // neither lowers nor commits stock with a "-" sign, or when there are no lines.
            if (config.SinCtrlStock || !bajaStock || renglones.Count == 0)
                return null;

            // Lines without an article code are ignored. Repeated articles are summed and take the
            // first line's description; two lines of the same article for 3 and 4 ask for 7.
            var pedidos = renglones.Where(r => !string.IsNullOrEmpty(r.Codart))
                .GroupBy(r => r.Codart)
                .Select(g => new { Codart = g.Key, Descri = g.First().Descri, Cantid = g.Sum(r => r.Cantid) })
                .ToList();
            var codarts = pedidos.Select(p => p.Codart).ToList();

            // The context is disposed when the method ends.
            await using var dbContext = _factory.CreateDbContext(alias);
            // V_MOV_ART: Id es el número interno del comprobante y Tipo_Mov "NC" los no contables, que son los
            // únicos que llegan aquí modificándose (las ventas nuevas mandan 0).
            var stocks = await dbContext.V_Mov_Art.AsNoTracking()
                .Where(v => v.Codart != null && codarts.Contains(v.Codart)
                         && (deposito <= 0 || v.Deposi == deposito)
                         && !(numintModificando > 0 && v.Tipo_Mov == "NC" && v.Id == numintModificando))
                .GroupBy(v => v.Codart)
                .Select(g => new { Codart = g.Key!, Cantidad = g.Sum(v => (decimal?)v.Cantid) ?? 0m })
                .ToDictionaryAsync(x => x.Codart, x => x.Cantidad);

            // An article missing from the stock view counts as 0 available. A shortage exists only
            // when available is strictly less than requested, so 5 available for 5 requested
            // passes, while 5 for 7 gives "pide 7, hay 5".
            var faltantes = pedidos
                .Select(p => (p, hay: stocks.GetValueOrDefault(p.Codart, 0m)))
                .Where(x => x.hay < x.p.Cantid)
                .Select(x => $"{x.p.Descri?.Trim()} ({x.p.Codart.Trim()}): pide {N(x.p.Cantid)}, hay {N(x.hay)}")
                .ToList();
            if (faltantes.Count == 0)
                return null;

            // One shortage per line after a heading, joined with newlines.
            var mensaje = "Atención: no hay stock suficiente.\n" + string.Join("\n", faltantes);
            // Como el límite de crédito: la clave del supervisor se pide sólo si CLASTKNEGA tiene Texto1.
            var parametros = await _parametros.GetParametrosAsync(alias);
            var tieneClaveStock = parametros.TryGetValue("CLASTKNEGA", out var pClaveStock)
                && !string.IsNullOrWhiteSpace(pClaveStock.Texto1);
            // The STOCK code and, when CLASTKNEGA has Texto1, that key parameter go to the shared
            // resolver.
            return await ResolverAvisoAsync(
                alias, CodigoStock, "Stock", mensaje, tieneClaveStock ? "CLASTKNEGA" : null, claves, confirmados);
        }

        /// <summary>
        /// Total del comprobante en pesos. Si no se puede calcular con la función
        /// recibida, se estima con los renglones y la tasa de la moneda.
        /// </summary>
        private static async Task<decimal> TotalVentaEnPesosAsync(
            GrabarVenComRequest request, Func<Task<decimal?>>? calcular)
        {
            // The caller's function is preferred. A null result or an exception, which is only
            // logged, falls back to the estimate from the lines.
            if (calcular != null)
            {
                try
                {
                    var total = await calcular();
                    if (total.HasValue)
                        return total.Value;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Límite de crédito: no se pudo calcular el total de {Codigo}; se estima con los renglones.", request.CodigoComprobante);
                }
            }

            var cab = request.Cabecera;
            // Each line is quantity times unit price, less the discount percent, plus VAT only
            // when the line discriminates it. Example: 2 × 100 with 10% off and 21% VAT gives 2 ×
            // 100 × 0.9 × 1.21 = 217.8.
            var totalRenglones = request.Lineas.Sum(l =>
                l.Cantid * l.Preuni * (1 - l.Descue / 100m)
                * (l.DiscriminaIva ? 1 + l.Iva / 100m : 1));
            // Only a currency above 1 with a positive rate converts. Rate 900 turns 217.8 into
            // 196020; otherwise the factor is 1.
            var monedaMonto = cab.Moneda > 1 && cab.Tasa > 0 ? cab.Tasa : 1m;
            return totalRenglones * monedaMonto;
        }

        /// <summary>
        /// Convierte lo que venga en el parámetro (número o texto) a un estado de comprobante.
        /// </summary>
        private static short EstadoWms(object? valor) => valor switch
        {
            decimal d                                  => (short)d,
            string s when short.TryParse(s.Trim(),out var r) => r,
            _                                          => 0,
        };

        /// <summary>
        /// Control del límite de crédito de la cuenta: saldo, cheques en cartera,
        /// pedidos pendientes y el total del comprobante.
        /// </summary>
        public async Task<ResultadoLimiteCredito> ControlarLimiteCreditoAsync(
            string? alias, ComprobanteConfigDTO config, int cuenta, decimal totalEnPesos, int numintModificando,
            IReadOnlyDictionary<string, string>? claves, IReadOnlyCollection<string>? confirmados)
        {
            // An all-null result means no warning. It is returned when the configuration does not
            // control the limit, when there is no account, or when the type is not 1 or 2.
            if (!config.ControlaLimiteCreditoCtaCte || cuenta <= 0 || !(config.Tipo == 1 || config.Tipo == 2))
                return new ResultadoLimiteCredito(null, null, null);

            decimal limiteCredito;
            decimal totalAComprometer;
            try
            {
                await using var dbContext = _factory.CreateDbContext(alias);

                limiteCredito = await dbContext.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == cuenta)
                    .Select(c => c.Limcta ?? 0)
                    .FirstOrDefaultAsync();

                // A limit of zero or less means the account is not controlled.
                if (limiteCredito <= 0)
                    return new ResultadoLimiteCredito(null, null, null);

                var saldoActual = await _cuentasCorrientes.ObtenerSaldoAsync(dbContext, cuenta, DateTime.Now, nPre: -2);

                var chequesEnCartera = await _tesoreria.ObtenerMontoChequesPendientesAsync(
                    dbContext, cuenta, numDias: 2, numEst: 0, numPre: -2, numTer: -2);

                // Pedidos pendientes en los estados de ESTADOSWMS de los últimos 60 días.
                var totalPedidos = 0m;
                var parametrosWms = await _parametros.GetParametrosAsync(alias);
                // Pending orders count only when ESTADOSWMS exists with Boole2 true.
                if (parametrosWms.TryGetValue("ESTADOSWMS", out var pEstadosWms2)
                    && pEstadosWms2.Boole2 == true)
                {
                    // The four parameter fields give the list of order states. A field that is
                    // null or not numeric adds 0 to the list.
                    var estadosWms = new short[]
                    {
                        EstadoWms(pEstadosWms2.Numer1),
                        EstadoWms(pEstadosWms2.Numer2),
                        EstadoWms(pEstadosWms2.Texto1),
                        EstadoWms(pEstadosWms2.Texto2),
                    };
                    var desdeWms = DateTime.Today.AddDays(-60);

                    // Orders are joined to their document type by code. Only orders that are not
                    // cancelled, of types with Cprstk 1 and sign "-", for this account, in the
                    // listed states, from the last 60 days and other than the document being
                    // modified are counted. Null totals count as 0.
                    totalPedidos = await dbContext.Movnocontables.AsNoTracking()
                        .Join(dbContext.Comprobantes.AsNoTracking(), ped => ped.Compro, c => c.Codigo,
                            (ped, c) => new { ped, c })
                        .Where(x => x.ped.Ctacte == cuenta
                                 && x.ped.Fecanu == null
                                 && x.c.Cprstk == 1
                                 && x.c.Sigcpr == "-"
                                 && x.ped.Numint != numintModificando
                                 && estadosWms.Contains(x.ped.Estado)
                                 && x.ped.Fecha >= desdeWms)
                        .Select(x => x.ped.Total)
                        .SumAsync(t => t ?? 0);
                }

                // Example: balance 50000, cheques 10000, orders 25000 and document 20000 give
                // 105000 against the limit.
                totalAComprometer = saldoActual + chequesEnCartera + totalPedidos + totalEnPesos;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "No se pudo verificar el límite de crédito de la cuenta {Cuenta}.", cuenta);
                // The third field carries an error message and no confirmation, so the caller gets
                // no key or confirmation path.
                return new ResultadoLimiteCredito(null, null,
                    "No se pudo verificar el límite de crédito de la cuenta. Probá de nuevo en unos segundos.");
            }

            // A total exactly equal to the limit passes.
            if (totalAComprometer <= limiteCredito)
                return new ResultadoLimiteCredito(null, null, null);

            var mensajeLimite = $"Atención: está superando el límite de crédito: {limiteCredito.ToString("C2", Ar)}.\n" +
                                $"Saldo + cheques + pedidos + este comprobante: {totalAComprometer.ToString("C2", Ar)}.";

            var parametrosLimite = await _parametros.GetParametrosAsync(alias);
            // With CLALIMICTA present there are two branches. Boole1 not true with Texto1 set
            // demands the supervisor key. Boole1 true with a nonzero Numer1 asks for a plain
            // confirmation and names the state to save in. Any other case falls through to a plain
            // confirmation below.
            if (parametrosLimite.TryGetValue("CLALIMICTA", out var pClaveCredito))
            {
                if (pClaveCredito.Boole1 != true && !string.IsNullOrWhiteSpace(pClaveCredito.Texto1))
                {
                    var confirmacion = await ResolverAvisoAsync(
                        alias, CodigoLimite, "Límite de crédito", mensajeLimite,
                        "CLALIMICTA", claves, confirmados);
                    return new ResultadoLimiteCredito(confirmacion, null, null);
                }

                if (pClaveCredito.Boole1 == true && pClaveCredito.Numer1.GetValueOrDefault() != 0)
                {
                    var estado = (short)pClaveCredito.Numer1.GetValueOrDefault();
                    // A new context is needed because the first one was disposed when the try
                    // block ended.
                    await using var dbEstado = _factory.CreateDbContext(alias);
                    var nombre = await dbEstado.Estadosnocon.AsNoTracking()
                        .Where(e => e.Numero == estado).Select(e => e.Nombre).FirstOrDefaultAsync();
                    var confirmacion = await ResolverAvisoAsync(
                        alias, CodigoLimite, "Límite de crédito",
                        mensajeLimite + (nombre != null ? $"\nEl comprobante se graba en estado {nombre.Trim()}." : string.Empty),
                        null, claves, confirmados);
                    // The state is returned only when its name was found, so an unknown state
                    // number gives no forced state.
                    return new ResultadoLimiteCredito(confirmacion, nombre == null ? null : estado, null);
                }
            }

            var aviso = await ResolverAvisoAsync(
                alias, CodigoLimite, "Límite de crédito", mensajeLimite, null, claves, confirmados);
            // Reached when CLALIMICTA is missing or matches neither branch, so confirming the
            // LIMITE code is enough.
            return new ResultadoLimiteCredito(aviso, null, null);
        }

        /// <summary>
        /// Resuelve un aviso preventivo: si el programa mandó la clave y es correcta,
        /// el aviso se da por cumplido; si no, se devuelve para que lo muestre y
        /// pida confirmación. La clave válida y el aviso aceptado quedan anotados
        /// en la auditoría de la sesión.
        /// </summary>
        private async Task<ConfirmacionRequeridaDTO?> ResolverAvisoAsync(
            string? alias, string codigo, string titulo, string mensaje, string? parametroClave,
            IReadOnlyDictionary<string, string>? claves, IReadOnlyCollection<string>? confirmados)
        {
            // When a key parameter is given, the confirmed codes are ignored and only a valid key
            // passes the warning.
            if (parametroClave != null)
            {
                string? claveEnviada = null;
                if (claves != null)
                    claveEnviada = claves.FirstOrDefault(k => string.Equals(k.Key, parametroClave, StringComparison.OrdinalIgnoreCase)).Value;

                if (claveEnviada != null)
                {
                    // The parameter name and the text sent go to the key service, whose result
                    // says whether the key is valid and gives a message.
                    var ok = await _claves.ValidarAsync(alias, parametroClave, claveEnviada);
                    if (ok.Valida)
                    {
                        // Se deja anotada aquí para que la auditoría recoja también
                        // al que pasó el aviso con la clave.
                        _eventos.AnotarDeLaSesion("CLAVEUSADA", $"Pasó el aviso «{titulo}» con la clave {parametroClave} al grabar. {mensaje}", parametroClave);
                        return null;
                    }
                    // A wrong key sends the warning back with the validation message in
                    // ErrorClave, so the client can show why it was rejected.
                    return new ConfirmacionRequeridaDTO
                    {
                        Codigo = codigo, Titulo = titulo, Mensaje = mensaje,
                        ParametroClave = parametroClave, ErrorClave = ok.Mensaje
                    };
                }
                // No key sent: the warning names the parameter so the client knows which key to
                // ask for.
                return new ConfirmacionRequeridaDTO
                {
                    Codigo = codigo, Titulo = titulo, Mensaje = mensaje,
                    ParametroClave = parametroClave
                };
            }

            // Confirmed codes are compared without regard to case, so "stock" confirms STOCK. Null
            // or empty lists confirm nothing.
            if (confirmados?.Any(c => string.Equals(c, codigo, StringComparison.OrdinalIgnoreCase)) == true)
            {
                _eventos.AnotarDeLaSesion("AVISOACEPT", "Aceptó el aviso «" + titulo + "» al grabar. " + mensaje, codigo);
                return null;
            }
            // An unconfirmed warning carries no key parameter, so listing its code on the next
            // call is enough.
            return new ConfirmacionRequeridaDTO { Codigo = codigo, Titulo = titulo, Mensaje = mensaje };
        }

        /// <summary>
        /// A blank list gives false. Entries split on commas, semicolons and spaces, so "STOCK;
        /// limite" contains LIMITE.
        /// </summary>
        private static bool ListaContiene(string? lista, string codigo) =>
            !string.IsNullOrWhiteSpace(lista)
            && lista.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(c => string.Equals(c.Trim(), codigo, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Shows up to four decimals, drops trailing zeros and uses the decimal comma without
        /// grouping: 1234.5 prints as "1234,5".
        /// </summary>
        private static string N(decimal v) => v.ToString("0.####", Ar);
    }
}
