/*
 * Holds the static questionnaire for the assisted-sales playground and the helpers that judge a
 * set of answers against it. Cuestionario rebuilds every section on each call: P assembles each
 * question with its guided screen, its out-of-web options and a destination from DestinoDe, and
 * Seccion then fills in each question's parent. Visibility rules are condition DTOs, either on a
 * whole question (cuando) or on single options (soloCon). Arbol hands the rebuilt questions and an
 * answer lookup to RelevamientoArbol, which Vigentes and Avance then query. HayQueConfigurar joins
 * a question's destination with its answer text. Modelos is a separate lookup of demo templates.
 */
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;
using QuataTia.Relevamiento;

namespace SabioAPI.Services.Playground;

/// <summary>
/// El cuestionario entero del playground de venta asistida: preguntas, modelos y a dónde va cada
/// respuesta.
///
/// La taxonomía de los destinos la define <see cref="PlaygroundRelevamientoBase"/>; este catálogo
/// sólo asigna cada pregunta a la suya.
///
/// "Base estándar" es un modelo más (<see cref="Modelos"/>). Si sólo se venden servicios, las
/// preguntas de stock y logística no aparecen.
/// </summary>
public static class PlaygroundCatalogo
{
    /// <summary>
    /// Id of the first question in the questionnaire. ConProductos, ConServicios and the explicit
    /// madre of the stock questions in the "negocio" section all point at it, so renaming this
    /// value changes all of them at once.
    /// </summary>
    public const string QueVende = "negocio.vende";

    // Pasos de los circuitos de venta y de compra.
    public const string PasoCotizacion      = "Cotización";
    /// <summary>
    /// Step labels are matched as plain text. They serve as circuit options, as condition values in
    /// SiTiene and as keys in soloCon dictionaries, so changing a label here updates every one of
    /// those uses together.
    /// </summary>
    public const string PasoPedido          = "Pedido";
    public const string PasoPedidoWeb       = "Pedido web (tienda B2B)";
    public const string PasoOrdenTrabajo    = "Orden de trabajo";
    public const string PasoRemito          = "Remito";
    public const string PasoFactura         = "Factura";
    public const string PasoOrdenCompra     = "Orden de compra";
    /// <summary>
    /// Used both as a fixed extra step of the sales circuit and as a soloCon key gated by
    /// ConProductos, and also as a value that makes the remito option of stock.mueve available.
    /// </summary>
    public const string RemitoAgrupado      = "Remito y factura agrupada a fin de mes";
    /// <summary>
    /// Only used as a fixed step offered in the purchase circuit question, next to the
    /// PasoOrdenCompra, PasoRemito and PasoFactura options.
    /// </summary>
    public const string CompraImportacion   = "Importación con despacho";

    // -------------------------------------------------------------------------
    // Modelos de demo, cada uno con la plantilla de la que se siembra. El catálogo es por RUBROS
    // del negocio.
    // -------------------------------------------------------------------------

    public static Modelo? BuscarModelo(string? id)
        => Modelos.FirstOrDefault(m => string.Equals(m.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One demo model, with its business sector, sub-sector, description and the file it is seeded
    /// from. Plantilla can be null by type, but every entry in Modelos sets one.
    /// </summary>
    public sealed record Modelo(
        string Id,
        string Rubro,
        string Subrubro,
        string Descripcion,
        string? Plantilla);

    /// <summary>
    /// BuscarModelo scans this list in order and compares Id with the trimmed input, ignoring case.
    /// For example, " Drogueria " finds the first entry, while null or an unknown id returns null
    /// because no Id matches. Ids should stay unique, since the first match wins. "estandar" is the
    /// catch-all entry for businesses that fit no sector.
    /// </summary>
    public static readonly IReadOnlyList<Modelo> Modelos =
        [
        // Distribución y mayoristas
        new("drogueria",     "Distribuidora",   "Droguería",              "Pedidos de farmacias, lotes y vencimientos, listas por convenio.",                                             "DEMO_DROGUERIA.FDB"),
        new("autopartes",    "Distribuidora",   "Autopartes",             "Catálogo grande por marca y aplicación, vendedores en la calle, cuenta corriente.",                            "DEMO_AUTOPARTES.FDB"),
        new("marketing",     "Distribuidora",   "Comercio y distribución", "La demo de la landing: catálogo B2B, tablero y flujo completo de compra y venta.",                               "DEMO_GENERAL_MARKETING.FDB"),

        // Comercio minorista
        new("mostrador",     "Retail",          "Mostrador multisucursal", "Ticket y factura en mostrador, varias sucursales y cajas.",                                                    "DEMO_MOSTRADOR.FDB"),
        new("concesion",     "Retail",          "Concesión en supermercado", "Puesto en mercado: alto volumen de tickets, cierre diario.",                                                  "DEMO_CONCESION.FDB"),

        // Industria y fabricación
        new("hormigon",      "Fábrica",         "Hormigón y premoldeados", "Producción por pedido, despacho por remito y obra.",                                                            "DEMO_HORMIGON.FDB"),
        new("envases",       "Fábrica",         "Envases",                 "Fábrica con catálogo, listas por cliente y stock de producto terminado.",                                      "DEMO_ENVASES.FDB"),

        // Salud
        new("clinica",       "Salud",           "Clínica con internación", "Prestaciones, financiadores y facturación a obras sociales.",                                                   "DEMO_CLINICA.FDB"),
        new("obrasocial",    "Salud",           "Obra social",             "Afiliados, prestadores y liquidaciones.",                                                                       "DEMO_OBRASOCIAL.FDB"),

        // Construcción y obra
        new("vial",          "Obra",            "Obra vial",               "Certificaciones de obra, equipos y movimiento de suelo.",                                                       "DEMO_VIAL.FDB"),
        new("proyecto",      "Obra",            "Proyecto a medida",       "Presupuesto, anticipo y facturación por avance.",                                                               "DEMO_PROYECTO.FDB"),

        // Servicios
        new("abono",         "Servicios",       "Abono mensual",           "Facturación recurrente por abono y cobranza por débito.",                                                       "DEMO_ABONO.FDB"),
        new("service",       "Servicios",       "Mantenimiento y service", "Órdenes de servicio, repuestos y facturación de horas.",                                                       "DEMO_SERVICE.FDB"),

        // Inmobiliario
        new("lotes",         "Inmobiliario",    "Venta de lotes en cuotas","Planes de cuotas, ajuste e intereses por mora.",                                                                "DEMO_LOTES.FDB"),
        new("fideicomiso",   "Inmobiliario",    "Fideicomiso",             "Fiduciantes, aportes y rendiciones.",                                                                           "DEMO_FIDEICOMISO.FDB"),

        // El cajón: cuando ningún rubro calza, se arma desde la base estándar.
        new("estandar",      "Otro",            "Base estándar",           "La base estándar con datos de ejemplo: cuando ningún rubro calza, se arma desde acá.",                          "BASE_ESTANDAR_CON_DEMO.FDB"),
        ];

    // -------------------------------------------------------------------------
    // Condiciones entre preguntas.
    // -------------------------------------------------------------------------

    private static RelevamientoCondicionDTO Si(string pregunta, params string[] valores)
        => new() { Pregunta = pregunta, Valores = valores.ToList(), Modo = "alguna", SinRespuesta = false };

    /// <summary>
    /// Same as Si, with Modo "alguna", except that SinRespuesta is true. Of the three builders, Si
    /// is the only one that sets SinRespuesta to false. The condition evaluator reads these two
    /// fields, so swapping Si for SiTiene changes how a question behaves while its source question
    /// has no answer yet.
    /// </summary>
    private static RelevamientoCondicionDTO SiTiene(string pregunta, params string[] valores)
        => new() { Pregunta = pregunta, Valores = valores.ToList(), Modo = "alguna", SinRespuesta = true };

    /// <summary>
    /// Uses Modo "salvo" with SinRespuesta true, so the condition is stated by the values to
    /// exclude instead of the values to require.
    /// </summary>
    private static RelevamientoCondicionDTO Salvo(string pregunta, params string[] valores)
        => new() { Pregunta = pregunta, Valores = valores.ToList(), Modo = "salvo", SinRespuesta = true };

    /// <summary>
    /// With "Productos", "Servicios" and "Productos y servicios" as the only choices, excluding
    /// "Servicios" leaves the two answers that include products. ConServicios below does the same,
    /// but excludes "Productos".
    /// </summary>
    private static RelevamientoCondicionDTO ConProductos => Salvo(QueVende, "Servicios");
    private static RelevamientoCondicionDTO ConServicios => Salvo(QueVende, "Productos");
    /// <summary>
    /// Expression-bodied properties build a new DTO on every read, so no two questions share a
    /// condition instance, and editing one question's condition never affects another.
    /// </summary>
    private static RelevamientoCondicionDTO ConStock => Salvo("stock.controla", "No");
    private static RelevamientoCondicionDTO CargaCompras => Salvo("compras.registra", "No");
    /// <summary>
    /// Gates the store questions and the web-order step. Any b2b.quiere answer other than "No"
    /// passes it.
    /// </summary>
    private static RelevamientoCondicionDTO QuiereTienda => Salvo("b2b.quiere", "No");
    /// <summary>
    /// Gates the credit-limit question, the store's account question and the "saldo a favor" return
    /// option.
    /// </summary>
    private static RelevamientoCondicionDTO EnCuentaCorriente => Salvo("ventas.cuenta_corriente", "No");
    /// <summary>
    /// Built with Si and the exact value "Sí". It therefore differs from the
    /// Salvo("posventa.devoluciones", "No") gate used on ventas.devoluciones both in Modo and in
    /// SinRespuesta.
    /// </summary>
    private static RelevamientoCondicionDTO AceptaDevoluciones => Si("posventa.devoluciones", "Sí");
    /// <summary>
    /// Its Pregunta field is reused below as the id of the warranty question itself, so the id and
    /// the condition cannot drift apart.
    /// </summary>
    private static RelevamientoCondicionDTO DaGarantia => Si("posventa.garantia", "Sí");

    // Opciones que sólo se ofrecen si se cumplen sus condiciones.
    private static Dictionary<string, List<RelevamientoCondicionDTO>> Solo(params (string[] Opciones, RelevamientoCondicionDTO[] Condiciones)[] grupos)
    {
        // Keys are option texts, matched ignoring case so that a soloCon entry still finds its
        // option when only the capitalisation differs.
        var solo = new Dictionary<string, List<RelevamientoCondicionDTO>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (opciones, condiciones) in grupos)
        {
            // Every option in a group receives its own copy of that group's conditions. If an
            // option appears in two groups, the later group overwrites the earlier one rather than
            // adding to it.
            foreach (var opcion in opciones)
                solo[opcion] = condiciones.ToList();
        }
        // With no groups the result is an empty dictionary, which P would have produced anyway
        // when soloCon is omitted.
        return solo;
    }

    // -------------------------------------------------------------------------
    // Las preguntas se arman una sección a la vez. La madre de cada pregunta es la primera de sus
    // condiciones que ya apareció antes en la misma sección.
    // -------------------------------------------------------------------------

    public static List<PlaygroundSeccionDTO> Cuestionario()
    {
        // Sections and questions come out in the order written here. Seccion relies on that order
        // to pick parents. For example, ventas.aprobacion gets ventas.circuito as its parent,
        // stock.mueve gets stock.controla and posventa.devoluciones_destino gets
        // posventa.devoluciones. ventas.comisiones, whose condition points at usuarios.vendedores
        // in a later section, gets none. A soloCon key may name an option that is listed only in
        // fijas, as RemitoAgrupado does for ventas.circuito.
        return
        [
            Seccion("negocio", "Negocio",
                P(QueVende, "¿Qué vende?", "opcion",
                    ["Productos", "Servicios", "Productos y servicios"],
                    ayuda: "De esto depende el resto: con servicios solos no se pregunta por stock, depósitos ni logística."),
                P("stock.articulos", "¿Cuántos artículos o servicios distintos tiene en su lista, aproximado?", "numero",
                    ayuda: "Si son muchos, conviene importar su lista real.", madre: QueVende),
                P("stock.unidades", "¿En qué unidades vende?", "multiple",
                    ["Unidad", "Kilo", "Litro", "Metro", "Caja o bulto", "Pack de varias unidades", "Hora", "Jornada", "Mes (abono)", "Visita", "Trabajo o proyecto"],
                    soloCon: Solo(
                        (["Kilo", "Litro", "Metro", "Caja o bulto", "Pack de varias unidades"], [ConProductos]),
                        (["Hora", "Jornada", "Mes (abono)", "Visita", "Trabajo o proyecto"], [ConServicios])),
                    madre: QueVende),
                P("negocio.actividad", "¿Qué hace la empresa?", "multiple",
                    ["Distribución mayorista", "Venta minorista", "Fabricación", "Importación", "Servicio técnico", "Obras y proyectos", "Salud", "Inmobiliaria", "Abonos o suscripciones"],
                    ayuda: "Qué módulos se arman y se muestran.",
                    soloCon: Solo((["Distribución mayorista", "Venta minorista", "Fabricación", "Importación"], [ConProductos]))),
                P("negocio.clientes", "¿A quién le vende?", "multiple",
                    ["Consumidor final", "Comercios", "Empresas", "Estado", "Obras sociales"]),
                P("negocio.clientes_activos", "¿Cuántos clientes activos tiene, aproximado?", "numero"),
                P("negocio.canales", "¿Por dónde le compran?", "multiple",
                    ["Mostrador", "Vendedores en la calle", "Teléfono o WhatsApp", "Telemarketing", "Tienda web B2B", "Tienda online propia", "MercadoLibre"],
                    ayuda: "Vendedores, portal de clientes, tienda B2B, MELI.",
                    soloCon: Solo((["MercadoLibre"], [ConProductos]))),
                P("negocio.facturas_mes", "¿Cuántas facturas emite por mes, aproximado?", "numero", ayuda: "Volumen de la demo y de la migración."),
                P("negocio.whatsapp", "¿Atiende a sus clientes por WhatsApp?", "sino", ayuda: "Selrovik por WhatsApp y el CRM."),
                P("negocio.sistema_actual", "¿Qué sistema usa hoy?", "texto", ayuda: "Para planear la migración de sus datos.")),

            Seccion("empresa", "Empresa",
                P("empresa.condicion_iva", "¿Cuál es su condición frente al IVA?", "opcion",
                    ["Responsable inscripto", "Monotributo", "Exento"],
                    ayuda: "Define qué letras de factura emite (A/B o C)."),
                P("empresa.ingresos_brutos", "¿Cómo tributa ingresos brutos?", "opcion",
                    ["Local (una provincia)", "Convenio multilateral", "Exento"],
                    ayuda: "Percepciones, retenciones y padrones."),
                P("empresa.provincia", "¿En qué provincia y localidad está la casa central?", "texto",
                    ayuda: "Ingresos brutos, padrones y datos de ejemplo de la zona."),
                P("empresa.razones_sociales", "¿Cuántas razones sociales (CUIT) factura?", "numero", ayuda: "Más de una: varias empresas en el mismo sistema."),
                P("empresa.sucursales", "¿Cuántas sucursales o locales tiene?", "numero", ayuda: "Sucursales, depósitos y unidades de negocio."),
                P("empresa.puntos_venta", "¿Cuántos puntos de venta de ARCA usa?", "numero", ayuda: "Un talonario por punto de venta y tipo.")),

            Seccion("ventas", "Ventas",
                P("ventas.circuito", "¿Cómo son los circuitos de venta?", "circuitos",
                    opciones: [PasoCotizacion, PasoPedido, PasoPedidoWeb, PasoOrdenTrabajo, PasoRemito, PasoFactura],
                    ayuda: "Armá cada circuito con sus pasos, en el orden en que pasan. Casi siempre son varios (mostrador, vendedores, tienda): el primero es el principal y arma la regla de comprobantes (REGLACOMPR). Los flujos reales de la base se ven en «Flujos».",
                    soloCon: Solo(
                        ([PasoRemito, RemitoAgrupado], [ConProductos]),
                        ([PasoOrdenTrabajo], [ConServicios]),
                        ([PasoPedidoWeb], [QuiereTienda])),
                    fijas: [RemitoAgrupado, "Ticket de caja", "Plan mensual (abono)", "Cuotas (inmobiliario)", "Factura a obra social"]),
                P("ventas.aprobacion", "¿Los pedidos se aprueban (crédito, precio, stock) antes de despacharse?", "sino",
                    cuando: [SiTiene("ventas.circuito", PasoPedido, PasoPedidoWeb)]),
                P("ventas.espresu", "¿Hay venta o compra fuera de IVA?", "sino", ayuda: "Otro mayor (ESPRESU, PRESUP=1); no es una cotización."),
                P("ventas.cuenta_corriente", "¿Les vende en cuenta corriente?", "sino", ayuda: "Cuentas con saldo, vencimientos y recibos."),
                P("ventas.limite_credito", "¿Controla un límite de crédito por cliente?", "sino",
                    cuando: [EnCuentaCorriente]),
                P("ventas.condiciones", "¿Con qué condiciones de pago vende?", "multiple", ["Contado", "15 días", "30 días", "60 días o más", "Cheques diferidos"]),
                P("ventas.medios_cobro", "¿Cómo le pagan?", "multiple", ["Efectivo", "Transferencia", "Cheques", "eCheq", "Tarjeta", "Mercado Pago", "Débito automático"]),
                P("ventas.comisiones", "¿Les paga comisiones a los vendedores?", "sino",
                    cuando: [Salvo("usuarios.vendedores", "0")])),

            Seccion("posventa", "Devoluciones y garantías",
                P("posventa.devoluciones", "¿Acepta devoluciones o cambios?", "sino", ayuda: "La política de devolución, para armar cómo se resuelve cada una."),
                P("ventas.devoluciones", "¿Cómo resuelve una devolución?", "multiple",
                    ["Nota de crédito con devolución de mercadería", "Nota de crédito sólo por importe", "Cambio por otro producto", "Saldo a favor en la cuenta corriente", "Devolución del dinero"],
                    ayuda: "Si la mercadería vuelve, la nota de crédito la tiene que devolver al stock.",
                    cuando: [Salvo("posventa.devoluciones", "No")],
                    soloCon: Solo(
                        (["Nota de crédito con devolución de mercadería", "Cambio por otro producto"], [ConProductos]),
                        (["Saldo a favor en la cuenta corriente"], [EnCuentaCorriente]))),
                P("posventa.devoluciones_plazo", "¿Cuántos días tiene el cliente para devolver?", "numero",
                    cuando: [AceptaDevoluciones]),
                P("posventa.devoluciones_motivos", "¿Por qué motivos acepta una devolución?", "multiple",
                    ["Falla o defecto", "Error en el pedido o en la entrega", "Vencido o próximo a vencer", "Arrepentimiento del cliente", "Mercadería en consignación sin vender"],
                    cuando: [AceptaDevoluciones],
                    soloCon: Solo((["Vencido o próximo a vencer", "Mercadería en consignación sin vender"], [ConProductos]))),
                P("posventa.devoluciones_destino", "¿Qué pasa con la mercadería devuelta?", "multiple",
                    ["Vuelve al stock para vender", "Va a un depósito de devoluciones o de segunda", "Se devuelve al proveedor", "Se da de baja"],
                    cuando: [AceptaDevoluciones, ConProductos]),
                P("posventa.devoluciones_autoriza", "¿Quién autoriza una devolución?", "opcion",
                    ["El vendedor", "Un supervisor o administración", "Nadie: se acepta siempre"],
                    cuando: [AceptaDevoluciones]),
                P(DaGarantia.Pregunta, "¿Da garantía sobre lo que vende?", "sino", ayuda: "Si es por unidad, van los números de serie (en Stock)."),
                P("posventa.garantia_quien", "¿Quién responde por la garantía?", "multiple",
                    ["La empresa", "El fabricante o el proveedor"],
                    cuando: [DaGarantia]),
                P("posventa.garantia_plazo", "¿Cuánto dura la garantía?", "texto",
                    ayuda: "Por ejemplo: 6 meses, o 12 meses según el producto.",
                    cuando: [DaGarantia]),
                P("posventa.garantia_resuelve", "¿Cómo resuelve un reclamo de garantía?", "multiple",
                    ["Repara", "Cambia por uno nuevo", "Devuelve el dinero (nota de crédito)", "Lo manda al fabricante o al proveedor"],
                    cuando: [DaGarantia]),
                P("posventa.garantia_seguimiento", "¿Necesita seguir cada reclamo (quién lo trajo, qué tiene y en qué estado está)?", "sino",
                    cuando: [DaGarantia], ayuda: "Para decidir cómo se registran los reclamos.")),

            Seccion("facturacion", "Facturación e impuestos",
                P("ventas.electronica", "¿Factura electrónica (CAE) o controlador fiscal?", "opcion",
                    ["Factura electrónica", "Controlador fiscal", "Las dos"],
                    ayuda: "La demo factura contra la homologación de ARCA (CAE de prueba, sin validez fiscal)."),
                P("ventas.fce", "¿Emite factura de crédito electrónica MiPyME (a grandes empresas)?", "sino"),
                P("ventas.exporta", "¿Exporta (factura E)?", "sino"),
                P("ventas.percepciones", "¿Qué percepciones hace?", "multiple", ["IVA", "Ingresos brutos", "Ninguna"]),
                P("compras.retenciones", "¿Es agente de retención?", "multiple", ["Ganancias", "IVA", "Ingresos brutos", "SUSS", "No"])),

            Seccion("precios", "Precios",
                P("precios.listas", "¿Cuántas listas de precios maneja?", "numero"),
                P("precios.armado", "¿Cómo arma el precio?", "multiple", ["Costo + margen", "Lista del proveedor con descuentos", "Costo en dólares por la cotización", "Lo carga a mano"]),
                P("precios.actualizacion", "¿Cómo actualiza los precios?", "multiple", ["El proveedor manda una lista (Excel o PDF)", "A mano, por porcentaje", "Por la cotización del dólar", "Casi no cambian"]),
                P("precios.monedas", "¿En qué moneda tiene los precios?", "multiple", ["Pesos", "Dólares"]),
                P("precios.descuentos", "¿Hace descuentos por cliente, rubro o cantidad?", "sino"),
                P("precios.vendedor_edita", "¿El vendedor puede cambiar el precio en el pedido?", "sino"),
                P("precios.con_iva", "¿Los precios de lista incluyen IVA?", "sino")),

            Seccion("stock", "Stock y logística",
                P("stock.controla", "¿Controla stock en el sistema?", "sino",
                    cuando: [ConProductos]),
                P("stock.mueve", "¿Qué comprobante mueve el stock?", "multiple",
                    ["El remito", "La factura o el ticket", "El ajuste o la transferencia de stock", "Ninguno"],
                    ayuda: "AFESTK/SIGSTK de FAC, REM y NCR.",
                    cuando: [ConStock, ConProductos],
                    soloCon: Solo((["El remito"],
                        [SiTiene("ventas.circuito", PasoRemito, RemitoAgrupado)]))),
                P("stock.depositos", "¿Cuántos depósitos?", "numero",
                    cuando: [ConStock, ConProductos]),
                P("stock.lotes", "¿Trabaja con lotes o vencimientos?", "sino",
                    cuando: [ConStock, ConProductos]),
                P("stock.series", "¿Trabaja con números de serie?", "sino",
                    cuando: [ConStock, ConProductos], ayuda: "Sólo si de verdad los controla (NROSSERIES)."),
                P("stock.inventario", "¿Cómo hace el inventario?", "multiple",
                    ["Inventario completo periódico", "Conteos parciales", "No hace"],
                    cuando: [ConStock, ConProductos]),
                P("stock.codigos_barra", "¿Usa códigos de barra?", "sino",
                    cuando: [ConProductos]),
                P("stock.produce", "¿Fabrica o arma productos (producción, fórmulas)?", "sino",
                    cuando: [ConProductos]),
                P("stock.logistica", "¿Cómo entrega?", "multiple",
                    ["Reparto propio", "Transporte tercerizado", "Retira el cliente", "Picking con colector"],
                    cuando: [ConProductos])),

            Seccion("compras", "Compras y proveedores",
                P("compras.registra", "¿Carga las compras en el sistema?", "sino"),
                P("compras.circuito", "¿Cómo son los circuitos de compra?", "circuitos",
                    opciones: [PasoOrdenCompra, PasoRemito, PasoFactura],
                    cuando: [CargaCompras],
                    ayuda: "Armá cada circuito con sus pasos, en orden. Pueden ser varios (reposición con orden de compra, gastos con factura directa, importaciones).",
                    fijas: [CompraImportacion]),
                P("compras.proveedores", "¿Con cuántos proveedores trabaja, aproximado?", "numero",
                    cuando: [CargaCompras]),
                P("compras.facturas_mes", "¿Cuántas facturas de proveedores recibe por mes?", "numero",
                    cuando: [CargaCompras]),
                P("compras.carga", "¿Cómo carga las facturas de los proveedores?", "multiple",
                    ["A mano", "Desde el PDF o el mail (con IA)", "Las carga el contador"],
                    cuando: [CargaCompras]),
                P("compras.gastos", "¿Cómo carga los gastos (servicios, impuestos, viáticos)?", "multiple",
                    ["Como factura de proveedor", "Como gasto sin proveedor", "Por caja chica", "Los carga el contador"],
                    cuando: [CargaCompras]),
                P("compras.pagos", "¿Cómo les paga?", "multiple",
                    ["Orden de pago con retenciones", "Pago simple", "Transferencia sin comprobante"],
                    cuando: [CargaCompras]),
                P("compras.importa", "¿Importa mercadería (despachos, costos en dólares)?", "sino",
                    cuando: [CargaCompras, ConProductos]),
                P("usuarios.portal_proveedores", "¿Sus proveedores entrarían a ver sus pagos y retenciones?", "sino",
                    cuando: [CargaCompras])),

            Seccion("tesoreria", "Tesorería y contabilidad",
                P("tesoreria.cajas", "¿Cuántas cajas maneja?", "numero"),
                P("tesoreria.bancos", "¿Con cuántos bancos trabaja?", "numero"),
                P("tesoreria.cheques", "¿Recibe o emite cheques (también eCheq)?", "sino"),
                P("tesoreria.conciliacion", "¿Concilia los bancos?", "sino", cuando: [Salvo("tesoreria.bancos", "0")],
                    ayuda: "La conciliación lee el extracto con IA."),
                P("tesoreria.tarjetas", "¿Cobra con tarjeta y liquida los cupones?", "sino",
                    cuando: [SiTiene("ventas.medios_cobro", "Tarjeta")]),
                P("contabilidad.lleva", "¿Dónde lleva la contabilidad?", "opcion",
                    ["En el sistema", "La lleva un contador externo con otro sistema", "No lleva"]),
                P("contabilidad.centros_costo", "¿Usa centros de costo?", "sino")),

            Seccion("b2b", "Tienda B2B",
                P("b2b.quiere", "¿Quiere que sus clientes le compren por una tienda web?", "sino",
                    ayuda: "El portal se arma como tienda B2B con los casos de uso del cliente."),
                P("b2b.quien_compra", "¿Quién compra por la tienda?", "multiple",
                    ["Clientes con cuenta", "Vendedores para sus clientes", "Cualquiera que se registre"],
                    cuando: [QuiereTienda]),
                P("b2b.precios", "¿Muestra los precios?", "opcion",
                    ["Siempre", "Sólo con la sesión iniciada", "No"],
                    cuando: [QuiereTienda]),
                P("b2b.stock", "¿Muestra el stock?", "opcion",
                    ["La cantidad", "Un semáforo (hay / poco / no hay)", "No"],
                    cuando: [QuiereTienda, ConProductos]),
                P("b2b.pedido", "¿Qué genera la compra en la tienda?", "multiple",
                    ["Un pedido para aprobar", "La factura directa"],
                    cuando: [QuiereTienda]),
                P("usuarios.portal_clientes", "¿Sus clientes entrarían a ver su cuenta corriente?", "sino",
                    cuando: [EnCuentaCorriente])),

            Seccion("usuarios", "Usuarios",
                P("usuarios.internos", "¿Cuántas personas van a usar el sistema adentro?", "numero"),
                P("usuarios.vendedores", "¿Cuántos vendedores tiene?", "numero"),
                P("usuarios.perfiles", "¿Qué perfiles hay?", "multiple",
                    ["Administración", "Ventas", "Compras", "Depósito", "Tesorería", "Logística", "Gerencia", "Contador externo"],
                    ayuda: "Un usuario demo por perfil.",
                    soloCon: Solo((["Depósito", "Logística"], [ConProductos]), (["Compras"], [CargaCompras])))),

            Seccion("demo", "La demo",
                P("demo.mostrar", "¿Qué quiere ver en la demo?", "multiple",
                    ["Ventas", "Cobranzas", "Stock", "Compras", "Contabilidad", "Tableros", "Selrovik (IA)", "CRM", "Tienda B2B", "Logística"],
                    soloCon: Solo((["Stock", "Logística"], [ConProductos]), (["Compras"], [CargaCompras]), (["Tienda B2B"], [QuiereTienda]))),
                P("demo.datos_reales", "¿Qué datos reales suyos cargamos?", "multiple",
                    ["Artículos", "Clientes", "Listas de precios", "Ninguno"],
                    ayuda: "Se importan desde su Excel; la demo vence y se borra."),
                P("demo.color", "¿Color principal de su marca (hex)?", "texto", ayuda: "Colores del portal de la demo."),
                P("demo.fecha", "¿Cuándo es la presentación?", "texto"),
                P("demo.notas", "¿Algo más que tengamos que saber del caso?", "texto")),
        ];
    }

    /// <summary>
    /// Lists every question id regardless of conditions, ignoring case. Ids in Retiradas are not
    /// part of it, because Cuestionario never creates them.
    /// </summary>
    public static HashSet<string> IdsPreguntas()
        => Cuestionario()
            .SelectMany(s => s.Preguntas)
            .Select(p => p.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The answer lookup returns null for ids missing from respuestas and defers to that
    /// dictionary's own comparer. Whether lookups ignore case therefore depends on the dictionary
    /// the caller passes in.
    /// </summary>
    public static RelevamientoArbol Arbol(IReadOnlyDictionary<string, string> respuestas)
        => new(Cuestionario().SelectMany(s => s.Preguntas),
            id => respuestas.TryGetValue(id, out var valor) ? valor : null);

    // Las respuestas que siguen valiendo según el árbol.
    public static Dictionary<string, string> Vigentes(IReadOnlyDictionary<string, string> respuestas)
    {
        // One tree is built for the whole answer set, so every id is judged against the same
        // answers, including answers that may themselves be dropped.
        var arbol = Arbol(respuestas);
        // The result ignores case in its keys, so two input keys that differ only in case collapse
        // into one entry, and the one enumerated last wins.
        var vigentes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in respuestas.Keys)
        {
            // The tree decides both whether an answer still counts and what value it keeps. Only a
            // non-null result is copied, so answers hidden by a change upstream fall out of the
            // result.
            var valor = arbol.Valor(id);
            if (valor != null)
                vigentes[id] = valor;
        }
        return vigentes;
    }

    // Cuántas preguntas aplican y cuántas de ellas ya están respondidas.
    public static (int, int) Avance(IReadOnlyDictionary<string, string> respuestas)
    {
        // The counts are always taken against a freshly rebuilt question set and the tree for
        // these exact answers, so they change as soon as one answer opens or closes other
        // questions.
        var arbol = Arbol(respuestas);
        var aplican = Cuestionario()
            .SelectMany(s => s.Preguntas)
            .Where(arbol.Aplica)
            .ToList();
        // The first number is the count of applicable questions and the second is how many of
        // those the tree reports as answered. Answers to questions that do not apply are not
        // counted, so the second number never exceeds the first.
        return (aplican.Count, aplican.Count(p => arbol.Respondida(p.Id)));
    }

    /// <summary>
    /// Parents are searched only among the questions earlier in this same section. A condition on a
    /// question from another section never yields a parent.
    /// </summary>
    private static PlaygroundSeccionDTO Seccion(string id, string titulo, params PlaygroundPreguntaDTO[] preguntas)
    {
        // Ignores case, matching the comparer used for ids everywhere else in this class.
        var anteriores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pregunta in preguntas)
        {
            // An explicit madre passed to P is kept. Otherwise the parent is the first condition,
            // in cuando order, whose question appeared earlier. A question with no conditions
            // keeps a null parent. This changes the DTOs that were passed in.
            pregunta.Madre ??= pregunta.Cuando.Select(c => c.Pregunta).FirstOrDefault(anteriores.Contains);
            // The id is added only after the parent is resolved, so a question whose condition
            // points at itself is never its own parent.
            anteriores.Add(pregunta.Id);
        }
        return new PlaygroundSeccionDTO { Id = id, Titulo = titulo, Preguntas = preguntas.ToList() };
    }

    private static PlaygroundPreguntaDTO P(
        string id,
        string texto,
        string tipo,
        List<string>? opciones = null,
        string? ayuda = null,
        List<RelevamientoCondicionDTO>? cuando = null,
        Dictionary<string, List<RelevamientoCondicionDTO>>? soloCon = null,
        List<string>? fijas = null,
        string? madre = null)
    {
        // Only ids listed in Guiados get a screen. For every other id both Pantalla and
        // PantallaNombre stay null.
        var pantalla = Guiados.GetValueOrDefault(id);
        // Every collection falls back to an empty one, so readers never see null lists.
        // FueraDeLaWeb is a new list copied from the shared array. P reads Guiados and
        // HoyFueraDeLaWeb, which C# initialises in textual order, so Cuestionario must never be
        // called from a static initializer placed above them.
        return new PlaygroundPreguntaDTO
        {
            Id = id,
            Texto = texto,
            Tipo = tipo,
            Opciones = opciones ?? [],
            Fijas = fijas ?? [],
            Cuando = cuando ?? [],
            OpcionesCuando = soloCon ?? new Dictionary<string, List<RelevamientoCondicionDTO>>(),
            Madre = madre,
            Ayuda = ayuda,
            Destino = DestinoDe(id),
            Pantalla = pantalla?.Codigo,
            PantallaNombre = pantalla?.Nombre,
            FueraDeLaWeb = (HoyFueraDeLaWeb.GetValueOrDefault(id) ?? []).ToList()
        };
    }

    // Preguntas retiradas del cuestionario.
    public static readonly IReadOnlySet<string> Retiradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ventas.comprobantes", "ventas.cotizacion"
    };

    // Preguntas que se completan mirando una pantalla: traen con qué pantalla van.
    public sealed record PantallaGuiada(string Codigo, string Nombre);

    /// <summary>
    /// Maps each question id to the screen code and screen name shown with it, matching ids
    /// regardless of case. Membership here also makes DestinoDe return "GUIADO" unless the base
    /// class lists the id as applying on its own.
    /// </summary>
    private static readonly Dictionary<string, PantallaGuiada> Guiados = new(StringComparer.OrdinalIgnoreCase)
    {
        ["empresa.sucursales"]    = new("ABMDEPOSIT", "Sucursales"),
        ["stock.depositos"]       = new("ABMDEPOSI", "Depósitos"),
        ["stock.unidades"]        = new("ABMUNIDAD", "Unidades"),
        ["precios.monedas"]       = new("ABMMONEDAS", "Monedas"),
        ["precios.actualizacion"] = new("ACTUARAPID", "Actualización rápida de precios"),
        ["tesoreria.cajas"]       = new("ABMCAJAS", "Cajas"),
        ["tesoreria.bancos"]      = new("ABMBANCOS", "Bancos"),
        ["contabilidad.centros_costo"] = new("ABMCENCOST", "Centros de costo"),
        ["usuarios.vendedores"]   = new("ABMVENDED", "Vendedores"),
    };

    // Respuestas que van a Selrovik además de las que define la base del relevamiento.
    private static readonly HashSet<string> SinCamino = new(StringComparer.OrdinalIgnoreCase)
    {
        "negocio.whatsapp",
        "ventas.cuenta_corriente", "ventas.medios_cobro", "ventas.devoluciones", "ventas.electronica",
        "precios.armado", "precios.vendedor_edita",
        "stock.controla", "stock.codigos_barra", "stock.logistica",
        "compras.gastos", "compras.importa", "usuarios.portal_proveedores",
        "tesoreria.cheques", "tesoreria.tarjetas",
        "contabilidad.lleva",
        "b2b.quiere", "b2b.quien_compra", "usuarios.portal_clientes"
    };

    // Opciones que hoy se resuelven fuera de la web.
    private static readonly Dictionary<string, string[]> HoyFueraDeLaWeb = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ventas.circuito"] = ["Ticket de caja"],
        ["ventas.electronica"] = ["Controlador fiscal", "Las dos"]
    };

    // Preguntas que hay que configurar aunque la respuesta sea "No", "Ninguna", "Ninguno" o 0.
    private static readonly HashSet<string> ElNoConfigura = new(StringComparer.OrdinalIgnoreCase)
    {
        "stock.controla", "precios.con_iva", "precios.vendedor_edita", "b2b.precios", "b2b.stock"
    };

    /// <summary>
    /// Returns false for a blank answer, and also when ImplementacionDestinos rejects the
    /// question's destination. Otherwise any answer counts, except the trimmed exact texts "No",
    /// "Ninguna", "Ninguno" and "0", unless the id is in ElNoConfigura. The text comparison is
    /// ordinal and case-sensitive. So ("stock.depositos", " 0 ") is false, a lowercase "no" counts
    /// as an answer, and ("precios.con_iva", "No") still passes the text test.
    /// </summary>
    public static bool HayQueConfigurar(string id, string? respuesta)
        => !string.IsNullOrWhiteSpace(respuesta)
        && ImplementacionDestinos.Configura(DestinoDe(id))
        && (ElNoConfigura.Contains(id)
            || (respuesta.Trim() != "No" && respuesta.Trim() != "Ninguna" && respuesta.Trim() != "Ninguno"
                && respuesta.Trim() != "0"));

    public static string DestinoDe(string id)
    {
        // The order of checks decides the destination when an id sits in several sets. A question
        // that applies on its own wins over a guided screen, and a guided screen wins over Selrovik.
        // For example, a guided id that is also in ParaSelrovik still ends up as "GUIADO".
        if (PlaygroundRelevamientoBase.SeAplicanSolas.Contains(id)) return "SOLA";
        // Checked only after the set of questions that apply on their own, so an id in both sets
        // keeps "SOLA".
        if (Guiados.ContainsKey(id)) return "GUIADO";
        // SinCamino adds Selrovik destinations on top of the base ones; both sets lead to the same
        // result.
        if (PlaygroundRelevamientoBase.ParaSelrovik.Contains(id) || SinCamino.Contains(id)) return "SELROVIK";
        // Any id found in none of the four sets ends up here, including ids that are not in the
        // questionnaire at all. No input is rejected.
        return "INFORMA";
    }
}
