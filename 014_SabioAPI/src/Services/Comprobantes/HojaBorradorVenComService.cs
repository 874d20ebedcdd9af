/*
 * Builds an editable sheet for an invoice-loading draft, applies one change at a time to that
 * draft, and rebuilds the sheet with recalculated amounts. ArmarAsync reads the comprobante
 * configuration and decides whether the sheet is read-only. It then loads the option lists once
 * and produces header fields, one row per draft line with its net and VAT, the totals and, when
 * editable, a motive from the order builder. CambiarAsync first rebuilds the sheet and checks the
 * request against it: read-only state, version, row index, field presence, editability and
 * required value. It then hands the change to the remove, add, header or row handling, which all
 * mutate factura.Draft in place. Only on success does it bump VersionHoja and return a freshly
 * built sheet. BuscarAsync serves the article and account search links that the sheet embeds, so
 * the caller's CargaFacturaPreviewDTO is the state shared by every call.
 */
using SabioAPI.Services.Domain;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.Calculators;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Productos;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Hoja editable del borrador de carga de factura: arma los campos, aplica los cambios y recalcula los importes.
/// </summary>
public sealed class HojaBorradorVenComService : ServiceErrorBase, IHojaBorradorVenComService
{
    /// <summary>
    /// Search route placed on every row's accounting-account field instead of the sheet's own
    /// search link. It asks for imputable accounts, 30 per page, and the search text goes after
    /// filtro=.
    /// </summary>
    private const string RutaCuentasContables = "contabilidad/plancuentas/consultar?soloImputables=true&registrosPorPagina=30&filtro=";

    /// <summary>
    /// Used only to read the alias from the current request's claims when the option lists are
    /// loaded.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Source of the comprobante configuration, which nearly every method fetches again by code,
    /// and of the article price calculation.
    /// </summary>
    private readonly IVenComService _venCom;
    private readonly IComprobantesNoContablesService _noContables;
    /// <summary>
    /// Gives the read-only reason for the sheet and the block reason for an account; a null answer
    /// means allowed.
    /// </summary>
    private readonly IComprobantesPantallaGuard _guard;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IListasPreciosComprobanteService _listasPrecios;
    private readonly IPlanCuentasService _planCuentas;
    /// <summary>
    /// Asked for a motive only while the sheet is editable.
    /// </summary>
    private readonly IPedidoDesdeBorradorVenComService _armador;
    private readonly IBuscadorArticulosComprobanteService _buscadorArticulos;
    private readonly ICuentasService _cuentas;

    /// <summary>
    /// Only stores the dependencies; no service is called until a method runs.
    /// </summary>
    public HojaBorradorVenComService(IHttpContextAccessor httpContextAccessor, IVenComService venCom, IComprobantesNoContablesService noContables, IComprobantesPantallaGuard guard,
        ISistemaConfigService sistemaConfig, IListasPreciosComprobanteService listasPrecios, IPlanCuentasService planCuentas, IPedidoDesdeBorradorVenComService armador,
        IBuscadorArticulosComprobanteService buscadorArticulos, ICuentasService cuentas)
    {
        _httpContextAccessor = httpContextAccessor;
        _venCom = venCom;
        _noContables = noContables;
        _guard = guard;
        _sistemaConfig = sistemaConfig;
        _listasPrecios = listasPrecios;
        _planCuentas = planCuentas;
        _armador = armador;
        _buscadorArticulos = buscadorArticulos;
        _cuentas = cuentas;
    }

    /// <summary>
    /// Clave que identifica el borrador de la hoja: comprobante, cuenta y número.
    /// </summary>
    public static string ClaveDe(CargaFacturaPreviewDTO p)
        => p.DraftRemito is null
            ? $"{(p.Draft?.CodigoComprobante ?? string.Empty).Trim().ToUpperInvariant()}|{p.Draft?.CuentaSeleccionada ?? 0}|{(p.Draft?.NroComprobanteManual ?? string.Empty).Trim()}"
            : $"{(p.DraftRemito.CodigoComprobante ?? string.Empty).Trim().ToUpperInvariant()}|{p.DraftRemito.CuentaSeleccionada}|{(p.Lectura?.NroComprobanteManual ?? string.Empty).Trim()}";

    /// <summary>
    /// Reads factura.Draft and never changes it, so CambiarAsync can call it before and after a
    /// change. factura.Draft and factura.Lectura must be non-null because they are dereferenced
    /// without checks. Header fields appear in the order of the Add calls below.
    /// </summary>
    public async Task<CargaFacturaHojaDTO> ArmarAsync(string idPropuesta, CargaFacturaPreviewDTO factura)
    {
        // The same draft object that CambiarAsync later mutates, not a copy made here.
        VenComDraftSnapshot borrador = factura.Draft;
        ComprobanteConfigDTO config = await _venCom.GetConfigAsync(borrador.CodigoComprobante);
        // A saved invoice is always read-only with a fixed message. Otherwise the guard's text
        // applies, and null means the sheet can be edited. Every field lock below goes through
        // this value.
        string? soloLectura = factura.Grabada ? "Ya está grabado." : await _guard.ValidarGrabacionAsync(PantallaComprobante.VenCom, borrador.CodigoComprobante);
        // The read-only reason wins over a field's own reason. With soloLectura null and permitido
        // false it returns porQue. With soloLectura set it returns that text whatever permitido
        // is.
        string? Bloqueo(bool permitido, string porQue) => soloLectura ?? (permitido ? null : porQue);
        // Loaded once and shared by the header fields and every row.
        Opciones opciones = await OpcionesAsync(config, borrador);

        // Clave is taken from the current draft, so it follows changes to the account or the
        // manual number.
        var hoja = new CargaFacturaHojaDTO
        {
            Clave = ClaveDe(factura),
            Version = factura.VersionHoja,
            Grabada = factura.Grabada,
            Comprobante = borrador.CodigoComprobante,
            ComprobanteDescripcion = config.Descripcion,
            Letra = string.IsNullOrWhiteSpace(borrador.Letra) ? factura.Lectura.Letra : borrador.Letra,
            SoloLectura = soloLectura,
            Cuenta = await CuentaAsync(factura)
        };

        // Base search link that BuscarAsync answers. The proposal id and key are escaped, and each
        // use appends the kind ("articulo" or "cuenta") and "&texto=".
        string rutaBuscar = $"ralbetia/propuestas/carga-factura/{Uri.EscapeDataString(idPropuesta)}/hoja/buscar" +
                            $"?clave={Uri.EscapeDataString(hoja.Clave)}&que=";
        // A null AgregarRenglon is what makes CambiarAsync refuse the "agregar" action.
        hoja.AgregarRenglon = soloLectura is null ? rutaBuscar + "articulo&texto=" : null;
        // Label used both for the header account field and for the account-creation block.
        string etiquetaCuenta = string.IsNullOrWhiteSpace(config.EtiquetaCuenta) ? "Cuenta" : config.EtiquetaCuenta;

        // Data for creating an account, taken from what was read off the paper. The CUIT keeps
        // only its digits, so "20-1-3" becomes "2013". It is suggested when the supplier is new or
        // no account is chosen.
        hoja.AltaCuenta = soloLectura is null ? new CargaFacturaHojaAltaCuentaDTO
        {
            Tipcue = config.Tipcue,
            Etiqueta = etiquetaCuenta,
            Cuit = new string((factura.Lectura.CuitEmisor ?? string.Empty).Where(char.IsDigit).ToArray()),
            Nombre = (factura.Lectura.RazonEmisor ?? string.Empty).Trim(),
            Domicilio = (factura.Lectura.DomicilioEmisor ?? string.Empty).Trim(),
            Sugerida = factura.Lectura.ProveedorNuevo || borrador.CuentaSeleccionada <= 0
        } : null;

        // The account is required. Valor is the account number and Texto shows the name with the
        // number, or the "No está cargado" prefix when the number is zero or less.
        hoja.Cabecera.Add(new CargaFacturaHojaCampoDTO
        {
            Clave = "cuenta",
            Rotulo = etiquetaCuenta,
            Tipo = "busqueda",
            Valor = borrador.CuentaSeleccionada.ToString(CultureInfo.InvariantCulture),
            Texto = borrador.CuentaSeleccionada > 0 ? $"{hoja.Cuenta.Nombre} ({borrador.CuentaSeleccionada})" : "No está cargado: " + hoja.Cuenta.Nombre,
            Editable = soloLectura is null,
            PorQueNo = soloLectura,
            Obligatorio = true,
            Buscar = rutaBuscar + "cuenta&texto="
        });
        // The number is editable, and required, only when the comprobante takes a typed number.
        hoja.Cabecera.Add(Campo("numero", "Número", "texto", borrador.NroComprobanteManual, borrador.NroComprobanteManual,
            Bloqueo(config.EsTipnumIngresado, "El número lo da el talonario."), config.EsTipnumIngresado));
        // Dates carry an ISO Valor for LeerFecha and a dd/MM/yyyy text. Only the main date is
        // required, so the due date can be emptied.
        hoja.Cabecera.Add(Fecha("fecha", "Fecha", borrador.Fecha, soloLectura, true));
        hoja.Cabecera.Add(Fecha("fecven", "Vencimiento", borrador.FecVenc, soloLectura, false));
        // Optional header fields exist only when the configuration shows them. CambiarAsync looks
        // fields up in this sheet, so a hidden field can never be changed.
        if (config.MuestraFormaPago)
        {
            // FormaPago always yields 1 or 2, which are the only values the options carry.
            hoja.Cabecera.Add(Opcion("forpag", "Forma de pago", FormaPago(borrador, config), opciones.FormasPago,
                Bloqueo(config.PermiteCambiarFormaPago, "Tu usuario no puede cambiar la forma de pago en este comprobante.")));
        }
        if (config.MuestraVendedor)
        {
            hoja.Cabecera.Add(Opcion("vendedor", "Vendedor", borrador.VendedorSeleccionado, opciones.Vendedores,
                Bloqueo(config.PermiteCambiarVendedor, "Tu usuario no puede cambiar el vendedor en este comprobante.")));
        }
        if (config.MuestraListas)
        {
            hoja.Cabecera.Add(Opcion("lista", "Lista", borrador.ListaSeleccionada, opciones.Listas,
                Bloqueo(config.PermiteCambiarListaPrecios, "Tu usuario no puede cambiar la lista en este comprobante.")));
        }
        // Currency code 1 is taken as pesos: the rate field is locked there, and the currency
        // change sets the rate to 1.
        if (config.MuestraMoneda)
        {
            hoja.Cabecera.Add(Opcion("moneda", "Moneda", borrador.MonedaSeleccionada, opciones.Monedas,
                Bloqueo(config.MonedaEditable, "Este comprobante no deja cambiar la moneda.")));
            hoja.Cabecera.Add(Campo("tasa", "Cotización", "numero", Numero(borrador.Tasa), string.Empty,
                Bloqueo(borrador.MonedaSeleccionada > 1, "En pesos la cotización es 1."), false));
        }
        if (config.MuestraDepositos)
        {
            // Deposit and cost center are locked only when the whole sheet is read-only.
            hoja.Cabecera.Add(Opcion("deposito", "Depósito", borrador.DepositoSeleccionado, opciones.Depositos, soloLectura));
        }
        if (config.CenCosGral)
        {
            // A general cost center takes the place of the per-row one (see centroPorRenglon).
            hoja.Cabecera.Add(Opcion("cencos", "Centro de costo", borrador.Cencos, opciones.Centros, soloLectura));
        }
        if (config.MuestraDescuento)
        {
            // Header discount as a percentage; CambiarCabeceraAsync accepts 0 up to but not
            // including 100.
            hoja.Cabecera.Add(Campo("pordes", "Descuento", "porcentaje", Numero(borrador.Pordes), string.Empty,
                Bloqueo(config.PermiteModificarDescuento, "Tu usuario no puede cambiar el descuento en este comprobante."), false));
        }
        if (config.ConNroDespacho)
        {
            hoja.Cabecera.Add(Campo("despacho", "Nro. despacho", "texto", borrador.NroDespacho, borrador.NroDespacho, soloLectura, false));
        }
        if (config.MuestraObsolmedornes)
        {
            hoja.Cabecera.Add(Campo("obsolmedornes", "Observación", "texto", borrador.Obsolmedornes, borrador.Obsolmedornes, soloLectura, config.ObsolmedornesObligatorias));
        }

        // Per-row cost center only when centers are shown and no general center applies.
        bool centroPorRenglon = config.MuestraCentroCosto && !config.CenCosGral;
        // The already fetched config is passed in so the options do not fetch it again.
        NoConCalculoOptions calculo = await CalculoAsync(borrador, config);

        // Row order equals draft line order, and Indice is what CambiarAsync uses to reach
        // borrador.Lineas.
        for (int i = 0; i < borrador.Lineas.Count; i++)
        {
            LineaCarritoConArticuloDTO linea = borrador.Lineas[i];
            LineaArticuloDTO articulo = linea.Articulo;
            // The remove action is offered only when more than one line would be left to keep one.
            var renglon = new CargaFacturaHojaRenglonDTO { Indice = i, Codart = articulo.CodigoArticulo, SePuedeQuitar = soloLectura is null && borrador.Lineas.Count > 1 };
            renglon.Campos.Add(new CargaFacturaHojaCampoDTO { Clave = "articulo", Rotulo = "Artículo", Tipo = "busqueda", Valor = articulo.CodigoArticulo, Texto = articulo.CodigoArticulo, Editable = soloLectura is null, PorQueNo = soloLectura, Obligatorio = true, Buscar = rutaBuscar + "articulo&texto=" });
            // The description is locked only when the price is blocked and the article moves
            // stock.
            renglon.Campos.Add(Campo("descripcion", "Descripción", "texto", articulo.Descripcion, articulo.Descripcion, Bloqueo(!config.PrecioBloqueado || !articulo.MueveStock, "Con el precio bloqueado, la descripción de un artículo que mueve stock no se cambia."), true));
            renglon.Campos.Add(Campo("cantidad", "Cantidad", "numero", Numero(linea.Cantidad), string.Empty, soloLectura, true));
            // Shows and edits either the final price or the unit price, as configured. Since &&
            // binds before ||, the price is editable when not blocked, or when the unit price is
            // zero and the article does not move stock.
            renglon.Campos.Add(Campo("precio", config.MuestraPrecioFinal ? "Precio final" : "Precio unitario", "importe",
                Numero(config.MuestraPrecioFinal ? PrecioFinalDe(articulo, calculo) : articulo.PrecioUnitario), string.Empty,
                Bloqueo(!config.PrecioBloqueado || articulo.PrecioUnitario == decimal.Zero && !articulo.MueveStock, "Este comprobante tiene el precio bloqueado."), false));
            // Discount stays editable under a blocked price only when maximum bonification is
            // validated.
            renglon.Campos.Add(Campo("descuento", "Dto. %", "porcentaje", Numero(articulo.Descuento), string.Empty, Bloqueo(!config.PrecioBloqueado || config.ValidaMaximaBonificacion, "Con el precio bloqueado, el descuento no se cambia."), false));
            if (config.MuestraListas && config.ListasXLinea)
            {
                // A row list of zero or less falls back to the header list for display.
                renglon.Campos.Add(Opcion("lista", "Lista", articulo.ListaPreciosUsada > 0 ? articulo.ListaPreciosUsada : borrador.ListaSeleccionada, opciones.ListasRenglon, soloLectura));
            }
            // The VAT rate is editable only when the price is not blocked.
            renglon.Campos.Add(Opcion("iva", "IVA %", articulo.PorcentajeIVA, opciones.Alicuotas, Bloqueo(!config.PrecioBloqueado, "Con el precio bloqueado, el IVA no se cambia.")));
            // The accounting account is searched through the plan-of-accounts route, not
            // rutaBuscar, and is not required. Its text adds the description only when there is
            // one.
            renglon.Campos.Add(new CargaFacturaHojaCampoDTO { Clave = "cuenta", Rotulo = "Cuenta contable", Tipo = "cuenta", Valor = articulo.CuentaContable, Texto = string.IsNullOrWhiteSpace(articulo.CuentaContableDescri) ? articulo.CuentaContable : articulo.CuentaContableDescri + " (" + articulo.CuentaContable + ")", Editable = soloLectura is null, PorQueNo = soloLectura, Buscar = RutaCuentasContables });
            if (centroPorRenglon)
            {
                renglon.Campos.Add(Opcion("cencos", "Centro de costo", articulo.CentroCosto, opciones.Centros, soloLectura));
            }
            if (config.BotonStkDep && articulo.MueveStock)
            {
                // Stock is always locked, with its explanation as the reason.
                renglon.Campos.Add(Campo("stock", "Stock disponible", "numero", Numero(articulo.StockDisponible), string.Empty, "Es lo que hay en el depósito; no se cambia desde el comprobante.", false));
            }
            if (config.ConNrosSerie && config.AfectaStock && articulo.RequiereSerial)
            {
                // Counts the serial numbers of the Seriales entry whose IndiceLinea is this row;
                // no entry counts as zero. The field is always locked.
                int seriales = borrador.Seriales.FirstOrDefault(s => s.IndiceLinea == i)?.Numints.Count ?? 0;
                renglon.Campos.Add(Campo("seriales", "Números de serie", "texto", seriales.ToString(CultureInfo.InvariantCulture), seriales == 0 ? "Sin cargar" : $"{seriales} cargados", "Los números de serie se los pedís a Selrovik.", false));
            }
            // Iva applies the header discount before the rate. Neto 1000, Pordes 10 and IVA 21
            // give 1000 × 0.9 × 21 / 100 = 189.
            renglon.Neto = NetoDe(linea, calculo);
            renglon.Iva = renglon.Neto * (1M - borrador.Pordes / 100M) * articulo.PorcentajeIVA / 100M;
            hoja.Renglones.Add(renglon);
        }

        // Computed after all rows because Importes pairs draft lines with rows by index.
        hoja.Importes = Importes(factura, hoja.Renglones, opciones.Monedas);
        // The motive comes from the order builder only while the sheet is editable.
        if (soloLectura is null)
        {
            PedidoDesdeBorradorVenCom armado = await _armador.ArmarAsync(borrador, factura.Lectura.NombreProveedor);
            hoja.Motivo = armado.Motivo;
        }

        return hoja;
    }

    /// <summary>
    /// Every outcome carries a sheet. Rejections return the sheet built before any change, and
    /// success returns one built after it.
    /// </summary>
    public async Task<CargaFacturaHojaCambioResponse> CambiarAsync(string idPropuesta, CargaFacturaPreviewDTO factura, CargaFacturaHojaCambioRequest cambio)
    {
        // Built first so validation uses the same locks and options the user saw; rejections
        // return this unchanged sheet.
        CargaFacturaHojaDTO hoja = await ArmarAsync(idPropuesta, factura);
        CargaFacturaHojaCambioResponse Rechazo(string mensaje, string? clave = null)
            => new() { Ok = false, Campo = clave, Mensaje = mensaje, Hoja = hoja };

        // A read-only sheet refuses every action with its reason.
        if (hoja.SoloLectura is not null)
        {
            return Rechazo(hoja.SoloLectura);
        }
        // The request must carry the version the client saw. A mismatch changes nothing, and the
        // rejection includes the current sheet.
        if (cambio.Version != factura.VersionHoja)
        {
            return Rechazo("El borrador cambió mientras lo mirabas: ya está la versión nueva para que lo revises.");
        }

        VenComDraftSnapshot borrador = factura.Draft;
        string? aviso = null;

        // Action names are compared ignoring case; any action other than "quitar" or "agregar" is
        // a field change.
        if (string.Equals(cambio.Accion, "quitar", StringComparison.OrdinalIgnoreCase))
        {
            // Checked against the draft lines, and a null index is refused as well.
            if (cambio.Renglon is null || cambio.Renglon < 0 || cambio.Renglon >= borrador.Lineas.Count)
            {
                return Rechazo("Ese artículo no está en el borrador.");
            }
            if (borrador.Lineas.Count == 1)
            {
                return Rechazo("Tiene que quedar al menos un artículo.");
            }
            int quitar = cambio.Renglon.Value;
            // Removing shifts later lines down. Serial entries of the removed line are dropped and
            // later ones decremented, so IndiceLinea keeps pointing at its line. Removing index 1
            // of 3 moves the serials of index 2 to index 1.
            borrador.Lineas.RemoveAt(quitar);
            borrador.Seriales.RemoveAll(s => s.IndiceLinea == quitar);
            foreach (VenComDraftSerialesLinea serial in borrador.Seriales.Where(s => s.IndiceLinea > quitar))
            {
                serial.IndiceLinea--;
            }
        }
        else if (string.Equals(cambio.Accion, "agregar", StringComparison.OrdinalIgnoreCase))
        {
            // Adding is allowed exactly when the sheet offered it, which is when the sheet is not
            // read-only.
            if (hoja.AgregarRenglon is null)
            {
                return Rechazo("En este comprobante no se pueden agregar artículos.");
            }
            (LineaArticuloDTO? nuevo, string? error) = await CalcularArticuloAsync(borrador, (cambio.Valor ?? string.Empty).Trim(), 1M);
            // The new article is priced for quantity 1 with the draft's list, deposit, currency
            // and rate; a failure names the article field.
            if (nuevo is null)
            {
                return Rechazo(error!, "articulo");
            }
            var linea = new LineaCarritoConArticuloDTO { Articulo = nuevo, Cantidad = 1M, Fecha = borrador.Fecha };
            // The subtotal is computed with options rebuilt from the config, since none are at
            // hand in this branch.
            NoConCalculoMotor.CalcSubTot(linea, await CalculoAsync(borrador));
            borrador.Lineas.Add(linea);
            aviso = "Se agregó con el precio de la lista: si el papel dice otro, cambialo.";
        }
        else
        {
            // A null Renglon means a header field; an index outside the rows is refused.
            CargaFacturaHojaRenglonDTO? renglon = cambio.Renglon is { } n && n >= 0 && n < hoja.Renglones.Count ? hoja.Renglones[n] : null;
            if (cambio.Renglon is not null && renglon is null)
            {
                return Rechazo("Ese artículo no está en el borrador.");
            }
            // Field keys are matched ignoring case, among the row's fields or else the header's.
            CargaFacturaHojaCampoDTO? campo = (renglon?.Campos ?? hoja.Cabecera).FirstOrDefault(c => string.Equals(c.Clave, cambio.Campo, StringComparison.OrdinalIgnoreCase));
            if (campo is null)
            {
                return Rechazo("Ese dato no está en la hoja.", cambio.Campo);
            }
            // Uses the lock reason the sheet computed, so edits obey the same rules as the
            // display.
            if (!campo.Editable)
            {
                return Rechazo(campo.PorQueNo ?? "Ese dato no se puede cambiar.", campo.Clave);
            }
            string valor = (cambio.Valor ?? string.Empty).Trim();
            // Only required fields refuse an empty value. Optional ones pass it on, for example to
            // clear the due date.
            if (valor.Length == 0 && campo.Obligatorio)
            {
                return Rechazo($"{campo.Rotulo} no puede quedar vacío.", campo.Clave);
            }
            // The avisar callback writes into aviso, which the success response returns. Row
            // changes reach the draft line through the row's Indice.
            string? error = renglon is null
                ? await CambiarCabeceraAsync(factura, campo, valor, a => aviso = a)
                : await CambiarRenglonAsync(borrador, borrador.Lineas[renglon.Indice], campo, valor, await CalculoAsync(borrador), a => aviso = a);
            if (error is not null)
            {
                return Rechazo(error, campo.Clave);
            }
        }

        // The version goes up only after a successful change, and the returned sheet reflects the
        // mutated draft.
        factura.VersionHoja++;
        return new CargaFacturaHojaCambioResponse { Ok = true, Aviso = aviso, Hoja = await ArmarAsync(idPropuesta, factura) };
    }

    /// <summary>
    /// Returns null on success or a message on refusal. Changes are written straight into
    /// factura.Draft.
    /// </summary>
    private async Task<string?> CambiarCabeceraAsync(CargaFacturaPreviewDTO factura, CargaFacturaHojaCampoDTO campo, string valor, Action<string> avisar)
    {
        VenComDraftSnapshot borrador = factura.Draft;
        switch (campo.Clave)
        {
            case "cuenta":
                return await CambiarCuentaAsync(factura, valor, avisar);
            case "numero":
                // Punto de venta and number are padded to 4 and 8 digits: "3-12371" becomes
                // "0003-00012371". The pattern admits 5 digits for the first part, which then stay
                // 5.
                Match numero = NumeroManual.Match(valor);
                if (!numero.Success)
                {
                    return "Escribilo como en el papel: punto de venta y número, por ejemplo 0003-00012371.";
                }
                borrador.NroComprobanteManual = $"{int.Parse(numero.Groups[1].Value, CultureInfo.InvariantCulture):D4}-{int.Parse(numero.Groups[2].Value, CultureInfo.InvariantCulture):D8}";
                return null;
            case "fecha":
                // Only the ISO form yyyy-MM-dd is read, the same form the date fields carry as
                // Valor.
                if (!LeerFecha(valor, out DateTime fecha))
                {
                    return "No es una fecha válida.";
                }
                borrador.Fecha = fecha;
                // Read only to know whether the due date follows the date.
                ComprobanteConfigDTO config = await _venCom.GetConfigAsync(borrador.CodigoComprobante);
                // The due date moves with the date only when there is a day count and it is not
                // fed by a separate field. With DiasVence 30 it becomes the new date plus 30 days.
                if (config.DiasVence != 0 && config.DiasVenceCampo == 0)
                {
                    // Si el vencimiento acompaña a la fecha, se corre con ella.
                    borrador.FecVenc = fecha.AddDays(config.DiasVence);
                    avisar($"El vencimiento pasó al {borrador.FecVenc:dd/MM/yyyy} ({config.DiasVence} días después de la fecha).");
                }
                return null;
            case "fecven":
                // An empty value clears the due date, which is allowed because the field is
                // optional.
                if (valor.Length == 0)
                {
                    borrador.FecVenc = null;
                    return null;
                }
                if (!LeerFecha(valor, out DateTime vencimiento))
                {
                    return "No es una fecha válida.";
                }
                // Only the date parts are compared, so the same day with any time is accepted.
                if (vencimiento.Date < borrador.Fecha.Date)
                {
                    return "El vencimiento no puede ser anterior a la fecha.";
                }
                borrador.FecVenc = vencimiento;
                return null;
            case "tasa":
                // The rate must parse and be greater than zero.
                if (!LeerNumero(valor, out decimal tasa) || tasa <= 0)
                {
                    return "La cotización tiene que ser un número mayor que cero.";
                }
                borrador.Tasa = tasa;
                return null;
            case "pordes":
                // Accepted range is 0 up to but not including 100.
                if (!LeerNumero(valor, out decimal descuento) || descuento < 0 || descuento >= 100)
                {
                    return "El descuento va de 0 a 99,99 %.";
                }
                borrador.Pordes = descuento;
                return null;
            case "obsolmedornes":
                borrador.Obsolmedornes = valor;
                return null;
            case "despacho":
                borrador.NroDespacho = valor;
                return null;
            default:
                // All remaining header fields are choice fields. The value must match one of the
                // field's options, and any option carrying a reason is refused.
                CargaFacturaHojaOpcionDTO? opcion = OpcionElegida(campo, valor, out string? error);
                if (opcion is null)
                {
                    return error;
                }
                // An option value that does not parse as a short becomes 0.
                short codigo = Codigo(opcion);
                switch (campo.Clave)
                {
                    case "forpag":
                        borrador.Forpag = codigo;
                        break;
                    case "vendedor":
                        borrador.VendedorSeleccionado = codigo;
                        break;
                    case "lista":
                        borrador.ListaSeleccionada = codigo;
                        // Only the draft list changes; line prices are not recalculated.
                        avisar("Los precios de los artículos quedan como están: son los del papel.");
                        break;
                    case "deposito":
                        borrador.DepositoSeleccionado = codigo;
                        break;
                    case "cencos":
                        borrador.Cencos = codigo;
                        break;
                    case "moneda":
                        borrador.MonedaSeleccionada = codigo;
                        // Any code above 1 fetches the rate for the draft's date and sets it on
                        // the draft. A rate of 1 or less counts as not loaded, and the user is
                        // told to type it.
                        if (codigo > 1)
                        {
                            NoConTasaMonedaDTO tasaMoneda = await _noContables.ObtenerTasaMonedaNoConAsync(codigo, borrador.Fecha);
                            borrador.Tasa = tasaMoneda.Tasa;
                            avisar(tasaMoneda.Tasa > 1 ? $"Se puso la cotización del {borrador.Fecha:dd/MM/yyyy}: revisala si el papel trae otra." : "No hay cotización cargada para esa fecha: ponela a mano.");
                        }
                        else
                        {
                            // Pesos always use a rate of 1.
                            borrador.Tasa = 1;
                        }
                        break;
                    default:
                        return "Ese dato no se puede cambiar.";
                }
                return null;
        }
    }

    /// <summary>
    /// Fields that affect amounts break out of the switch so CalcSubTot recalculates the line.
    /// Description, cost center and account return early without recalculation.
    /// </summary>
    private async Task<string?> CambiarRenglonAsync(VenComDraftSnapshot borrador, LineaCarritoConArticuloDTO linea, CargaFacturaHojaCampoDTO campo, string valor, NoConCalculoOptions calculo, Action<string> avisar)
    {
        LineaArticuloDTO articulo = linea.Articulo;
        switch (campo.Clave)
        {
            case "articulo":
                // Choosing the same code again, ignoring case, is a no-op.
                if (string.Equals(valor, articulo.CodigoArticulo, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                (LineaArticuloDTO? reemplazo, string? error) = await CalcularArticuloAsync(borrador, valor, linea.Cantidad);
                // Any failure from the price calculation is returned as the refusal message.
                if (reemplazo is null)
                {
                    return error;
                }
                // The replacement keeps the old price, discount and VAT rate, which came from the
                // paper. Its accounting account, description and cost center come from the new
                // article.
                reemplazo.PrecioUnitario = articulo.PrecioUnitario;
                reemplazo.PrecioFinal = articulo.PrecioFinal;
                reemplazo.Descuento = articulo.Descuento;
                reemplazo.StringDescuentos = articulo.StringDescuentos;
                reemplazo.PorcentajeIVA = articulo.PorcentajeIVA;
                linea.Articulo = reemplazo;
                avisar("Quedaron la cantidad, el precio y el IVA; la cuenta contable ahora es la del artículo nuevo.");
                break;
            case "descripcion":
                articulo.Descripcion = valor;
                return null;
            // Zero is refused, while negative quantities are accepted.
            case "cantidad":
                if (!LeerNumero(valor, out decimal cantidad) || cantidad == decimal.Zero)
                {
                    return "La cantidad tiene que ser un número distinto de cero.";
                }
                linea.Cantidad = cantidad;
                break;
            case "precio":
                if (!LeerNumero(valor, out decimal precio) || precio < 0)
                {
                    return "El precio tiene que ser un número, cero o más.";
                }
                // With final prices shown, the typed value is stored as the final price. Otherwise
                // it is the unit price, and PrecioFinal is cleared to zero so PrecioFinalDe
                // derives it again.
                if (calculo.MuestraPrecioFinal)
                {
                    articulo.PrecioFinal = precio;
                }
                else
                {
                    articulo.PrecioUnitario = precio;
                    articulo.PrecioFinal = decimal.Zero;
                }
                break;
            case "lista":
                // El precio sale de la lista que se eligió.
                CargaFacturaHojaOpcionDTO? lista = OpcionElegida(campo, valor, out string? falla);
                if (lista is null)
                {
                    return falla;
                }
                (LineaArticuloDTO? conLista, string? sinLista) = await CalcularArticuloAsync(borrador, articulo.CodigoArticulo, linea.Cantidad, Codigo(lista));
                // The article is recalculated with that list and the line's current quantity.
                if (conLista is null)
                {
                    return sinLista;
                }
                // Se conservan el centro de costo, la cuenta contable y la descripción que ya traía.
                conLista.CentroCosto = articulo.CentroCosto;
                // The center's display name is kept alongside its code.
                conLista.CentroCostoNombre = articulo.CentroCostoNombre;
                // The old account is kept only if it had one; otherwise the one calculated for the
                // article stays.
                if (!string.IsNullOrWhiteSpace(articulo.CuentaContable))
                {
                    conLista.CuentaContable = articulo.CuentaContable;
                    conLista.CuentaContableDescri = articulo.CuentaContableDescri;
                }
                // The description already on the line is kept as well.
                conLista.Descripcion = articulo.Descripcion;
                linea.Articulo = conLista;
                avisar("El precio es el de la lista " + lista.Texto + ".");
                break;
            case "descuento":
                if (!LeerNumero(valor, out decimal descuento) || descuento < 0 || descuento >= 100)
                {
                    return "El descuento va de 0 a 99,99 %.";
                }
                articulo.Descuento = descuento;
                // The discount text mirrors the single percentage, and zero gives an empty text.
                articulo.StringDescuentos = descuento == decimal.Zero ? string.Empty : Numero(descuento);
                break;
            case "iva":
                CargaFacturaHojaOpcionDTO? alicuota = OpcionElegida(campo, valor, out string? e2);
                if (alicuota is null)
                {
                    return e2;
                }
                // The option's Valor was written by Numero in invariant form, so it parses back to
                // the rate.
                LeerNumero(alicuota.Valor, out decimal porcentaje);
                articulo.PorcentajeIVA = porcentaje;
                // Without final prices, the stored final price is cleared so it is derived again
                // from the unit price and the new rate.
                if (!calculo.MuestraPrecioFinal)
                {
                    articulo.PrecioFinal = decimal.Zero;
                }
                break;
            case "cencos":
                CargaFacturaHojaOpcionDTO? centro = OpcionElegida(campo, valor, out string? e3);
                if (centro is null)
                {
                    return e3;
                }
                // Code and name both come from the chosen option.
                articulo.CentroCosto = Codigo(centro);
                articulo.CentroCostoNombre = centro.Texto;
                return null;
            case "cuenta":
                // Looks valor up through the plan-of-accounts service.
                PlanCuentasListadoResponseDTO cuentas = await _planCuentas.ConsultarAsync(valor, 1, 20, true);
                // Accepts only an item whose account or formatted account equals valor, ignoring
                // case and the item's surrounding spaces.
                PlanCuentaItemDTO? elegida = cuentas.Items.FirstOrDefault(c => string.Equals(c.Cuenta.Trim(), valor, StringComparison.OrdinalIgnoreCase) || string.Equals(c.CuentaFormateada.Trim(), valor, StringComparison.OrdinalIgnoreCase));
                if (elegida is null)
                {
                    return "Esa cuenta contable no existe o no es imputable.";
                }
                articulo.CuentaContable = elegida.Cuenta.Trim();
                articulo.CuentaContableDescri = elegida.Descri.Trim();
                return null;
            default:
                return "Ese dato no se puede cambiar.";
        }
        // Recalculates the line subtotal after an amount-related change.
        NoConCalculoMotor.CalcSubTot(linea, calculo);
        return null;
    }

    /// <summary>
    /// The number must parse as a positive integer, belong to the accounts of the comprobante's
    /// Tipcue, and pass the guard. The read supplier data is updated along with the draft.
    /// </summary>
    private async Task<string?> CambiarCuentaAsync(CargaFacturaPreviewDTO factura, string valor, Action<string> avisar)
    {
        if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero) || numero <= 0)
        {
            return "Elegí una cuenta de la lista.";
        }
        ComprobanteConfigDTO config = await _venCom.GetConfigAsync(factura.Draft.CodigoComprobante);
        // Membership is checked against the full list for the type, the same list BuscarAsync
        // filters.
        List<CuentaClienteDTO> cuentasDelTipo = await _cuentas.ObtenerCuentasPorTipoAsync(config.Tipcue);
        CuentaClienteDTO? cuenta = cuentasDelTipo.FirstOrDefault(c => c.NUMINT == numero);
        if (cuenta is null)
        {
            return "Esa cuenta no es de las que lleva este comprobante (" + (string.IsNullOrWhiteSpace(config.EtiquetaCuenta) ? "cuenta" : config.EtiquetaCuenta.ToLowerInvariant()) + ").";
        }
        // A non-null answer from the guard is returned as the refusal.
        string? bloqueo = await _guard.ValidarCuentaHabilitadaAsync(numero);
        if (bloqueo is not null)
        {
            return bloqueo;
        }
        factura.Draft.CuentaSeleccionada = numero;
        // Kept in step with the draft so later sheets show the chosen name.
        factura.Lectura.CuentaProveedor = numero;
        factura.Lectura.NombreProveedor = cuenta.NOMBRE.Trim();
        // Only digits are compared, so "20-1-3" and "2013" count as equal. A different CUIT only
        // warns and does not refuse, and an empty CUIT on either side skips the check.
        string cuitPapel = new string((factura.Lectura.CuitEmisor ?? string.Empty).Where(char.IsDigit).ToArray());
        string cuitCuenta = new string((cuenta.CUIT ?? string.Empty).Where(char.IsDigit).ToArray());
        if (cuitPapel.Length > 0 && cuitCuenta.Length > 0 && cuitPapel != cuitCuenta)
        {
            avisar($"El papel trae el CUIT {ConGuiones(cuitPapel)} y la cuenta elegida tiene {ConGuiones(cuitCuenta)}.");
        }
        return null;
    }

    /// <summary>
    /// An empty code is refused before any call. A quantity of zero is sent as 1, and a list above
    /// zero overrides the draft list. The rate is sent only for a foreign currency with a positive
    /// rate.
    /// </summary>
    private async Task<(LineaArticuloDTO? Articulo, string? Error)> CalcularArticuloAsync(VenComDraftSnapshot borrador, string codigo, decimal cantidad, short? lista = null)
    {
        if (codigo.Length == 0)
        {
            return (null, "Elegí un artículo de la lista.");
        }
        CalcularArticuloResponse response = await _venCom.CalcularArticuloAsync(new CalcularArticuloRequest
        {
            CodigoComprobante = borrador.CodigoComprobante,
            NroCliente = borrador.CuentaSeleccionada,
            CodigoArticulo = codigo,
            Cantidad = cantidad == decimal.Zero ? 1M : cantidad,
            NroLista = lista is > 0 ? lista : borrador.ListaSeleccionada,
            NroDeposito = borrador.DepositoSeleccionado,
            NroMoneda = borrador.MonedaSeleccionada,
            Fecha = borrador.Fecha,
            Tasa = borrador.MonedaSeleccionada > 1 && borrador.Tasa > 0 ? borrador.Tasa : null
        });
        // Success needs both the flag and an article. Without an error text, a generic message is
        // used.
        return response.Success && response.Articulo is not null
            ? (response.Articulo, null)
            : (null, string.IsNullOrWhiteSpace(response.Error) ? "No se pudo calcular ese artículo para esta cuenta." : response.Error.Trim());
    }

    // Número manual: punto de venta y número separados por guion, por ejemplo 0003-12345.
    private static readonly Regex NumeroManual = new(@"^\s*(\d{1,5})\s*-\s*(\d{1,8})\s*$", RegexOptions.Compiled);

    /// <summary>
    /// CUIT con sus guiones para mostrar; si no tiene 11 dígitos queda como está.
    /// </summary>
    private static string ConGuiones(string digitos) => digitos.Length == 11 ? $"{digitos[..2]}-{digitos.Substring(2, 8)}-{digitos[10]}" : digitos;

    /// <summary>
    /// Empty text, or any kind other than "articulo" or "cuenta", gives an empty result. Kinds are
    /// compared ignoring case.
    /// </summary>
    public async Task<CargaFacturaHojaBusquedaDTO> BuscarAsync(CargaFacturaPreviewDTO factura, string que, string texto)
    {
        var resultado = new CargaFacturaHojaBusquedaDTO();
        string buscado = (texto ?? string.Empty).Trim();
        if (buscado.Length == 0)
        {
            return resultado;
        }
        ComprobanteConfigDTO config = await _venCom.GetConfigAsync(factura.Draft.CodigoComprobante);

        if (string.Equals(que, "articulo", StringComparison.OrdinalIgnoreCase))
        {
            // Searches purchases or sales articles according to the comprobante, taking the first
            // page of 30.
            BuscadorArticulosComprobanteResponseDTO res = await _buscadorArticulos.BuscarAsync(new BuscadorArticulosComprobanteRequestDTO
            {
                Query = buscado,
                Page = 1,
                PageSize = 30,
                EsCompras = config.EsCompras
            });
            // Articles without a code are skipped, and a missing description shows the code
            // instead.
            resultado.Items = res.Items.Where(a => !string.IsNullOrWhiteSpace(a.CODART)).Select(a => new CargaFacturaHojaOpcionDTO
            {
                Valor = a.CODART.Trim(),
                Texto = string.IsNullOrWhiteSpace(a.DESCRI) ? a.CODART.Trim() : a.DESCRI.Trim(),
                Detalle = a.CODART.Trim()
            }).ToList();
            return resultado;
        }

        if (string.Equals(que, "cuenta", StringComparison.OrdinalIgnoreCase))
        {
            // CUIT matching applies only when the text has at least 4 digits. "2030" can match
            // CUITs containing those digits, while "12" matches only by name or exact number.
            string digitos = new string(buscado.Where(char.IsDigit).ToArray());
            List<CuentaClienteDTO> cuentas = await _cuentas.ObtenerCuentasPorTipoAsync(config.Tipcue);
            // Names and aliases match by substring ignoring case, while the account number must
            // match exactly. Results are sorted by name and limited to 30.
            resultado.Items = cuentas
                .Where(c => c.NOMBRE.Contains(buscado, StringComparison.OrdinalIgnoreCase) ||
                            (c.DENOMI?.Contains(buscado, StringComparison.OrdinalIgnoreCase) ?? false) ||
                            c.NUMINT.ToString(CultureInfo.InvariantCulture) == buscado ||
                            (digitos.Length >= 4 && new string((c.CUIT ?? string.Empty).Where(char.IsDigit).ToArray()).Contains(digitos)))
                .OrderBy(c => c.NOMBRE)
                .Take(30)
                .Select(c => new CargaFacturaHojaOpcionDTO
                {
                    Valor = c.NUMINT.ToString(CultureInfo.InvariantCulture),
                    Texto = c.NOMBRE.Trim(),
                    Detalle = string.IsNullOrWhiteSpace(c.CUIT) ? $"Cuenta {c.NUMINT}" : $"Cuenta {c.NUMINT} · CUIT {c.CUIT.Trim()}"
                })
                .ToList();
        }

        return resultado;
    }

    /// <summary>
    /// Starts from the read paper: the supplier name, or the issuer name when there is none, plus
    /// the issuer CUIT. Without an account number, or without info for it, that is all it returns.
    /// </summary>
    private async Task<CargaFacturaHojaCuentaDTO> CuentaAsync(CargaFacturaPreviewDTO factura)
    {
        int numero = factura.Draft.CuentaSeleccionada;
        var ficha = new CargaFacturaHojaCuentaDTO
        {
            Numero = numero,
            Nombre = string.IsNullOrWhiteSpace(factura.Lectura.NombreProveedor) ? factura.Lectura.RazonEmisor : factura.Lectura.NombreProveedor,
            Cuit = factura.Lectura.CuitEmisor
        };
        if (numero <= 0)
        {
            return ficha;
        }
        NoConCuentaInfoDTO? info = await _noContables.ObtenerCuentaInfoNoConAsync(numero);
        if (info is null)
        {
            return ficha;
        }
        // The account's CUIT replaces the paper's only when it has one.
        ficha.Cuit = string.IsNullOrWhiteSpace(info.Cuit) ? ficha.Cuit : info.Cuit.Trim();
        ficha.Domicilio = info.Domicilio.Trim();
        ficha.Localidad = info.Localidad.Trim();
        // CondIva is preferred, and CondicionIva is used when it is blank.
        ficha.CondicionIva = string.IsNullOrWhiteSpace(info.CondIva) ? info.CondicionIva.Trim() : info.CondIva.Trim();
        ficha.Saldo = info.Saldo;
        ficha.Limite = info.LimiteCuenta;
        // Null means enabled. When disabled, the recorded cause is used, or a generic text when
        // there is none.
        ficha.Deshabilitada = info.Deshabilitada ? string.IsNullOrWhiteSpace(info.CausaDeshabilitada) ? "La cuenta está deshabilitada." : info.CausaDeshabilitada.Trim() : null;
        return ficha;
    }

    /// <summary>
    /// Each list is loaded only when the configuration shows its field; otherwise it stays empty.
    /// VAT rates are always loaded, since every row has the rate field.
    /// </summary>
    private async Task<Opciones> OpcionesAsync(ComprobanteConfigDTO config, VenComDraftSnapshot borrador)
    {
        // A missing alias becomes an empty string before being passed to the configuration
        // service.
        string alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext) ?? string.Empty;
        var opciones = new Opciones();

        const string NoCorriente = "El contado pide caja y medios de pago: desde el celular se graba en cuenta corriente.";
        // Contado carries a reason, so OpcionElegida refuses it even when listed; only cuenta
        // corriente can be chosen.
        var contado = new CargaFacturaHojaOpcionDTO { Valor = "1", Texto = "Contado", PorQueNo = NoCorriente };
        var corriente = new CargaFacturaHojaOpcionDTO { Valor = "2", Texto = "Cuenta corriente" };
        // Forpag 1 offers only contado, 2 offers only cuenta corriente, and any other value offers
        // both.
        opciones.FormasPago = config.Forpag switch
        {
            1 => [contado],
            2 => [corriente],
            _ => [contado, corriente]
        };

        if (config.MuestraMoneda)
        {
            List<MonedasModel> monedas = await _sistemaConfig.GetMonedasAsync(alias);
            opciones.Monedas = monedas.Select(m => Opcion(m.Numero, m.Nombre)).ToList();
        }
        if (config.MuestraDepositos)
        {
            List<DepositosModel> depositos = await _sistemaConfig.GetDepositosAsync(alias);
            opciones.Depositos = depositos.Select(d => Opcion(d.Numero, d.Nombre ?? $"Depósito {d.Numero}")).ToList();
        }
        if (config.MuestraVendedor)
        {
            List<VendedoresModel> vendedores = await _sistemaConfig.GetVendedoresAsync(alias);
            // Disabled sellers are left out, except the one already on the draft, so its name
            // still shows.
            opciones.Vendedores = vendedores.Where(v => !v.Deshab.GetValueOrDefault() || v.Numero == borrador.VendedorSeleccionado).Select(v => Opcion(v.Numero, v.Nombre)).ToList();
        }
        if (config.MuestraListas)
        {
            // Header and row lists come from one call for the comprobante and account.
            ListasPreciosComprobanteDTO listas = await _listasPrecios.ObtenerAsync(borrador.CodigoComprobante, borrador.CuentaSeleccionada, true);
            opciones.Listas = listas.Cabecera.Select(l => Opcion(l.Numero, l.Descripcion)).ToList();
            opciones.ListasRenglon = listas.Renglon.Select(l => Opcion(l.Numero, l.Descripcion)).ToList();
        }
        if (config.CenCosGral || config.MuestraCentroCosto)
        {
            List<NoConComboItemDTO> centros = await _noContables.ObtenerCentrosCostoNoConAsync(borrador.CodigoComprobante, borrador.CuentaSeleccionada);
            opciones.Centros = centros.Select(c => Opcion(c.Value, c.Text)).ToList();
        }
        List<AlicuotaIvaDTO> alicuotas = await _noContables.ObtenerAlicuotasIvaAsync();
        // Valor uses the invariant form from Numero, while the text uses es-AR; a rate of 10.5
        // shows as "10,5 %".
        opciones.Alicuotas = alicuotas.Select(a => new CargaFacturaHojaOpcionDTO { Valor = Numero(a.Porcentaje), Texto = a.Porcentaje.ToString("0.##", CultureInfo.GetCultureInfo("es-AR")) + " %" }).ToList();
        return opciones;
    }

    /// <summary>
    /// Bruto is the sum of row nets, and the header discount comes off it. With rows of 1000 at 21
    /// % and 500 at 10.5 % and Pordes 10: bruto 1500, descuento 150 and neto 1350. The 21 % group
    /// gets neto 900 and IVA 189, the 10.5 % group neto 450 and IVA 47.25. Total is 1586.25 plus
    /// both perceptions.
    /// </summary>
    private static CargaFacturaHojaImportesDTO Importes(CargaFacturaPreviewDTO factura, List<CargaFacturaHojaRenglonDTO> renglones, List<CargaFacturaHojaOpcionDTO> monedas)
    {
        VenComDraftSnapshot borrador = factura.Draft;
        decimal bruto = renglones.Sum(r => r.Neto);
        decimal descuento = bruto * borrador.Pordes / 100M;
        // Draft lines pair with rows by index, which holds because ArmarAsync builds one row per
        // line in order. Groups are ordered by rate, highest first.
        var porAlicuota = borrador.Lineas
            .Select((l, i) => (l.Articulo.PorcentajeIVA, Neto: renglones[i].Neto * (1M - borrador.Pordes / 100M), Iva: renglones[i].Iva))
            .GroupBy(x => x.PorcentajeIVA)
            .OrderByDescending(g => g.Key)
            .Select(g => new CargaFacturaAlicuotaDTO { Alicuota = g.Key, Neto = g.Sum(x => x.Neto), Iva = g.Sum(x => x.Iva) })
            .ToList();
        var importes = new CargaFacturaHojaImportesDTO
        {
            PorAlicuota = porAlicuota,
            Neto = bruto - descuento,
            Descuento = descuento,
            Iva = porAlicuota.Sum(a => a.Iva),
            PercepcionIva = factura.Lectura.PercepcionIva,
            PercepcionIibb = factura.Lectura.PercepcionIibb,
            Moneda = monedas.FirstOrDefault(m => m.Valor == borrador.MonedaSeleccionada.ToString(CultureInfo.InvariantCulture))?.Texto ?? (borrador.MonedaSeleccionada > 1 ? factura.Lectura.Moneda : "Pesos")
        };
        importes.Total = importes.Neto + importes.Iva + importes.PercepcionIva + importes.PercepcionIibb;
        return importes;
    }

    /// <summary>
    /// Fetches the config only when none is passed. A missing DiscriminaIva counts as true.
    /// </summary>
    private async Task<NoConCalculoOptions> CalculoAsync(VenComDraftSnapshot borrador, ComprobanteConfigDTO? config = null)
    {
        config ??= await _venCom.GetConfigAsync(borrador.CodigoComprobante);
        return new NoConCalculoOptions
        {
            DiscriminaIVA = borrador.DiscriminaIva ?? true,
            MuestraPrecioFinal = config.MuestraPrecioFinal,
            DescuentoGeneralPorcentaje = borrador.Pordes,
            CodArtSobreFac = string.IsNullOrWhiteSpace(config.CodArtSobreFac) ? null : config.CodArtSobreFac.Trim()
        };
    }

    // El precio final guardado si lo hay; si no, el unitario, con IVA cuando se discrimina.
    private static decimal PrecioFinalDe(LineaArticuloDTO articulo, NoConCalculoOptions calculo)
        => articulo.PrecioFinal != decimal.Zero ? articulo.PrecioFinal : calculo.DiscriminaIVA ? articulo.PrecioUnitario * (1M + articulo.PorcentajeIVA / 100M) : articulo.PrecioUnitario;

    /// <summary>
    /// When VAT is not discriminated the unit price includes it, so VAT is taken out first. Price
    /// 121 at 21 %, quantity 2 and discount 10 give 121 / 1.21 = 100, then 2 × 100 × 0.9 = 180. If
    /// VAT is discriminated, the result is 2 × 121 × 0.9 = 217.8.
    /// </summary>
    private static decimal NetoDe(LineaCarritoConArticuloDTO linea, NoConCalculoOptions calculo)
    {
        LineaArticuloDTO articulo = linea.Articulo;
        decimal precio = articulo.PrecioUnitario;
        if (!calculo.DiscriminaIVA && precio != decimal.Zero && articulo.PorcentajeIVA != decimal.Zero)
        {
            precio = precio / (1M + articulo.PorcentajeIVA / 100M);
        }
        return linea.Cantidad * precio * (1M - articulo.Descuento / 100M);
    }

    // La forma de pago del borrador si es válida; si no, la del comprobante, la de por defecto o cuenta corriente.
    private static short FormaPago(VenComDraftSnapshot borrador, ComprobanteConfigDTO config)
        => borrador.Forpag is 1 or 2 ? borrador.Forpag : config.Forpag is 1 or 2 ? config.Forpag : config.ForPagXDef is 1 or 2 ? (short)config.ForPagXDef : (short)2;

    // El dato se busca entre las opciones del campo por su valor exacto o por su número.
    private static CargaFacturaHojaOpcionDTO? OpcionElegida(CargaFacturaHojaCampoDTO campo, string valor, out string? error)
    {
        // An exact string match is tried first, then a numeric one, so "21.00" finds the option
        // "21". An option with a reason is refused with that reason.
        error = null;
        CargaFacturaHojaOpcionDTO? opcion = campo.Opciones?.FirstOrDefault(o => o.Valor == valor);
        if (opcion is null && LeerNumero(valor, out decimal numero))
        {
            opcion = campo.Opciones?.FirstOrDefault(o => LeerNumero(o.Valor, out decimal otro) && otro == numero);
        }
        if (opcion is null)
        {
            error = "Esa opción no está entre las de " + campo.Rotulo.ToLowerInvariant() + ".";
            return null;
        }
        if (opcion.PorQueNo is not null)
        {
            error = opcion.PorQueNo;
            return null;
        }
        return opcion;
    }

    /// <summary>
    /// A value that is not an integer in short range becomes 0.
    /// </summary>
    private static short Codigo(CargaFacturaHojaOpcionDTO opcion) => short.TryParse(opcion.Valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out short numero) ? numero : (short)0;

    /// <summary>
    /// Editable is derived solely from the lock reason being null.
    /// </summary>
    private static CargaFacturaHojaCampoDTO Campo(string clave, string rotulo, string tipo, string? valor, string? texto, string? bloqueo, bool obligatorio = false)
        => new() { Clave = clave, Rotulo = rotulo, Tipo = tipo, Valor = valor, Texto = texto, Editable = bloqueo is null, PorQueNo = bloqueo, Obligatorio = obligatorio };

    /// <summary>
    /// A null date gives empty value and text. The ISO Valor round-trips through LeerFecha.
    /// </summary>
    private static CargaFacturaHojaCampoDTO Fecha(string clave, string rotulo, DateTime? fecha, string? bloqueo, bool obligatorio = false)
        => Campo(clave, rotulo, "fecha", fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty, fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty, bloqueo, obligatorio);

    /// <summary>
    /// The current value is written with Numero so it matches option values written the same way.
    /// An unmatched value shows as its raw text.
    /// </summary>
    private static CargaFacturaHojaCampoDTO Opcion(string clave, string rotulo, decimal valor, List<CargaFacturaHojaOpcionDTO> opciones, string? bloqueo)
    {
        string actual = Numero(valor);
        CargaFacturaHojaCampoDTO campo = Campo(clave, rotulo, "opcion", actual, opciones.FirstOrDefault(o => o.Valor == actual)?.Texto ?? actual, bloqueo);
        campo.Opciones = opciones;
        return campo;
    }

    /// <summary>
    /// Option values are the integer code in invariant form, which Codigo parses back.
    /// </summary>
    private static CargaFacturaHojaOpcionDTO Opcion(short valor, string texto)
        => new() { Valor = valor.ToString(CultureInfo.InvariantCulture), Texto = (texto ?? string.Empty).Trim() };

    /// <summary>
    /// Invariant form with up to 12 decimals and no trailing zeros: 21.50 gives "21.5" and 1 gives
    /// "1".
    /// </summary>
    private static string Numero(decimal valor) => valor.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture, so "." is the decimal point: "10.5" reads as 10.5.
    /// </summary>
    private static bool LeerNumero(string texto, out decimal valor)
        => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);

    /// <summary>
    /// Only the exact form yyyy-MM-dd is accepted.
    /// </summary>
    private static bool LeerFecha(string texto, out DateTime fecha)
        => DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);

    /// <summary>
    /// Holds the choice lists for one sheet build. Every list starts empty, so a list that is not
    /// loaded still gives an empty option set to its field.
    /// </summary>
    private sealed class Opciones
    {
        public List<CargaFacturaHojaOpcionDTO> FormasPago { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Monedas { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Depositos { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Vendedores { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Listas { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> ListasRenglon { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Centros { get; set; } = [];
        public List<CargaFacturaHojaOpcionDTO> Alicuotas { get; set; } = [];
    }
}
