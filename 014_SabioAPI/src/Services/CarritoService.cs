/*
 * Manages a customer's shopping cart, stored in the tenant database named by the token's
 * lower-cased Alias claim. It can add, set, remove and summarise cart lines, show the cart with
 * its delivery policy, and turn the cart into a saved non-accounting document. Each public method
 * reads the claims from the current request, resolves the account (mostly through
 * CuentaDelCarrito) and opens its own DbContext. Writes run their pre-checks in a fixed order:
 * account block, distinct-article cap, then the hidden-stock rule. Only after that do they save,
 * notify CarritoEnVivo and record a store event. Finalizing goes through FinalizarConDetalleAsync,
 * which validates the cart and may trim lines by stock before the document is recorded; the
 * outcome is then logged once to the store activity register.
 */
using Comunes;
using SabioAPI.SabioIA.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.TiendaActividad;
using QuataTia.Calculators;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace SabioAPI.Services
{
    /// <summary>
    /// Holds no cart state of its own. Every call rebuilds the tenant and account from the request
    /// claims and uses a fresh DbContext, so consecutive calls see only what was saved to the
    /// Carrito table.
    /// </summary>
    public class CarritoService : ICarritoService
    {
        #region Fields
        /// <summary>
        /// Source of the Alias, TipoUsuario and UserId claims that choose the tenant database and
        /// the account. With no current request every claim read yields null.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Creates a DbContext for a tenant alias. Each method disposes the one it creates, either
        /// with using or in a finally block.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IComprobantesNoContablesService _comprobantesNoContablesService;
        private readonly ISistemaConfigService _sistemaConfigService;
        /// <summary>
        /// Called with alias and account after each successful cart save in this class: add,
        /// update, remove and stock trim.
        /// </summary>
        private readonly CarritoEnVivo _enVivo;
        /// <summary>
        /// Store activity register. Cart changes are recorded after the save succeeds, and order
        /// outcomes go through RegistrarPedidoEnLaTiendaAsync, which first asks Registra whether
        /// the request is logged.
        /// </summary>
        private readonly ITiendaActividadRegistro _tienda;

        /// <summary>
        /// Says whether stock is hidden from the shopper. Only then does MotivoSinStockOcultoAsync
        /// apply its blocking rule.
        /// </summary>
        private readonly IVisibilidadStockService _visibilidadStock;
        /// <summary>
        /// This and the next two services are passed straight to
        /// StockDisponibleTienda.CalcularAsync when measuring the available stock of one article.
        /// </summary>
        private readonly IStockService _stockService;
        private readonly IStockReglasService _stockReglasService;
        private readonly ICacheService _cacheService;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the injected services; no work or validation happens here.
        /// </summary>
        public CarritoService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IComprobantesNoContablesService comprobantesNoContablesService,
            ISistemaConfigService sistemaConfigService,
            CarritoEnVivo carritoEnVivo,
            ITiendaActividadRegistro tiendaActividad,
            IVisibilidadStockService visibilidadStock,
            IStockService stockService,
            IStockReglasService stockReglasService,
            ICacheService cacheService)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _comprobantesNoContablesService = comprobantesNoContablesService;
            _sistemaConfigService = sistemaConfigService;
            _enVivo = carritoEnVivo;
            _tienda = tiendaActividad;
            _visibilidadStock = visibilidadStock;
            _stockService = stockService;
            _stockReglasService = stockReglasService;
            _cacheService = cacheService;
        }
        #endregion

        /// <summary>
        /// Cuál cuenta corresponde al carrito que se está manejando. En modo cliente (`TipoUsuario=1`)
        /// es la de la reclamación `UserId` del token y no se la pregunta al llamador; si esa
        /// reclamación no es un número, la cuenta es 0 para que no caiga en el carrito equivocado.
        /// En modo interno la cuenta la elige el operador.
        /// </summary>
        private static int CuentaDelCarrito(int nroCuenta, string? tipoUsuarioClaim, string? userIdClaim)
            => tipoUsuarioClaim == "1"
                ? (int.TryParse(userIdClaim, out var userId) ? userId : 0)
                : nroCuenta;

        #region Métodos Públicos
        /// <summary>
        /// Returns the cart as a preview read, passing false where finalizing passes true, and
        /// attaches the delivery policy when that read succeeds. Failures come back inside the DTO:
        /// 401 without Alias, 400 without a usable account.
        /// </summary>
        public async Task<ComprobanteNoContableEnCarritoDTO> ObtenerComprobanteNoConEnCarrito(Dictionary<string, object> filtros)
        {
            var user = _contextAccessor.HttpContext?.User;
            var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return new ComprobanteNoContableEnCarritoDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO { StatusCode = 401, ErrorTitle = "Unauthorized" }
                };

            // When TipoUsuario is 1 and UserId parses as a number, the account is UserId. In every
            // other case it is the CLIENTE filter value read through NNInt32.
            var nroCuenta = 0;
            var tipoUsuarioClaim = user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
            var userIdClaim = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            if (tipoUsuarioClaim == "1" && int.TryParse(userIdClaim, out var userId))
                nroCuenta = userId;
            else
                nroCuenta = FuncionesComunes.NNInt32(filtros.GetValueOrDefault("CLIENTE"));
            // A zero or negative account is refused with 400 before any cart or database work.
            if (nroCuenta <= 0)
                return new ComprobanteNoContableEnCarritoDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO { StatusCode = 400, ErrorTitle = "No se ha especificado un número de cuenta válido." }
                };

            // The COMPROBANTE filter selects the document type. With the key missing or its value
            // null, it defaults to PED.
            var compro = filtros.GetValueOrDefault("COMPROBANTE")?.ToString() ?? "PED";
            var carrito = await _comprobantesNoContablesService.ObtenerComprobanteNoContableEnCarritoAsync(compro, nroCuenta, false);
            if (carrito.Success)
            {
                // The delivery policy reads the cart's Configuracion for the presupuesto flag, so
                // it is computed only after a successful read. It stays null when the catalog has
                // no usable TransporteMostrador.
                carrito.Entrega = await PoliticaDeEntregaAsync(alias, nroCuenta, carrito);
            }
            return carrito;
        }

        /// <summary>
        /// Adds cantidad to the existing line for codart, or creates that line. A negative cantidad
        /// decreases the line, but the result may not go below zero. Returns Hecho on success,
        /// Fallo on missing claims, blocks, negatives or exceptions, and a refusal carrying the
        /// reason text for the cap and stock checks.
        /// </summary>
        public async Task<CarritoCambio> AgregarProductosAlCarritoAsync(string codart, int cantidad, int nroCuenta = 0)
        {
            try
            {
                var user = _contextAccessor.HttpContext?.User;
                var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var tipoUsuarioClaim = user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

                // Without Alias no tenant database can be opened, so the call fails before the
                // account is resolved.
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo obtener el alias del usuario.");
                    return CarritoCambio.Fallo;
                }

                // La cuenta sale del token (ver `CuentaDelCarrito`); sólo en modo interno la elige el
                // operador.
                int? clienteId = CuentaDelCarrito(nroCuenta, tipoUsuarioClaim, userIdClaim);
                // Catches both a client token with a non-numeric UserId, which maps to 0, and an
                // internal call that passed no account.
                if (clienteId <= 0)
                {
                    MyLogger.logger.Error("No se ha especificado un número de cuenta válido.");
                    return CarritoCambio.Fallo;
                }

                // ─── Chequeos previos antes de grabar: cuenta bloqueada, tope de
                // artículos distintos (sólo al SUMAR un artículo nuevo, no al actualizar
                // cantidad) o sin stock visible. ───
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // The block check runs first, so a blocked account can neither add nor reduce
                // lines. The helper's description is discarded here and a fixed warning is logged
                // instead.
                var (bloqueado, _) = await CuentasPedidosBloqueoHelper.VerificarCuentaAsync(db, _sistemaConfigService, alias!, clienteId!.Value);
                if (bloqueado)
                {
                    MyLogger.logger.Warning(
                        "AgregarProductosAlCarritoAsync: cuenta {ClienteId} bloqueada por TIPCTABLOQ",
                        clienteId);
                    return CarritoCambio.Fallo;
                }

                // Idsession is just the account number as text, and it is used only when a new row
                // is created.
                var idsession = clienteId.ToString();
                // Looks up the row for this account and article. The code below updates that row
                // rather than adding a second one for the same pair.
                var carritoExistente = await db.Carrito
                    .FirstOrDefaultAsync(c => c.Cliente == clienteId && c.Codart == codart);

                // Example: 3 units in the cart and cantidad -5 give -2, so the call fails. With no
                // row the base is 0, so any negative cantidad fails too.
                if ((carritoExistente?.Cantid ?? 0) + cantidad < 0)
                {
                    MyLogger.logger.Error("La cantidad resultante del artículo {Codart} no puede ser negativa.", codart);
                    return CarritoCambio.Fallo;
                }

                // Tope sólo al sumar; decrementar o eliminar no "llena" nada y debe poder
                // reducir un carrito que por otros caminos ya quedó por encima del tope.
                string motivo;
                // The cap is checked only when the article has no row yet, so existing lines can
                // still be raised or lowered at the cap. The assignment inside the condition keeps
                // the refusal text.
                if (carritoExistente is null
                    && (motivo = await MotivoTopeAlSumarAsync(db, clienteId.Value)) is not null)
                {
                    return new(false, motivo);
                }

                // Runs for any cantidad here, decreases included.
                // ActualizarProductoEnCarritoAsync, by contrast, checks stock only when the
                // quantity rises.
                var sinStock = await MotivoSinStockOcultoAsync(db, alias!, clienteId.Value, codart);
                if (sinStock is not null)
                {
                    return new(false, sinStock);
                }

                if (carritoExistente != null)
                {
                    // A null Cantid counts as 0. Fecha and Hora are refreshed to the local time of
                    // this change.
                    carritoExistente.Cantid = (carritoExistente.Cantid ?? 0) + cantidad;
                    carritoExistente.Fecha = DateTime.Now;
                    carritoExistente.Hora = DateTime.Now.TimeOfDay;
                    db.Carrito.Update(carritoExistente);
                }
                else
                {
                    var registro = new CarritoModel
                    {
                        Cliente = clienteId.Value,
                        Idsession = idsession,
                        Codart = codart,
                        Cantid = cantidad,
                        Fecha = DateTime.Now,
                        Hora = DateTime.Now.TimeOfDay
                    };
                    await db.Carrito.AddAsync(registro);
                }

                // Nothing is persisted until this call. The live notice and the store event happen
                // only after it succeeds, because an exception here jumps to the catch.
                await db.SaveChangesAsync();
                _enVivo.Avisar(alias!, clienteId.Value);

                // The event records the signed amount passed in, not the line's new total.
                _tienda.Registrar(_contextAccessor.HttpContext, new TiendaEventoNuevo(
                    "AGREGA",
                    clienteId.Value,
                    Codart: codart,
                    Cantidad: cantidad));

                return CarritoCambio.Hecho;
            }
            catch (Exception ex)
            {
                // Any exception, database errors included, is logged and turned into Fallo;
                // nothing is rethrown.
                MyLogger.logger.Error(ex, "Error al agregar productos al carrito");
            }
            return CarritoCambio.Fallo;
        }

        // Máximo de artículos DISTINTOS por carrito; 0 = sin tope.
        private async Task<int> TopeDeArticulosAsync()
        {
            // Reads the catalog node parameters on every call. For example, " 30 " gives 30, while
            // "0", "-5", "abc" or a missing key all give 0, meaning no cap.
            var parame = await ParametrosDelCatalogoAsync();
            return parame.TryGetValue("MaximoArticulosCarrito", out var tope)
                && int.TryParse(tope.Trim(), out var valor)
                && valor > 0
                    ? valor
                    : 0;
        }

        /// <summary>Los parámetros del nodo del catálogo</summary>
        private async Task<Dictionary<string, string>> ParametrosDelCatalogoAsync()
        {
            // The node list is loaded on every call. The first entry that is a node and whose
            // Formul is Catalogo or PedidoFarmaPanel, in any letter case, supplies the parameters.
            var nodos = await _sistemaConfigService.LoadNodosAsync(false);
            var nodo = nodos.FirstOrDefault(n => n.EsNodo
                && (string.Equals(n.Formul, "Catalogo", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n.Formul, "PedidoFarmaPanel", StringComparison.OrdinalIgnoreCase)));
            // With no matching node, null is passed to ParameParser.Parse. UseCaseParams is the
            // dictionary that every parameter lookup in this class reads.
            return ParameParser.Parse(nodo?.Parame).UseCaseParams;
        }

        /// <summary>
        /// Lee las reglas de entrega que vienen como parámetros del nodo del catálogo
        /// y arma lo que la landing le muestra al cliente. El costo de flete y el mínimo de
        /// compra salen de la cuenta. El transporte sólo se acepta si está cargado en la
        /// empresa; si falta o no existe, no se ofrece nada.
        /// </summary>
        private async Task<EntregaCarritoDTO?> PoliticaDeEntregaAsync(
            string alias,
            int nroCuenta,
            ComprobanteNoContableEnCarritoDTO carrito)
        {
            // The transport must parse as a positive integer after trimming, such as "12". A
            // missing, blank, zero or non-numeric value leaves the cart with no delivery policy.
            var parame = await ParametrosDelCatalogoAsync();
            if (!parame.TryGetValue("TransporteMostrador", out var valor)
                || !int.TryParse(valor.Trim(), out var transporte)
                || transporte <= 0)
            {
                return null;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The transport number is matched against Transportes.Cuenta. If no row has it, no
            // policy is offered even though the parameter is set.
            if (!await db.Transportes.AsNoTracking().AnyAsync(t => t.Cuenta == transporte))
            {
                return null;
            }

            // Freight cost and minimum purchase are read per account. If the account row is
            // missing, both fall back to 0 in the result.
            var datos = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == nroCuenta)
                .Select(c => new { c.Costoflete, c.Minimocompra })
                .FirstOrDefaultAsync();

            // El artículo del flete tiene que existir en el catálogo: si no, no se informa.
            var articulo = parame.GetValueOrDefault("ArticuloFlete")?.Trim();
            // The freight article is looked up only when ArticuloFlete is non-empty after
            // trimming. flete stays null when the key is absent or the code is not in Articulos.
            var flete = !string.IsNullOrEmpty(articulo)
                ? await db.Articulos
                    .AsNoTracking()
                    .Where(a => a.Codigo == articulo)
                    .Select(a => new { a.Iva })
                    .FirstOrDefaultAsync()
                : null;
            // True only when the freight article was found. It decides whether ArticuloFlete is
            // reported at all.
            var ivaArticulo = flete != null;

            // El flete lleva el IVA del artículo sólo si el parámetro lo pide y el
            // comprobante no es un presupuesto.
            var calcularIva = ParameParser.EsVerdadero(parame.GetValueOrDefault("FleteCalculaIva"))
                && carrito.Configuracion?.EsPresupuesto != true;

            // AlicuotaFlete is the article's Iva only when calcularIva holds and the article
            // exists; otherwise it is 0. Example: FleteCalculaIva true on a non-presupuesto with
            // Iva 21 gives 21, while the same settings on a presupuesto give 0.
            return new EntregaCarritoDTO
            {
                TransporteMostrador = transporte,
                MensajeAdvertencia = parame.GetValueOrDefault("MensajeAdvertencia")?.Trim(),
                ArticuloFlete = ivaArticulo ? articulo : null,
                CostoFlete = datos?.Costoflete ?? 0,
                AlicuotaFlete = calcularIva ? flete?.Iva ?? 0 : 0,
                OcultarSugerencia = ParameParser.EsVerdadero(
                    parame.GetValueOrDefault("OcultarSugerenciaEntrega")),
                MinimoCompra = datos?.Minimocompra ?? 0
            };
        }

        /// <summary>
        /// Motivo para no sumar otro artículo cuando el carrito ya alcanzó el tope de
        /// artículos distintos; <c>null</c> si no hay tope o todavía hay lugar.
        /// </summary>
        private async Task<string?> MotivoTopeAlSumarAsync(SabioDbContext.SabioDbContext db, int clienteId)
        {
            // A cap of 0 means none, so the count query is skipped entirely.
            var tope = await TopeDeArticulosAsync();
            if (tope <= 0) return null;

            // Counts this account's rows in Carrito, not units. With a cap of 30, 29 rows return
            // null and 30 rows return the message.
            var articulosEnCarrito = await db.Carrito.CountAsync(c => c.Cliente == clienteId);
            return articulosEnCarrito < tope
                ? null
                : $"Un pedido admite hasta {tope} artículos distintos y el carrito ya tiene {articulosEnCarrito}. Para sumar otro, sacá alguno.";
        }

        /// <summary>
        /// Motivo para no agregar un artículo SIN STOCK cuando el stock está oculto;
        /// <c>null</c> si se puede agregar. Con <c>ModoCatalogo</c> ausente o verdadero el
        /// control lo pide el parámetro <c>BloquearAgregarSinStock</c>. El stock se mide con
        /// la regla por categoría y las depósitos del catálogo, y debe alcanzar la unidad de
        /// venta del artículo cuando el comprobante la valida.
        /// </summary>
        private async Task<string?> MotivoSinStockOcultoAsync(SabioDbContext.SabioDbContext db, string alias, int clienteId, string codart)
        {
            // When stock is not hidden the rule never applies, and the catalog parameters are not
            // even read.
            if (!await _visibilidadStock.OcultoAsync()) return null;

            var parame = await ParametrosDelCatalogoAsync();

            // Blank or missing values become null, so callers can apply their own defaults with
            // ??.
            string? Leer(string clave)
                => parame.TryGetValue(clave, out var valor) && !string.IsNullOrWhiteSpace(valor)
                    ? valor.Trim()
                    : null;

            // Parses in invariant culture. A non-number, or a value outside the short range such
            // as "70000", also becomes null.
            short? LeerCorto(string clave)
                => short.TryParse(Leer(clave), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero)
                    ? numero
                    : null;

            var modo = Leer("ModoCatalogo");
            // If ModoCatalogo is missing or true, blocking happens only when
            // BloquearAgregarSinStock is true. If ModoCatalogo is present and false, blocking
            // always applies while stock is hidden.
            var controlaPorParametro = modo is null || ParameParser.EsVerdadero(modo);
            if (controlaPorParametro && !ParameParser.EsVerdadero(Leer("BloquearAgregarSinStock")))
            {
                return null;
            }

            // The account's category feeds the per-category rule; it is null when the account row
            // is missing.
            var categoria = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == clienteId)
                .Select(c => (short?)c.Catego)
                .FirstOrDefaultAsync();
            // A DEPOSITO of zero or below is passed on as null below, so a negative value is
            // treated like zero.
            var deposito = LeerCorto("DEPOSITO");

            // The defaults when parameters are missing are LISTA 1, Compro PW2 and VALUAC 5. The
            // resolved rule supplies the depot and the document type used further down.
            var regla = ReglaXCategoriaHelper.Resolver(
                Leer("ReglaXCategoria"),
                categoria,
                LeerCorto("LISTA") ?? (short)1,
                Leer("Compro") ?? "PW2",
                deposito > 0 ? deposito : null, // 0 = "sin fijar"
                LeerCorto("VALUAC") ?? (short)5,
                null);

            // Las depósitos del parámetro sólo cuentan si la regla no fuerza una.
            var depositos = regla.DepositoForzadoPorRegla
                ? null
                : Leer("DEPOSITOS")?
                    .Split(new[] { ';', '|', ' ', '/', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => short.TryParse(x, out var n) ? n : (short)0)
                    .Where(n => n > 0)
                    .ToList();

            // DEPOSITOS is split on semicolon, pipe, space, slash and comma, and non-numbers and
            // zeros are dropped: "1;2|x 0" gives [1, 2]. Only this one codart is measured, over
            // the depots built from the rule's depot and that list.
            var cantidades = await StockDisponibleTienda.CalcularAsync(
                db,
                new List<string> { codart },
                StockDisponibleTienda.Depositos(regla.Deposito, depositos),
                _stockService,
                _stockReglasService,
                _cacheService);

            // At least one unit must be available. The configuration of the rule's document type
            // decides whether the article's sales unit raises that minimum.
            var multiplo = 1;
            var config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, regla.Compro);
            if (config.ValidaUnidadVentaArticulo)
            {
                var univta = await db.Articulos
                    .AsNoTracking()
                    .Where(a => a.Codigo == codart)
                    .Select(a => (int?)a.Univta)
                    .FirstOrDefaultAsync();
                // A Univta that is null, 0 or 1 keeps the minimum at 1. For example, Univta 12
                // requires at least 12 available.
                multiplo = univta > 1 ? univta.Value : 1;
            }

            // An article absent from the result counts as 0 available. With multiplo 12, 10
            // available returns the refusal and 12 returns null.
            return cantidades.GetValueOrDefault(codart, 0m) >= multiplo
                ? null
                : "Por ahora este artículo no se puede pedir.";
        }

        /// <summary>
        /// Elimina un producto del carrito completamente o todos los productos si no se especifica código.
        /// </summary>
        /// <param name="codart">Código del producto a eliminar. Si está vacío, se eliminan todos los productos.</param>
        /// <param name="nroCuenta">Número de cuenta del usuario. Si no se proporciona, se usa el de la sesión actual.</param>
        /// <returns></returns>
        public async Task<bool> EliminarProductoDelCarritoAsync(string codart = "", int nroCuenta = 0)
        {
            // Returns true even when no row matched, because removing nothing still saves and
            // logs. It returns false only for a missing alias, an invalid account or an exception.
            try
            {
                var user = _contextAccessor.HttpContext?.User;
                var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var tipoUsuarioClaim = user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo obtener el alias del usuario.");
                    return false;
                }

                // La cuenta sale del token (ver `CuentaDelCarrito`).
                int? clienteId = CuentaDelCarrito(nroCuenta, tipoUsuarioClaim, userIdClaim);
                // Unlike adding or updating, removal does not check whether the account is
                // blocked.
                if (clienteId <= 0)
                {
                    MyLogger.logger.Error("No se ha especificado un número de cuenta válido.");
                    return false;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                if (string.IsNullOrEmpty(codart))
                {
                    // Eliminar todos los productos del carrito
                    var carrito = await db.Carrito.Where(c => c.Cliente == clienteId).ToListAsync();
                    if (carrito.Count > 0)
                    {
                        db.Carrito.RemoveRange(carrito);
                    }
                }
                else
                {
                    // Eliminar producto específico
                    var carrito = await db.Carrito.FirstOrDefaultAsync(c => c.Cliente == clienteId && c.Codart == codart);
                    if (carrito != null)
                    {
                        db.Carrito.Remove(carrito);
                    }
                }

                // Saves even if nothing was removed; the live notice and the QUITA event fire
                // either way.
                await db.SaveChangesAsync();
                _enVivo.Avisar(alias!, clienteId.Value);

                // Codart is null in the event when the whole cart was cleared.
                _tienda.Registrar(_contextAccessor.HttpContext, new TiendaEventoNuevo(
                    "QUITA",
                    clienteId.Value,
                    Codart: string.IsNullOrEmpty(codart) ? null : codart));
                return true;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar producto del carrito");
            }
            return false;
        }

        /// <summary>
        /// Finaliza un pedido tomando el contenido del carrito del cliente/admin y grabando el comprobante
        /// no contable. Devuelve "OK" o el mensaje de error.
        /// </summary>
        public async Task<string> FinalizarPedidoDelCarrito(string compro, int nroCuenta = 0, string Observ = "", string Titula = "")
        {
            // Calls the detailed version with stock trimming off and no counter decision, so no
            // delivery policy is built. The outcome is flattened to "OK" or the error title, with
            // a fixed message when the title is null.
            var resultado = await FinalizarPedidoDelCarritoConDetalle(compro, nroCuenta, Observ, Titula);
            return resultado.Success ? "OK" : resultado.Error?.ErrorTitle ?? "No se pudo grabar el comprobante.";
        }

        /// <inheritdoc />
        public async Task<FinalizarPedidoCarritoResultDTO> FinalizarPedidoDelCarritoConDetalle(string compro, int nroCuenta = 0, string Observ = "", string Titula = "", bool validarStockDisponible = false, bool? retiraXMostrador = null)
        {
            // The outcome is fully built before it is logged, and logging cannot alter what is
            // returned.
            var resultado = await FinalizarConDetalleAsync(compro, nroCuenta, Observ, Titula, validarStockDisponible, retiraXMostrador);
            // Receives the caller's nroCuenta, not the resolved one; the logger resolves it again
            // from the claims.
            await RegistrarPedidoEnLaTiendaAsync(compro, nroCuenta, resultado);
            return resultado;
        }

        /// <summary>
        /// Anota el desenlace también en el registro de la tienda: el pedido grabado o el
        /// rechazo. Se llama UNA vez, con el resultado ya armado. Nunca degrada la respuesta
        /// del método — si algo falla acá, el cliente sigue viendo lo que el servicio le devolvió.
        /// </summary>
        private async Task RegistrarPedidoEnLaTiendaAsync(
            string compro,
            int nroCuenta,
            FinalizarPedidoCarritoResultDTO resultado)
        {
            var http = _contextAccessor.HttpContext;
            // Registra decides whether this request is logged at all. When it says no, nothing is
            // read or written.
            if (!_tienda.Registra(http))
                return;

            try
            {
                var claims = http!.User.Claims;
                // The account is resolved again because FinalizarConDetalleAsync does not return
                // the account it resolved.
                var cuenta = CuentaDelCarrito(
                    nroCuenta,
                    claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value,
                    claims.FirstOrDefault(c => c.Type == "UserId")?.Value);
                // Datos holds the document type and the number of stock trims as JSON, for example
                // {"compro":"PED","ajustes":2}.
                var datos = JsonSerializer.Serialize(new { compro, ajustes = resultado.Ajustes.Count });

                // Only a saved document with a positive Numint is logged as PEDIDO. Its total and
                // line count are read back from the saved tables.
                if (resultado.Success && resultado.Numint > 0)
                {
                    var alias = claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower() ?? string.Empty;
                    using var db = _sabioDbContextFactory.CreateDbContext(alias);
                    var total = await db.Movnocontables
                        .AsNoTracking()
                        .Where(m => m.Numint == resultado.Numint)
                        .Select(m => m.Total)
                        .FirstOrDefaultAsync();
                    // Counts detail rows, not units, for the event's line count.
                    var lineas = await db.Detmovnoconart
                        .AsNoTracking()
                        .CountAsync(d => d.Numint == resultado.Numint);

                    _tienda.Registrar(http, new TiendaEventoNuevo(
                        "PEDIDO", cuenta, null, null, total, resultado.Numint, null, lineas, datos));
                }
                else if (resultado.Error?.StatusCode == 400)
                {
                    // Only 400 outcomes are logged as RECHAZO. 401 and 500 results, and successes
                    // without a positive Numint, are not recorded.
                    _tienda.Registrar(http, new TiendaEventoNuevo(
                        "RECHAZO", cuenta, Texto: resultado.Error.ErrorTitle, Datos: datos));
                }
            }
            catch (Exception ex)
            {
                // Logs nroCuenta as the caller passed it, which on client tokens may differ from
                // the resolved account.
                MyLogger.logger.Warning(ex, "No se pudo anotar el pedido de la cuenta {Cuenta} en el registro de la tienda", nroCuenta);
            }
        }

        /// <summary>
        /// Núcleo de la finalización del carrito: devuelve además los artículos cuya cantidad
        /// se redujo por stock disponible (sólo con <paramref name="validarStockDisponible"/>).
        /// </summary>
        private async Task<FinalizarPedidoCarritoResultDTO> FinalizarConDetalleAsync(
            string compro,
            int nroCuenta,
            string Observ,
            string Titula,
            bool validarStockDisponible,
            bool? retiraXMostrador)
        {
            // Checks run in this order and the first failure wins: account, block, cart read,
            // credit limit, distinct-article cap, stock, then the save. Every failure returns a
            // DTO, and exceptions become a 500 result.
            try
            {
                var user = _contextAccessor.HttpContext?.User;
                var tipoUsuarioClaim = user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                // Overwrites the parameter, so everything below, including the catch's log, uses
                // the resolved account.
                nroCuenta = CuentaDelCarrito(nroCuenta, tipoUsuarioClaim, userIdClaim);
                if (nroCuenta <= 0)
                {
                    return ResultadoConError("No se ha especificado un número de cuenta válido.", StatusCodes.Status400BadRequest);
                }

                var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // ─── Chequeo de suspensión ANTES del SP ───
                // Un carrito ya poblado no debe poder firmarse si la cuenta quedó
                // bloqueada después de agregar artículos.
                if (!string.IsNullOrEmpty(alias))
                {
                    // The block check is skipped when Alias is missing; the cart read below still
                    // runs.
                    using var dbCheck = _sabioDbContextFactory.CreateDbContext(alias);
                    var (bloqueado, descripcion) =
                        await CuentasPedidosBloqueoHelper.VerificarCuentaAsync(
                            dbCheck, _sistemaConfigService, alias!, nroCuenta);
                    if (bloqueado)
                    {
                        // The helper's description becomes the user-facing error text.
                        return ResultadoConError(descripcion!, StatusCodes.Status400BadRequest);
                    }
                }

                // This read passes true, where the preview read passes false. Finalizing needs
                // Cabecera and Configuracion, so missing either is treated as a failed read.
                var carritoData = await _comprobantesNoContablesService.ObtenerComprobanteNoContableEnCarritoAsync(compro, nroCuenta, true);
                if (!carritoData.Success || carritoData.Cabecera is null || carritoData.Configuracion is null)
                {
                    return ResultadoConError(carritoData.Error?.ErrorTitle ?? "Error al obtener datos del carrito.", StatusCodes.Status400BadRequest);
                }

                // Enforced only when the document configuration asks for credit control. A null
                // LimiteCuentaSuperado counts as not exceeded.
                if (carritoData.Configuracion.ControlaLimiteCreditoCtaCte && carritoData.Cabecera.LimiteCuentaSuperado == true)
                {
                    return ResultadoConError($"Está superando el límite de crédito de {carritoData.Cabecera.LimiteCta}", StatusCodes.Status400BadRequest);
                }

                // Tope de artículos por comprobante. Cuenta los CODIGOS DISTINTOS —
                // el tope es de "líneas", no de unidades.
                var tope = await TopeDeArticulosAsync();
                // Codes are trimmed and compared case-insensitively, so "A1" and " a1 " count
                // once. Example: with a cap of 20 and 23 codes, the message asks to remove 3.
                var cantidadDeArticulos = carritoData.LineasArticulos
                    .Select(l => l.CodArt?.Trim())
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                // Exactly tope articles passes here, which matches the add-time check that refuses
                // only once the count has reached the cap.
                if (tope > 0 && cantidadDeArticulos > tope)
                {
                    return ResultadoConError(
                        $"Un pedido admite hasta {tope} artículos distintos y el carrito tiene {cantidadDeArticulos}. Sacá {cantidadDeArticulos - tope} para enviarlo.",
                        StatusCodes.Status400BadRequest);
                }

                // Validación de stock disponible
                var config = carritoData.Configuracion;
                var ajustes = new List<AjusteCantidadPorStockDTO>();
                // With validation on, shortfalls are trimmed instead of refused. With it off, any
                // shortfall refuses the whole order.
                if (validarStockDisponible)
                {
                    // Trimming writes to the tenant database, so it needs Alias; without it the
                    // result is 401.
                    if (string.IsNullOrEmpty(alias))
                    {
                        return ResultadoConError("No se pudo identificar la empresa. Por favor, inicie sesión nuevamente.", StatusCodes.Status401Unauthorized);
                    }

                    var (lineasAjustadas, mensajeError) = await AjustarCarritoSegunStockDisponibleAsync(alias!, nroCuenta, carritoData);
                    if (mensajeError is not null)
                    {
                        return ResultadoConError(mensajeError, StatusCodes.Status400BadRequest);
                    }
                    // The trims travel in the success result so the caller receives what was
                    // reduced.
                    ajustes = lineasAjustadas;
                }
                else
                {
                    // Stock is checked only when the document lowers stock or committed stock
                    // (sign "-") and its configuration does not turn stock control off.
                    var afectaStock = config.AfectaStock && config.SignoStock == "-";
                    var comprometeStock = config.ComprometeStock && config.SignoCompromisoStock == "-";
                    if (!config.SinCtrlStock && (afectaStock || comprometeStock))
                    {
                        // Lines of the same article are grouped so their quantities add up: two
                        // lines of 3 against 5 available total 6 and fail.
                        var articulosQueMueveStock = carritoData.LineasArticulos
                            .Where(l => l.Articulo.MueveStock && !string.IsNullOrEmpty(l.Articulo.CodigoArticulo))
                            .GroupBy(l => l.Articulo.CodigoArticulo);

                        foreach (var grupo in articulosQueMueveStock)
                        {
                            var articulo = grupo.First().Articulo;
                            var cantidadTotalEnCarrito = grupo.Sum(l => l.Cantidad);
                            // Compares against the StockDisponible that came with the cart read;
                            // no fresh stock query is made here.
                            if (articulo.StockDisponible < cantidadTotalEnCarrito)
                            {
                                return ResultadoConError($"No hay stock suficiente disponible para el artículo: {articulo.Descripcion} ({articulo.CodigoArticulo})", StatusCodes.Status400BadRequest);
                            }
                        }
                    }
                }

                // Política de entrega. Sólo cuando la pantalla manda la decisión
                // del mostrador; en el resto llega null.
                EntregaCarritoDTO? entrega =
                    retiraXMostrador.HasValue && !string.IsNullOrEmpty(alias)
                        ? await PoliticaDeEntregaAsync(alias!, nroCuenta, carritoData)
                        : null;

                // A delivery policy is built only when retiraXMostrador has a value and Alias
                // exists. The save receives false when no counter decision was sent.
                var (numint, errorMessage) = await _comprobantesNoContablesService.GrabarComprobanteNoContableDesdeCarritoAsync(
                    compro, nroCuenta, Observ, Titula,
                    entrega: entrega,
                    retiraXMostrador: retiraXMostrador ?? false);

                // A Numint of zero or below means the save failed, and the service's message is
                // used when present.
                if (numint <= 0)
                {
                    return ResultadoConError(errorMessage ?? "No se pudo grabar el comprobante.", StatusCodes.Status400BadRequest);
                }

                // Success carries the new document number and the list of trims, and Error is left
                // unset.
                return new FinalizarPedidoCarritoResultDTO
                {
                    Success = true,
                    Numint = numint,
                    Ajustes = ajustes,
                };
            }
            catch (Exception ex)
            {
                // If the failure came after account resolution, nroCuenta is already the resolved
                // account.
                MyLogger.logger.Error(ex, "Error inesperado al finalizar pedido del carrito para cuenta {NroCuenta}, comprobante {Compro}", nroCuenta, compro);
                return ResultadoConError("Ocurrió un error inesperado al procesar el pedido. Por favor, inténtelo nuevamente o contacte al soporte.", StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Builds failure results only; Numint and Ajustes keep whatever defaults the DTO gives
        /// them.
        /// </summary>
        private static FinalizarPedidoCarritoResultDTO ResultadoConError(string mensaje, int statusCode)
        {
            return new FinalizarPedidoCarritoResultDTO
            {
                Success = false,
                Error = new ErrorModelDTO
                {
                    StatusCode = statusCode,
                    ErrorTitle = mensaje,
                },
            };
        }

        /// <summary>
        /// Recorta el carrito a la cantidad disponible de cada artículo que mueve stock: deja un
        /// solo renglón con la cantidad que se puede grabar o quita el artículo si no queda nada.
        /// Si no queda ningún renglón en el pedido, devuelve un error.
        /// </summary>
        private async Task<(List<AjusteCantidadPorStockDTO> ajustes, string? error)> AjustarCarritoSegunStockDisponibleAsync(
            string alias,
            int nroCuenta,
            ComprobanteNoContableEnCarritoDTO carritoData)
        {
            // The first pass only computes trims from the cart DTO. The database is touched only
            // if something was trimmed and at least one line survives.
            var ajustes = new List<AjusteCantidadPorStockDTO>();
            var gruposPorArticulo = carritoData.LineasArticulos
                .Where(l => l.Articulo.MueveStock && !string.IsNullOrEmpty(l.Articulo.CodigoArticulo))
                .GroupBy(l => l.Articulo.CodigoArticulo!)
                .ToList();
            // Starts from all lines, including those that do not move stock; those always count as
            // surviving.
            var cantidadLineasOriginal = carritoData.LineasArticulos.Count;

            foreach (var grupo in gruposPorArticulo)
            {
                var articulo = grupo.First().Articulo;
                var cantidadSolicitada = (int)grupo.Sum(l => l.Cantidad);
                // Available stock is floored and clamped to the range 0 to int.MaxValue: 7.6 gives
                // 7 and -3 gives 0.
                var cantidadGrabada = (int)Math.Min(Math.Floor(Math.Max(0m, articulo.StockDisponible)), int.MaxValue);
                // Example: 10 requested and 7 available records a trim from 10 to 7. 4 requested
                // and 7 available records nothing.
                var cantidadFinal = Math.Min(cantidadSolicitada, cantidadGrabada);

                if (cantidadFinal < cantidadSolicitada)
                {
                    ajustes.Add(new AjusteCantidadPorStockDTO
                    {
                        CodigoArticulo = grupo.Key,
                        Descripcion = articulo.Descripcion ?? string.Empty,
                        CantidadSolicitada = cantidadSolicitada,
                        CantidadGrabada = cantidadFinal,
                    });
                    if (cantidadFinal <= 0)
                    {
                        // An article trimmed to zero removes all of its lines from the surviving
                        // count: 5 lines, one article with 2 lines at zero, leaves 3.
                        cantidadLineasOriginal -= grupo.Count();
                    }
                }
            }

            if (ajustes.Count == 0)
            {
                return (ajustes, null);
            }

            // If every line would vanish, nothing is written and the order is refused, while the
            // trims are still returned.
            if (cantidadLineasOriginal <= 0)
            {
                return (ajustes, "No hay stock disponible de los artículos del pedido. Revise el carrito e intente nuevamente.");
            }

            // Created without using; the finally block below disposes it on every exit.
            var db = _sabioDbContextFactory.CreateDbContext(alias);
            try
            {
                foreach (var ajuste in ajustes)
                {
                    var carritosDelArticulo = await db.Carrito
                        .Where(c => c.Cliente == nroCuenta && c.Codart == ajuste.CodigoArticulo)
                        .ToListAsync();

                    // A trimmed article that has no rows for this account is skipped.
                    if (carritosDelArticulo.Count == 0) continue;

                    if (ajuste.CantidadGrabada <= 0)
                    {
                        db.Carrito.RemoveRange(carritosDelArticulo);
                    }
                    else
                    {
                        // Several rows for one article collapse into the first row, which carries
                        // the granted quantity; the remaining rows are deleted.
                        var primerRenglon = carritosDelArticulo[0];
                        primerRenglon.Cantid = ajuste.CantidadGrabada;
                        primerRenglon.Fecha = DateTime.Now;
                        primerRenglon.Hora = DateTime.Now.TimeOfDay;
                        db.Carrito.Update(primerRenglon);
                        if (carritosDelArticulo.Count > 1)
                        {
                            db.Carrito.RemoveRange(carritosDelArticulo.Skip(1));
                        }
                    }
                }

                // All trims are saved in one call before the caller saves the document from the
                // reduced cart.
                await db.SaveChangesAsync();
                _enVivo.Avisar(alias, nroCuenta);
                return (ajustes, null);
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// Número de la cuenta cuyo carrito corresponde a la sesión, resuelto igual que en el
        /// resto de los métodos de acá: en modo cliente sale del token y en el resto se toma la
        /// del llamador.
        /// </summary>
        public int CuentaDeLaSesion(int nroCuenta)
        {
            // Public entry to CuentaDelCarrito, also used by ObtenerResumenAsync. It returns 0 for
            // a client token whose UserId is not a number.
            var user = _contextAccessor.HttpContext?.User;
            return CuentaDelCarrito(
                nroCuenta,
                user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value,
                user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value);
        }

        /// <summary>
        /// Devuelve el código de artículo y la cantidad de cada línea del carrito.
        /// </summary>
        public async Task<CarritoResumenDTO> ObtenerResumenAsync(int nroCuenta = 0)
        {
            var user = _contextAccessor.HttpContext?.User;
            var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return new CarritoResumenDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO { StatusCode = 401, ErrorTitle = "Unauthorized" }
                };

            // The resolved account must be positive, and on a client token nroCuenta cannot
            // override it.
            var clienteId = CuentaDeLaSesion(nroCuenta);
            if (clienteId <= 0)
                return new CarritoResumenDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO { StatusCode = 400, ErrorTitle = "No se ha especificado un número de cuenta válido." }
                };

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The inner join drops cart rows whose Codart has no matching article, so the
                // summary can list fewer lines than the table holds.
                var lineas = await (from c in db.Carrito.AsNoTracking()
                                    join a in db.Articulos.AsNoTracking() on c.Codart equals a.Codigo
                                    where c.Cliente == clienteId
                                    select new { c.Codart, c.Cantid })
                    .ToListAsync();

                // Cantid is cast to int, and a null Cantid is reported as 1.
                return new CarritoResumenDTO
                {
                    Lineas = [.. lineas.Select(f => new CarritoResumenLineaDTO
                    {
                        CodArt = f.Codart,
                        Cantidad = (int)(f.Cantid ?? 1),
                    })]
                };
            }
            catch (Exception ex)
            {
                // Read errors are logged and returned as a 500 result rather than thrown.
                MyLogger.logger.Error(ex, "Error al obtener el resumen del carrito de la cuenta {ClienteId}", clienteId);
                return new CarritoResumenDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO { StatusCode = 500, ErrorTitle = "No se pudo leer el carrito." }
                };
            }
        }

        /// <summary>
        /// Actualiza la cantidad de un producto en el carrito del usuario autenticado.
        /// </summary>
        public async Task<CarritoCambio> ActualizarProductoEnCarritoAsync(string codart, int cantidad, int nroCuenta = 0)
        {
            // Sets the quantity to cantidad instead of adding to it. Zero is accepted and leaves
            // the row in place with zero units.
            try
            {
                var user = _contextAccessor.HttpContext?.User;
                var alias = user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var tipoUsuarioClaim = user?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo obtener el alias del usuario.");
                    return CarritoCambio.Fallo;
                }

                // La cuenta sale del token (ver `CuentaDelCarrito`).
                int? clienteId = CuentaDelCarrito(nroCuenta, tipoUsuarioClaim, userIdClaim);
                if (clienteId <= 0)
                {
                    MyLogger.logger.Error("No se ha especificado un número de cuenta válido.");
                    return CarritoCambio.Fallo;
                }

                // Negative targets are refused outright, since there is no running total to
                // combine with as in the add method.
                if (cantidad < 0)
                {
                    MyLogger.logger.Error("La cantidad del artículo {Codart} no puede ser negativa.", codart);
                    return CarritoCambio.Fallo;
                }

                // ─── Chequeos previos: cuenta bloqueada; tope sólo si el artículo es
                // nuevo en el carrito; stock visible sólo si la cantidad sube. ───
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // The same block check as adding, so a blocked account cannot change quantities,
                // not even downwards.
                var (bloqueado, _) = await CuentasPedidosBloqueoHelper.VerificarCuentaAsync(db, _sistemaConfigService, alias!, clienteId!.Value);
                if (bloqueado)
                {
                    MyLogger.logger.Warning(
                        "ActualizarProductoEnCarritoAsync: cuenta {ClienteId} bloqueada por TIPCTABLOQ",
                        clienteId);
                    return CarritoCambio.Fallo;
                }

                var idsession = clienteId.ToString();
                var item = await db.Carrito
                    .FirstOrDefaultAsync(c => c.Cliente == clienteId && c.Codart == codart);

                string motivo;
                // As when adding, the cap applies only to an article that has no row yet.
                if (item is null && (motivo = await MotivoTopeAlSumarAsync(db, clienteId.Value)) is not null)
                {
                    return new(false, motivo);
                }
                string sinStock;
                // Stock is checked only if the target exceeds the current quantity. With 5 in the
                // cart, a target of 3 skips the check and 8 runs it; a new article counts as 0, so
                // any positive target is checked.
                if ((decimal)cantidad > (item?.Cantid ?? 0)
                    && (sinStock = await MotivoSinStockOcultoAsync(db, alias!, clienteId.Value, codart)) is not null)
                {
                    return new(false, sinStock);
                }

                if (item != null)
                {
                    // Overwrites the quantity with the target rather than adding to it.
                    item.Cantid = cantidad;
                    item.Fecha = DateTime.Now;
                    item.Hora = DateTime.Now.TimeOfDay;
                    db.Carrito.Update(item);
                }
                else
                {
                    var registro = new CarritoModel
                    {
                        Cliente = clienteId.Value,
                        Idsession = idsession,
                        Codart = codart,
                        Cantid = cantidad,
                        Fecha = DateTime.Now,
                        Hora = DateTime.Now.TimeOfDay
                    };
                    await db.Carrito.AddAsync(registro);
                }

                await db.SaveChangesAsync();
                _enVivo.Avisar(alias!, clienteId.Value);

                // The event is CANTIDAD for an existing line and AGREGA for a new one, with the
                // absolute target as Cantidad.
                _tienda.Registrar(_contextAccessor.HttpContext, new TiendaEventoNuevo(
                    item != null ? "CANTIDAD" : "AGREGA",
                    clienteId.Value,
                    Codart: codart,
                    Cantidad: cantidad));

                return CarritoCambio.Hecho;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al actualizar producto en el carrito");
            }
            // Reached only after an exception was caught and logged.
            return CarritoCambio.Fallo;
        }
        #endregion
    }
}
