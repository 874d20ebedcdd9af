using SabioAPI.Services.Domain;
using Comunes.Models.Menu;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using SabioAPI.Interfaces;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.Tools;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Arma el pedido de grabación a partir del snapshot del borrador, con lo que el
/// sistema ya calculó desde su formulario.
/// </summary>
/// <remarks>
/// Esta clase arma el pedido pero no lo manda: si algo del borrador no se puede
/// grabar desde acá, devuelve el motivo para revisarlo.
/// </remarks>
public sealed class PedidoDesdeBorradorVenComService : ServiceErrorBase, IPedidoDesdeBorradorVenComService
{
    private readonly IHttpContextAccessor contexto;
    private readonly IVenComService venComService;
    private readonly IComprobantesNoContablesService noContablesService;
    private readonly IComprobantesPantallaGuard pantallaGuard;
    private readonly ISistemaConfigService sistemaConfigService;
    private readonly IPercepcionesService percepcionesService;
    private readonly IClavesAutorizacionService clavesService;
    private readonly ICobrosPagosService cobrosPagosService;

    public PedidoDesdeBorradorVenComService(
        IHttpContextAccessor httpContextAccessor,
        IVenComService venCom,
        IComprobantesNoContablesService noContables,
        IComprobantesPantallaGuard guard,
        ISistemaConfigService sistemaConfig,
        IPercepcionesService percepciones,
        IClavesAutorizacionService claves,
        ICobrosPagosService cobrosPagos)
    {
        contexto = httpContextAccessor;
        venComService = venCom;
        noContablesService = noContables;
        pantallaGuard = guard;
        sistemaConfigService = sistemaConfig;
        percepcionesService = percepciones;
        clavesService = claves;
        cobrosPagosService = cobrosPagos;
    }

    public async Task<PedidoDesdeBorradorVenCom> ArmarAsync(
        VenComDraftSnapshot borrador,
        string? nombreCuenta,
        IReadOnlyDictionary<string, string>? clavesAutorizacion)
    {
        // --- 1. El borrador: comprobante, cuenta y renglones ----------------
        string codigo = (borrador.CodigoComprobante ?? string.Empty).Trim();
        if (codigo.Length == 0)
            return Revisar("El borrador no dice qué comprobante es. Pedile a Selrovik que lo arme de nuevo.");

        int cuenta = borrador.CuentaSeleccionada;
        if (cuenta <= 0)
            return Revisar("El borrador no tiene el proveedor identificado. Decile a Selrovik cuál es para que lo complete.");

        List<LineaCarritoConArticuloDTO> lineas = borrador.Lineas ?? new List<LineaCarritoConArticuloDTO>();
        if (lineas.Count == 0 || lineas.Any(l => string.IsNullOrWhiteSpace(l.Articulo?.CodigoArticulo)))
            return Revisar("El borrador no tiene renglones para grabar, o alguno quedó sin artículo. Pedile a Selrovik que lo arme de nuevo.");

        string? avisoGrabacion = await pantallaGuard.ValidarGrabacionAsync(PantallaComprobante.VenCom, codigo);
        if (avisoGrabacion is not null)
            return Revisar(avisoGrabacion);

        // --- 2. El menú: el nodo del caso de uso trae el talonario y el prefijo de la observación ----------
        List<Nodo> nodos = await sistemaConfigService.LoadNodosAsync(false);
        // The menu node is matched by the last three characters of its code against the document
        // code, compared ignoring case, so a document code longer than three characters never
        // matches.
        Nodo? nodo = nodos.FirstOrDefault(n =>
            n.EsNodo && EsFormulaVenCom(n.Formul) &&
            string.Equals(CodigoDelCasoDeUso(n.Codigo), codigo, StringComparison.OrdinalIgnoreCase));
        if (nodo is null)
            return Revisar($"No encontré en tu menú el caso de uso de {codigo}, y sin él no sé con qué talonario ni observación se graba. Pedile al administrador que lo revise.");

        Dictionary<string, string> parame = LeerParame(nodo.Parame);
        string preFixObserv = parame.GetValueOrDefault("PreFixObserv") ?? string.Empty;
        string nroTalonario = parame.GetValueOrDefault("NroTalonario") ?? string.Empty;

        // --- 3. Configuración del comprobante --------------------------------
        ComprobanteConfigDTO config = await venComService.GetConfigAsync(codigo);
        if (!config.EsCompras)
            return Revisar($"{codigo} no es un comprobante de compras: desde acá sólo se graban facturas de compra.");

        // --- 4. La cuenta: existe y no está deshabilitada -------------------
        NoConCuentaInfoDTO? info = await noContablesService.ObtenerCuentaInfoNoConAsync(cuenta);
        if (info is null)
            return Revisar($"No se pudieron leer los datos de la cuenta {cuenta}. Probá de nuevo en un rato.");
        if (info.Deshabilitada)
        {
            string causa = string.IsNullOrWhiteSpace(info.CausaDeshabilitada) ? string.Empty : $" ({info.CausaDeshabilitada.Trim()})";
            return Revisar($"La cuenta está deshabilitada{causa}: no se le pueden hacer comprobantes. Habilitala en la ficha de la cuenta o pedile a Selrovik que use otra.");
        }

        // --- 5. Las opciones de la factura ----------------------------------
        short vendedor = borrador.VendedorSeleccionado;
        short lista = borrador.ListaSeleccionada > 0 ? borrador.ListaSeleccionada : (short)1;
        short moneda = borrador.MonedaSeleccionada > 0 ? borrador.MonedaSeleccionada : (short)1;
        short deposito = borrador.DepositoSeleccionado > 0 ? borrador.DepositoSeleccionado : DepositoPorDefecto(config);
        // An unset date (DateTime default) is taken as now.
        DateTime fecha = borrador.Fecha == default ? DateTime.Now : borrador.Fecha;
        decimal tasa = moneda <= 1 ? 1m : borrador.Tasa;
        short formaPago = borrador.Forpag is 1 or 2 ? borrador.Forpag : FormaPagoPorDefecto(config);
        decimal pordes = borrador.Pordes;
        // When there is no general cost centre, the fallback is 1; otherwise it is 0.
        short cencos = borrador.Cencos > 0 ? borrador.Cencos : (short)(!config.CenCosGral ? 1 : 0);
        string obsolmedornes = borrador.Obsolmedornes ?? string.Empty;
        // A value given in the draft overrides the account's own IVA setting, including false.
        bool discriminaIva = borrador.DiscriminaIva ?? info.DiscriminaIva;

        // Lo que desde acá todavía no se graba: otro titular, seriales o lotes, y
        // los comprobantes que sólo se cargan desde un origen por regla.
        if (borrador.Titular > 0 && borrador.Titular != cuenta)
            return Revisar("El borrador factura a un titular distinto de la cuenta, y eso no se puede grabar desde acá todavía.");

        if (borrador.Seriales is { Count: > 0 })
            return Revisar("El borrador trae números de serie o lotes, y eso no se puede grabar desde acá todavía.");

        if (config.NoCargarAManoSiTieneReglaDeOtro && HayReglasAVerificar(config.ReglasComprobantes, codigo))
            return Revisar("Este comprobante no permite carga a mano: tiene que hacerse desde un comprobante origen por regla.");

        // --- 6. Talonario: el sugerido si está entre los habilitados; si no, el primero ---------
        TalonariosVenComResponse talonarios = await venComService.ObtenerTalonariosAsync(codigo, cuenta, 0);
        // The suggested book is used only when it appears among the enabled ones; otherwise the
        // first enabled one is used, and 0 when the list is empty. A 0 here lets the header fall
        // back to the menu's NroTalonario.
        short talonarioElegido = talonarios.Talonarios.Any(t => t.Numero == talonarios.TalonarioSugerido)
            ? talonarios.TalonarioSugerido
            : (short)(talonarios.Talonarios.FirstOrDefault()?.Numero ?? 0);
        // An empty book list is only blocking when the number is not typed in by hand; with a
        // hand-typed number the request goes ahead with book 0 or the menu's book.
        if (talonarios.Talonarios.Count == 0 && !config.EsTipnumIngresado)
        {
            string letraNecesaria = string.IsNullOrWhiteSpace(talonarios.Letra) ? "que corresponde a la cuenta" : talonarios.Letra;
            return Revisar($"No hay talonario con letra {letraNecesaria} habilitado para {codigo}. Pedí que lo asignen al comprobante (Talonarios del comprobante) o revisá la condición de IVA de la cuenta.");
        }

        // Si el borrador viene de la IA y trae la letra, se respeta.
        string letra = borrador.OrigenIa && !string.IsNullOrWhiteSpace(borrador.Letra)
            ? borrador.Letra
            : talonarios.Letra ?? string.Empty;

        if (config.ObsolmedornesObligatorias && string.IsNullOrWhiteSpace(obsolmedornes))
            return Revisar("La observación es obligatoria en este comprobante y el borrador no la trae. Decile a Selrovik qué observación ponerle.");

        // This check runs after FormaPagoPorDefecto, so a draft with no valid payment form can
        // still be stopped here when the document's default is cash (1).
        if (formaPago == 1)
            return Revisar("La factura quedó como contado, y el contado pide los medios de pago: desde acá sólo se graba en cuenta corriente.");

        // A rate of exactly 1 in a foreign currency is treated as missing, since it is the same
        // value used for the local currency; tasa above was already forced to 1 only for moneda 1
        // or below.
        if (moneda > 1 && (borrador.Tasa <= 0m || borrador.Tasa == 1m))
            return Revisar("La factura está en moneda extranjera y el borrador no trae la cotización. Decile a Selrovik la cotización para que la complete.");

        // --- 7. Cuenta imputable por renglón: la del artículo o, si no es
        //        imputable, la que calcula el servicio de venta --------------
        List<string> cuentasContables = new(lineas.Count);
        foreach (LineaCarritoConArticuloDTO linea in lineas)
        {
            string? cuentaContable = await CuentaImputableAsync(linea, codigo, cuenta, lista, deposito, moneda, fecha);
            if (cuentaContable is null)
                return Revisar($"{linea.CodArt} no tiene cuenta contable imputable. Decile a Selrovik a qué cuenta va ese renglón.");
            cuentasContables.Add(cuentaContable);
        }

        // --- 8. NoDuplicarArticulos: no admite dos renglones con el mismo artículo ----------
        if (config.NoDuplicarArticulos)
        {
            // Duplicates are detected by the trimmed article code ignoring case, so "ABC" and "
            // abc" count as the same article.
            string? repetido = lineas
                .GroupBy(l => (l.Articulo.CodigoArticulo ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1)?.Key;
            if (repetido is not null)
                return Revisar($"El código {repetido} está repetido y este comprobante no admite artículos duplicados. Pedile a Selrovik que lo deje en un solo renglón.");
        }

        // --- 9. El aviso por comprobante vencido, con su clave de autorización --------
        ConfirmacionRequeridaDTO? confirmacion = await ControlarVencidosAsync(config, info, cuenta, nombreCuenta, clavesAutorizacion);
        if (confirmacion is not null)
            return new PedidoDesdeBorradorVenCom { Confirmacion = confirmacion };

        // --- 10. Percepciones de IIBB por cuenta -------------
        List<PercepcionCuentaDTO>? percepIibbPorCuenta = await PercepcionesIibbPorCuentaAsync(
            config, codigo, cuenta, fecha, pordes, tasa, discriminaIva, lineas);

        // --- 11. Turno de la caja por defecto entre las que habilita el comprobante -------
        int turnoCaja = await TurnoDeLaCajaPorDefectoAsync(config);

        // --- 12. El pedido ----------
        bool centroCostoPorRenglon = config.MuestraCentroCosto && !config.CenCosGral;
        // Orden starts at 1 and follows the order of the draft lines; cuentasContables was filled
        // in the same order, so index i lines up with each line.
        List<GrabarVenComLineaDTO> lineasGrabacion = lineas.Select((l, i) => new GrabarVenComLineaDTO
        {
            Orden = (short)(i + 1),
            Codart = l.Articulo.CodigoArticulo,
            Descri = l.Articulo.Descripcion,
            Cantid = l.Cantidad,
            Preuni = l.Articulo.PrecioUnitario,
            Iva = l.Articulo.PorcentajeIVA,
            Descue = l.Articulo.Descuento,
            Strdes = l.Articulo.StringDescuentos,
            Lispre = l.Articulo.ListaPreciosUsada > 0 ? l.Articulo.ListaPreciosUsada : lista,
            Cosrep = l.Articulo.CostoReposicion,
            Impint = l.Articulo.MontoImpInt,
            Cencos = centroCostoPorRenglon ? l.Articulo.CentroCosto : cencos,
            Ubicar = l.Articulo.Ubicacion > 0 ? l.Articulo.Ubicacion : (short)1,
            Presen = l.Presen,
            Unipre = l.Presen != 0m ? l.UnidadesPorBulto : 0m,
            NoImprime = l.NoImprime,
            DiscriminaIva = discriminaIva,
            MueveStock = l.Articulo.MueveStock,
            NumintOrigen = l.NumintOrigen,
            CtrAsi = l.CtrAsiOrigen,
            CtrReg = l.CtrRegOrigen,
            Cuenta = cuentasContables[i],
            Hijos = HijosParaGrabar(l, config.SolapaHijos),
        }).ToList();

        GrabarVenComRequest request = new() { CodigoComprobante = codigo };
        request.Cabecera = new GrabarVenComCabeceraDTO
        {
            Cuenta = cuenta,
            Fecha = fecha,
            Fecven = borrador.FecVenc ?? FechaVencimientoPorDefecto(config, fecha),
            Moneda = moneda,
            Tasa = tasa,
            Lispre = lista,
            Vendedor = vendedor,
            Deposito = deposito,
            Cencos = cencos,
            Forpag = formaPago,
            // El prefijo del menú va antes de la observación, separado por un espacio.
            Obsolmedorn = string.IsNullOrWhiteSpace(preFixObserv) ? obsolmedornes : $"{preFixObserv.TrimEnd()} {obsolmedornes}".Trim(),
            // Sólo si el comprobante lleva número de despacho y el borrador lo trae.
            Nrodes = config.ConNroDespacho && !string.IsNullOrWhiteSpace(borrador.NroDespacho) ? borrador.NroDespacho.Trim() : null,
            Talonario = talonarioElegido > 0 ? talonarioElegido : (short.TryParse(nroTalonario, out short tal) ? tal : (short)0),
            TalonarioLetra = string.IsNullOrWhiteSpace(letra) ? null : letra,
            NroComprobanteManual = string.IsNullOrWhiteSpace(borrador.NroComprobanteManual) ? null : borrador.NroComprobanteManual.Trim(),
            TurnoCaja = turnoCaja,
            Pordes = pordes,
            // Strdes sólo cuando hay descuento general.
            Strdes = pordes > 0m ? pordes.ToString("0.##") : null,
            PercepcionesIibbPorCuenta = percepIibbPorCuenta,
        };
        request.Lineas = lineasGrabacion;
        // Aplicaciones del borrador, tal cual. Lista vacía = sin aplicaciones.
        request.Aplicaciones = borrador.Aplicaciones ?? new List<VenComAplicacionDTO>();

        return new PedidoDesdeBorradorVenCom { Pedido = request };
    }

    private static PedidoDesdeBorradorVenCom Revisar(string motivo) =>
        new PedidoDesdeBorradorVenCom { Motivo = motivo };

    /// <summary>
    /// Percepciones de IIBB por cuenta: sólo si el comprobante lleva percepciones y el
    /// cálculo dice que se editan por grilla.
    /// </summary>
    private async Task<List<PercepcionCuentaDTO>?> PercepcionesIibbPorCuentaAsync(
        ComprobanteConfigDTO config,
        string codigo,
        int cuenta,
        DateTime fecha,
        decimal pordes,
        decimal tasa,
        bool discriminaIva,
        List<LineaCarritoConArticuloDTO> lineas)
    {
        bool llevaPercepciones = config.LlevaPercepciones || config.CalculaPercepIVA || config.CalculaPercepIIBB
            || config.CalculaPercepMunicipal || config.CalculaPercepIIBBNLP;
        if (!llevaPercepciones)
            return null;

        var req = new CalcularPercepcionesRequest
        {
            CodigoComprobante = codigo,
            Cuenta = cuenta,
            Fecha = fecha,
            PordesGeneral = pordes,
            Tasa = tasa,
            EsCompras = config.EsCompras,
            NoDiscriminaIva = !discriminaIva,
            Lineas = lineas.Select(l => new CalcularPercepcionesLineaDTO
            {
                CodArt = l.CodArt,
                Cantidad = l.CantidadMovStock ?? l.Cantidad,
                Iva = l.Articulo.PorcentajeIVA,
                MontoNeto = l.Articulo.MontoNeto
            }).ToList()
        };
        CalcularPercepcionesResponse? calc = await percepcionesService.CalcularAsync(req);
        // An empty list, not null, signals that perceptions are edited through the grid; null
        // means the header carries no per-account perceptions at all, including when the
        // calculation returns nothing.
        return calc?.EditaPerIbr == true && calc.ConGrilla ? new List<PercepcionCuentaDTO>() : null;
    }

    /// <summary>
    /// Aviso por comprobante vencido, con su clave de autorización "AVISFECVEN". Si la
    /// clave viene y es válida, se sigue; si no, se pide confirmación.
    /// </summary>
    private async Task<ConfirmacionRequeridaDTO?> ControlarVencidosAsync(
        ComprobanteConfigDTO config,
        NoConCuentaInfoDTO info,
        int cuenta,
        string? nombreCuenta,
        IReadOnlyDictionary<string, string>? clavesAutorizacion)
    {
        const string codigoAutorizacion = "AVISFECVEN";
        // The warning applies only when all three hold: warnings are on, the oldest overdue days
        // strictly exceed the threshold, and a key is required. Equal to the threshold does not
        // warn, so with a threshold of 30, 30 days passes and 31 asks.
        if (!config.AvisaDeFacturasVencidas || info.MaxDiasVencidos <= config.DiasAvisoVencimiento || !config.RequiereClaveAvisoVencimiento)
            return null;

        string nombre = string.IsNullOrWhiteSpace(nombreCuenta) ? $"la cuenta {cuenta}" : nombreCuenta.Trim();
        var confirmacion = new ConfirmacionRequeridaDTO
        {
            Codigo = codigoAutorizacion,
            Titulo = "Comprobantes vencidos",
            Mensaje = $"Ojo: {nombre} tiene un comprobante vencido hace {info.MaxDiasVencidos} días (el aviso es a partir de {config.DiasAvisoVencimiento})." +
                      $"\n\nPara seguir con esta cuenta hace falta la clave de autorización ({codigoAutorizacion}).",
            ParametroClave = codigoAutorizacion
        };

        // The key lookup ignores case. When no entry matches, FirstOrDefault returns a default
        // pair whose Value is null, and that null is what triggers the plain request for
        // confirmation.
        string? clave = clavesAutorizacion?.FirstOrDefault(k => string.Equals(k.Key, codigoAutorizacion, StringComparison.OrdinalIgnoreCase)).Value;
        if (clave is null)
            return confirmacion;

        string alias = ApiUseCaseAuthorization.GetAliasFromClaims(contexto.HttpContext) ?? string.Empty;
        ResultadoClave resultado = await clavesService.ValidarAsync(alias, codigoAutorizacion, clave);
        if (resultado.Valida)
            return null;

        // An invalid key returns the same confirmation with the validator's message attached, so
        // the caller can show why the key failed.
        confirmacion.ErrorClave = resultado.Mensaje;
        return confirmacion;
    }

    /// <summary>
    /// La cuenta contable del artículo si es imputable; si no, la que devuelve
    /// CalcularArticuloAsync, siempre que la consulta responda y sea imputable.
    /// </summary>
    private async Task<string?> CuentaImputableAsync(LineaCarritoConArticuloDTO linea, string codigo, int cuenta, short lista, short deposito, short moneda, DateTime fecha)
    {
        if (EsCuentaImputable(linea.Articulo.CuentaContable))
            return linea.Articulo.CuentaContable.Trim();

        CalcularArticuloResponse? calc = await venComService.CalcularArticuloAsync(new CalcularArticuloRequest
        {
            CodigoComprobante = codigo,
            NroCliente = cuenta,
            CodigoArticulo = linea.Articulo.CodigoArticulo,
            Cantidad = linea.Cantidad == 0m ? 1m : linea.Cantidad,
            NroLista = lista,
            NroDeposito = deposito,
            NroMoneda = moneda,
            Fecha = fecha
        });
        // The account from the calculation is used only when the call succeeded, returned an
        // article, and the account passes the same imputable test; otherwise null stops the whole
        // build.
        return calc?.Success == true && calc.Articulo is not null && EsCuentaImputable(calc.Articulo.CuentaContable)
            ? calc.Articulo.CuentaContable.Trim()
            : null;
    }

    /// <summary>
    /// Imputable es una cuenta de 12 caracteres que no termina en "0000".
    /// </summary>
    private static bool EsCuentaImputable(string? cuentaContable)
    {
        string? cuenta = cuentaContable?.Trim();
        // For example, "110101010001" is imputable, while "110101010000" (ends in 0000) and "1101"
        // (wrong length) are not. The check runs after trimming, so surrounding spaces do not
        // count toward the 12.
        return !string.IsNullOrEmpty(cuenta) && cuenta.Length == 12 && !cuenta.EndsWith("0000", StringComparison.Ordinal);
    }

    /// <summary>
    /// El caso de uso que quedó en el nodo puede ser <c>VenCom</c> o <c>frmVenCom</c>.
    /// </summary>
    private static bool EsFormulaVenCom(string? formul) =>
        string.Equals(formul, "VenCom", StringComparison.OrdinalIgnoreCase)
        || string.Equals(formul, "frmVenCom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Los últimos tres caracteres del código del nodo, o el código entero si es más corto.
    /// </summary>
    private static string CodigoDelCasoDeUso(string? codigoCasoDeUso)
    {
        if (string.IsNullOrWhiteSpace(codigoCasoDeUso))
            return string.Empty;

        string codigo = codigoCasoDeUso.Trim();
        return codigo.Length < 3
            ? codigo.ToUpperInvariant()
            : codigo[^3..].Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Lee los pares "nombre=valor" del parámetro del nodo, separados por '|' y ','.
    /// Los nombres con prefijo ("Prefijo.Campo") se aplican después de los que van sin
    /// prefijo; los pares sin "<c>=</c>" se saltean.
    /// </summary>
    private static Dictionary<string, string> LeerParame(string? parame)
    {
        List<KeyValuePair<string, string>> sinRama = new();
        List<KeyValuePair<string, string>> conRama = new();
        foreach (string grupo in (parame ?? string.Empty).Split('|'))
        foreach (string par in grupo.Split(','))
        {
            // The split is limited to two parts, so a value that itself contains '=' is kept
            // intact after the first '='.
            string[] partes = par.Split('=', 2);
            if (partes.Length != 2)
                continue;

            string nombre = partes[0].Trim();
            string valor = partes[1].Trim();
            // Only names with exactly one dot count as prefixed; a name with two or more dots is
            // kept whole as an unprefixed key.
            string[] solapaYCampo = nombre.Contains('.') ? nombre.Split('.') : Array.Empty<string>();
            if (solapaYCampo.Length == 2)
                conRama.Add(new KeyValuePair<string, string>(solapaYCampo[1].Trim(), valor));
            else
                sinRama.Add(new KeyValuePair<string, string>(nombre, valor));
        }

        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Unprefixed pairs are written first and prefixed ones afterwards, so a "Prefix.Field"
        // value overwrites a plain "Field" with the same name; within each group the last pair
        // seen wins. For example, "NroTalonario=3|Sol.NroTalonario=5" yields 5.
        foreach ((string campo, string valor) in sinRama.Concat(conRama))
            resultado[campo] = valor;
        return resultado;
    }

    /// <summary>
    /// El depósito por defecto del comprobante y, si no, el del usuario.
    /// </summary>
    private static short DepositoPorDefecto(ComprobanteConfigDTO config)
    {
        // The document default outranks the user's deposit; when neither is positive, deposit 1 is
        // used.
        return config.DepositoXDef > 0 ? (short)config.DepositoXDef : (config.DepositoUsuario > 0 ? config.DepositoUsuario : (short)1);
    }

    /// <summary>
    /// Forma de pago por defecto: la del comprobante si es 1 (contado) o 2 (cuenta
    /// corriente); si no, la por defecto del comprobante, condicionada igual; si no, 2.
    /// </summary>
    private static short FormaPagoPorDefecto(ComprobanteConfigDTO config)
    {
        // Both the document's payment form and its default are accepted only as 1 or 2; any other
        // value ends in 2 (current account).
        return config.Forpag is 1 or 2
            ? config.Forpag
            : (config.ForPagXDef is 1 or 2 ? (short)config.ForPagXDef : (short)2);
    }

    /// <summary>
    /// Si el comprobante fija los días de vencimiento y no los toma de un campo, la
    /// factura vence esos días después de la emisión.
    /// </summary>
    private static DateTime FechaVencimientoPorDefecto(ComprobanteConfigDTO config, DateTime fecha)
    {
        // When DiasVenceCampo is set, the days come from a field rather than the config, so the
        // due date falls back to the issue date. For example, issue date Mar 1 with DiasVence 30
        // gives Mar 31.
        return config.DiasVence != 0 && config.DiasVenceCampo == 0 ? fecha.AddDays(config.DiasVence) : fecha;
    }

    /// <summary>
    /// Una regla que cruza ("-&gt;") hacia este comprobante (por sus tres primeros
    /// caracteres) indica que se carga desde un comprobante origen.
    /// </summary>
    private static bool HayReglasAVerificar(string? reglas, string codigo)
    {
        string clave = codigo.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(reglas) || clave.Length < 3)
            return false;

        // Only the first three characters of the document code are searched for after "->"; a code
        // shorter than three never counts as having a rule.
        if (clave.Length > 3)
            clave = clave[..3];

        return reglas.Contains("->" + clave, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sólo con la solapa de hijos un artículo compuesto lleva su lista de componentes;
    /// fuera de eso no se manda ningún hijo.
    /// </summary>
    private static List<GrabarHijoComposicionDTO>? HijosParaGrabar(LineaCarritoConArticuloDTO linea, bool solapaHijos)
    {
        if (!solapaHijos || !linea.Articulo.EsComposicion)
            return null;

        return (linea.Articulo.Componentes ?? new List<ComponenteArticuloDTO>())
            .Where(c => !string.IsNullOrWhiteSpace(c.CodigoArticulo))
            .Select(c => new GrabarHijoComposicionDTO
            {
                Codart = c.CodigoArticulo.Trim(),
                Descri = c.Descripcion,
                Cantidad = c.Cantidad,
                Precio = c.Precio,
            })
            .ToList();
    }

    /// <summary>
    /// Turno de la caja: entre las cajas habilitadas para el comprobante, la caja por
    /// defecto si está; si no, la primera. 0 si no hay ninguna.
    /// </summary>
    private async Task<int> TurnoDeLaCajaPorDefectoAsync(ComprobanteConfigDTO config)
    {
        List<CajaOpcionDTO> cajas = ComprobanteCobPagGrabacionValidacion.FiltrarCajasHabilitadas(
            await cobrosPagosService.ObtenerCajasAsync(), c => c.Numero, config.CajasHabiliStr);
        if (cajas.Count == 0)
            return 0;

        CajaOpcionDTO? elegida = config.CajaXDefecto > 0
            ? cajas.FirstOrDefault(c => c.Numero == config.CajaXDefecto)
            : null;
        // The default register is used only when it is among the enabled registers; otherwise the
        // first enabled one. What is returned is that register's open-shift movement number, not
        // the register number.
        return (elegida ?? cajas[0]).NromovTurnoAbierto;
    }
}
