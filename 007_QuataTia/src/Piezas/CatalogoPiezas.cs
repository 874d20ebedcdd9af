/*
 * Defines a fixed, in-memory catalogue of seven sectors for the simulator, where each RubroPiezas
 * bundles base screens, switchable pieces, a display flow, suggested questions and sometimes a
 * closing note. Callers find a sector by id with Buscar, or with DelModelo for an already loaded
 * base, which tries the sector's modelo, then its id, then its display name. Todas merges the
 * pieces of all sectors into one list with no repeated id. Pantallas gathers every screen a sector
 * can show, and PantallasOcultas works out which of those screens disappear when a set of pieces
 * is switched off. Nothing changes after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.Piezas;

/// <summary>El catálogo de rubros que arma el simulador.
///
/// Cada rubro trae sus pantallas base, las piezas que el cliente puede prender
/// o apagar, el flujo que se le muestra y las preguntas sugeridas. Una pieza es
/// una función del programa: apagarla saca las pantallas que sólo ella trae.</summary>
public static class CatalogoPiezas
{
    /// <summary>Prefijo de un alias de pantalla de la vitrina.</summary>
    public const string PrefijoAliasVitrina = "vitrina_";

    // Pantallas de tesorería y de compras que comparten casi todos los rubros.
    private static readonly string[] Tesoreria = { "CUENTASCTE", "COMPRO-REC", "CONSCOMCOB", "MAINCAJAS", "CONSULCHE3", "LIBROBANCO" };
    /// <summary>
    /// Both arrays are joined into the sectors' base screen lists through Concat, so they must be
    /// declared above Rubros. Static fields are initialised in textual order, and if Rubros came
    /// first, Concat would receive null and type initialization would fail. Every sector appends
    /// Tesoreria. Six sectors append Compras, while salud writes the same five purchase codes
    /// inline before adding Tesoreria and one more code. Editing either array changes the base
    /// screens of every sector that uses it. A code repeated between an array and a sector's own
    /// list does no harm, because Pantallas removes duplicates and PantallasOcultas works on sets.
    /// </summary>
    private static readonly string[] Compras = { "COMPRO-COM", "CONSCOMCOM", "ABMPROVEED", "CTACTECOM", "COMPRO-PAG" };

    /// <summary>
    /// Catalogue order matters. Todas called without a sector keeps the first piece it finds for
    /// each id, so the distribuidora versions of tienda-b2b, vendedores, series and dos-monedas win
    /// over the later ones. Each sector keeps three cross references that a new entry should
    /// follow: every piezasVitrina id names one of its own piezas, every aparece value names one of
    /// its flujo step ids, and the fourth PasoFlujo argument, where given, is one of its piece ids.
    /// Flow steps may omit their screen, as fabrica's remito and inmobiliario's venta do, and
    /// Pantallas drops those nulls. Arguments are named, so their order can differ between entries.
    /// </summary>
    public static readonly IReadOnlyList<RubroPiezas> Rubros = new[]
    {
        new RubroPiezas("distribuidora", "Distribuidora", "marketing",
            descripcion: "Una distribuidora mayorista: pedidos, remitos, facturas, stock, compras y cobranzas.",
            textoFlujo: "Tu flujo de venta",
            pantallasBase: new List<string> { "CONSCOMPED", "CNOCON-COT", "CNOCON-PED", "CNOCON-REM", "COMPRO-FAC", "COMPRO-NCR", "CONSCOMVEN", "ABMCLIENTE", "CONSLISPRE", "ABMARTICUL", "CONSDETELE", "CONSMOVSTK", "CNOCON-OC1", "CNOCON-RCO" }
                .Concat(Compras).Concat(Tesoreria).ToArray(),
            columnaDefault: "CONSCOMPED",
            piezas: new[]
            {
                new Pieza("tienda-b2b", "Tienda B2B", "Tus clientes te compran por la web.", quiere: "b2b.quiere",
                    rutas: new[] { "B2BACTIVI" },
                    recomendacion: "Con la tienda, el cliente arma el pedido con su lista y su descuento, y entra solo al sistema.",
                    sinPieza: "Sin tienda, los pedidos los carga tu equipo: por teléfono, por WhatsApp o en el mostrador.",
                    aparece: "pedido", detalle: "también entra de la tienda"),
                new Pieza("picking", "Depósito con picking", "Se prepara el pedido antes de remitir.", quiere: "stock.logistica",
                    rutas: new[] { "BUHOEQUIPO", "ABMUBICACI" },
                    recomendacion: "Con picking, el pedido pasa por el depósito: se prepara con Búho Picking y recién ahí se remite.",
                    sinPieza: "Sin picking, el pedido pasa directo al remito.",
                    etiquetaSolicitud: "Picking con colector"),
                new Pieza("vendedores", "Vendedores en la calle", "Cada vendedor con su cartera.", quiere: "negocio.canales",
                    rutas: new[] { "ABMVENDED" },
                    recomendacion: "Con vendedores, cada pedido y cada cliente quedan con su vendedor.",
                    sinPieza: "Sin vendedores, las ventas no se reparten por vendedor.",
                    aparece: "pedido", detalle: "con su vendedor",
                    etiquetaSolicitud: "Vendedores en la calle"),
                new Pieza("dos-monedas", "Dos monedas", "Precios en pesos y en dólares.", quiere: "precios.monedas",
                    rutas: new[] { "ABMMONEDAS", "ABMCOTIZA" },
                    recomendacion: "Con dos monedas, cargás la cotización del día y los comprobantes pueden ir en pesos o en dólares.",
                    sinPieza: "Con una sola moneda, todo va en pesos y no hay cotización que cargar.",
                    aparece: "factura", detalle: "en pesos o en dólares",
                    etiquetaSolicitud: "Dólares"),
                new Pieza("series", "Números de serie", "Cada unidad con su número.", quiere: "stock.series",
                    rutas: Array.Empty<string>(),
                    recomendacion: "Con números de serie, el remito pide el número de cada unidad y queda a quién se le vendió.",
                    sinPieza: "Sin números de serie, el stock se lleva por cantidad.",
                    aparece: "remito", detalle: "con el número de serie de cada unidad"),
                new Pieza("lotes", "Lotes y vencimientos", "Stock por lote, con su vencimiento.", quiere: "stock.lotes",
                    rutas: Array.Empty<string>(),
                    recomendacion: "Con lotes, cada movimiento de stock lleva su lote y su vencimiento.",
                    sinPieza: "Sin lotes, el stock se lleva por artículo.",
                    aparece: "remito", detalle: "con lote y vencimiento"),
            },
            piezasVitrina: new[] { "tienda-b2b", "picking", "vendedores", "dos-monedas" },
            flujo: new[]
            {
                new PasoFlujo("pedido", "Pedido", null, null, null, "CNOCON-PED"),
                new PasoFlujo("preparacion", "Preparación", "en el depósito", "picking", "sin picking", "BUHOEQUIPO"),
                new PasoFlujo("remito", "Remito", "mueve el stock", null, null, "CNOCON-REM"),
                new PasoFlujo("factura", "Factura", null, null, null, "COMPRO-FAC"),
                new PasoFlujo("cobranza", "Cobranza", "baja la cuenta corriente", null, null, "COMPRO-REC"),
            },
            preguntasSugeridas: new[] { "¿Cómo se carga un pedido?", "¿Qué trae la tienda B2B?", "¿Cómo sería sin picking?" },
            aclaracion: "Búho Picking es una app de Android para el depósito. " +
                        "El mostrador con teclado y el POSNET siguen en escritorio."),

        new RubroPiezas("comercio", "Comercio", "mostrador",
            descripcion: "Un comercio con sucursales: ventas, cajas, stock por sucursal y compras.",
            textoFlujo: "Tu flujo de venta",
            pantallasBase: new List<string> { "CONSCOMVEN", "COMPRO-FAC", "COMPRO-NCR", "CNOCON-PED", "CNOCON-REM", "ABMCLIENTE", "CONSLISPRE", "ABMARTICUL", "CONSDETELE", "CONSMOVSTK", "ACTUARAPID", "CNOCON-OC1", "CNOCON-RCO" }
                .Concat(Compras).Concat(Tesoreria).ToArray(),
            columnaDefault: "CONSCOMVEN",
            piezas: new[]
            {
                new Pieza("sucursales", "Varias sucursales", "Cada local con su depósito y su stock.", quiere: "empresa.sucursales",
                    rutas: new[] { "ABMDEPOSIT", "ABMDEPOSI" },
                    recomendacion: "Con sucursales, cada local vende de su depósito y el stock se ve por sucursal.",
                    sinPieza: "Con un solo local, hay un depósito y un solo stock.",
                    aparece: "factura", detalle: "desde la sucursal que vende"),
                new Pieza("tienda-b2b", "Tienda B2B", "Tus clientes te compran por la web.", quiere: "b2b.quiere",
                    rutas: new[] { "B2BACTIVI" },
                    recomendacion: "Con la tienda, el cliente arma el pedido por la web y descuenta del mismo stock que el mostrador.",
                    sinPieza: "Sin tienda, se vende sólo en el local."),
                new Pieza("series", "Números de serie", "Cada equipo con su número.", quiere: "stock.series",
                    rutas: Array.Empty<string>(),
                    recomendacion: "Con números de serie, la venta pide el número de cada unidad y queda a quién se le vendió.",
                    sinPieza: "Sin números de serie, el stock se lleva por cantidad.",
                    aparece: "factura", detalle: "con el número de serie de cada unidad"),
                new Pieza("cuenta-corriente", "Venta en cuenta corriente", "Clientes que pagan después.", quiere: "ventas.cuenta_corriente",
                    rutas: Array.Empty<string>(),
                    recomendacion: "Con cuenta corriente, la factura queda como saldo del cliente y se cancela con un recibo.",
                    sinPieza: "Sin cuenta corriente, todo se cobra en el momento."),
                new Pieza("dos-monedas", "Dos monedas", "Precios en pesos y en dólares.", quiere: "precios.monedas",
                    rutas: new[] { "ABMMONEDAS", "ABMCOTIZA" },
                    recomendacion: "Con dos monedas, cargás la cotización del día y los precios pueden estar en dólares.",
                    sinPieza: "Con una sola moneda, todo va en pesos y no hay cotización que cargar.",
                    etiquetaSolicitud: "Dólares"),
            },
            piezasVitrina: new[] { "sucursales", "cuenta-corriente" },
            flujo: new[]
            {
                new PasoFlujo("pedido-web", "Pedido web", "lo arma el cliente", "tienda-b2b", "sin tienda", "CNOCON-PED"),
                new PasoFlujo("factura", "Factura", "mueve el stock", null, null, "COMPRO-FAC"),
                new PasoFlujo("cobro", "Cobro", "entra a la caja", null, null, "MAINCAJAS"),
                new PasoFlujo("recibo", "Recibo", "cancela el saldo del cliente", "cuenta-corriente", "sin cuenta corriente", "COMPRO-REC"),
            },
            preguntasSugeridas: new[] { "¿Cómo se ve el stock de cada sucursal?", "¿Cómo se cierra la caja?", "¿Se puede vender en cuenta corriente?" },
            aclaracion: "El punto de venta rápido y la impresión fiscal siguen en escritorio."),

        new RubroPiezas("fabrica", "Fábrica", "hormigon",
            descripcion: "Una fábrica de premoldeados: cotizaciones, pedidos por obra, facturación, compras y stock.",
            textoFlujo: "Tu flujo de venta",
            pantallasBase: new List<string> { "CONSCOMVEN", "CONSCOMPED", "CNOCON-PED", "COMPRO-FAC", "COMPRO-NCR", "CONSLISPRE", "ABMARTICUL", "CONSDETELE", "CONSMOVSTK", "CNOCON-OCO", "CNOCON-RCO" }
                .Concat(Compras).Concat(Tesoreria).ToArray(),
            columnaDefault: "CONSCOMVEN",
            piezas: new[]
            {
                new Pieza("cotizacion", "Cotización antes del pedido", "Se cotiza y, si se aprueba, pasa a pedido.", quiere: "ventas.circuito",
                    rutas: new[] { "CNOCON-COT" },
                    recomendacion: "Con cotización, el circuito arranca cotizando: lo aprobado se convierte en pedido sin volver a cargarlo.",
                    sinPieza: "Sin cotización, el circuito arranca en el pedido.",
                    etiquetaSolicitud: "Cotización"),
                new Pieza("centros-costo", "Centros de costo", "Cada obra, un centro de costo.", quiere: "contabilidad.centros_costo",
                    rutas: new[] { "ABMCENCOST", "INFOCENCOS" },
                    recomendacion: "Con centros de costo, las ventas, las compras y los gastos se imputan a cada obra y se ve cuánto rinde.",
                    sinPieza: "Sin centros de costo, los gastos van a la contabilidad sin repartir por obra."),
                new Pieza("transporte", "Transportistas", "Cada despacho con su transporte.", quiere: null,
                    rutas: new[] { "ABMTRANSPO" },
                    recomendacion: "Con transportistas, el pedido y el remito llevan el transporte, el chofer y el vehículo.",
                    sinPieza: "Sin transportistas, los comprobantes salen sin datos de transporte.",
                    aparece: "remito", detalle: "con transporte, chofer y vehículo"),
                new Pieza("retenciones", "Retenciones y percepciones", "Lo que te retienen y lo que retenés, a la vista.", quiere: "ventas.percepciones",
                    rutas: new[] { "CONSULRETE", "CONSULPERC" },
                    recomendacion: "Con retenciones, el cobro y la orden de pago las calculan y quedan para la consulta y la declaración.",
                    sinPieza: "Sin retenciones, los cobros y los pagos van por el importe entero.",
                    aparece: "cobranza", detalle: "con las retenciones que apliquen"),
                new Pieza("contabilidad", "Contabilidad", "Asientos, mayores y balance.", quiere: "contabilidad.lleva",
                    rutas: new[] { "ABMASIENTO", "MAYORESCON", "BALANCESCO", "LIBRODIARI" },
                    recomendacion: "Con contabilidad, cada comprobante genera su asiento y el balance sale del mismo sistema.",
                    sinPieza: "Sin contabilidad, el sistema lleva la gestión y los libros de IVA.",
                    etiquetaSolicitud: "En el sistema"),
            },
            piezasVitrina: new[] { "cotizacion", "centros-costo", "transporte" },
            flujo: new[]
            {
                new PasoFlujo("cotizacion", "Cotización", null, "cotizacion", "sin cotización", "CNOCON-COT"),
                new PasoFlujo("pedido", "Pedido", "por obra", null, null, "CNOCON-PED"),
                new PasoFlujo("remito", "Remito", "cada viaje con el suyo"),
                new PasoFlujo("factura", "Factura", null, null, null, "COMPRO-FAC"),
                new PasoFlujo("cobranza", "Cobranza", "baja la cuenta corriente", null, null, "COMPRO-REC"),
            },
            preguntasSugeridas: new[] { "¿Cómo paso una cotización a pedido?", "¿Cómo sé cuánto rinde cada obra?", "¿Cómo se cargan las compras?" },
            aclaracion: "La planilla de cómputo y el llenado de moldes se cargan en escritorio."),

        new RubroPiezas("salud", "Salud", "obrasocial",
            descripcion: "Una obra social: facturas de prestadores, órdenes de pago con retenciones, cobranzas y contabilidad.",
            textoFlujo: "Tu flujo de pagos",
            columnaDefault: "CONSCOMCOM",
            pantallasBase: new List<string> { "CONSCOMCOM", "COMPRO-COM", "ABMPROVEED", "CTACTECOM", "COMPRO-PAG", "CONSCOMPAG", "CONSCOMVEN", "COMPRO-FAC" }.Concat(Tesoreria).Concat(new[] { "IVA-COMPRA" }).ToArray(),
            piezas: new[]
            {
                new Pieza("retenciones", "Retenciones y percepciones", "Lo que retenés al pagar, a la vista.", quiere: "ventas.percepciones",
                    rutas: new[] { "CONSULRET2", "CONSULPER2", "CONSULRETE", "CONSULPERC" },
                    recomendacion: "Con retenciones, la orden de pago las calcula y quedan para la consulta y la declaración.",
                    sinPieza: "Sin retenciones, los pagos van por el importe entero.",
                    aparece: "pago", detalle: "con las retenciones que correspondan"),
                new Pieza("centros-costo", "Centros de costo", "Cada gasto imputado a su sector.", quiere: "contabilidad.centros_costo",
                    rutas: new[] { "ABMCENCOST", "INFOCENCOS" },
                    recomendacion: "Con centros de costo, cada compra se imputa a su sector y se ve cuánto gasta cada uno.",
                    sinPieza: "Sin centros de costo, los gastos van a la contabilidad sin repartir."),
                new Pieza("contabilidad", "Contabilidad", "Asientos, mayores y balance.", quiere: "contabilidad.lleva",
                    rutas: new[] { "ABMASIENTO", "MAYORESCON", "BALANCESCO", "LIBRODIARI" },
                    recomendacion: "Con contabilidad, cada comprobante genera su asiento y el balance sale del mismo sistema.",
                    sinPieza: "Sin contabilidad, el sistema lleva la gestión y los libros de IVA.",
                    etiquetaSolicitud: "En el sistema"),
            },
            piezasVitrina: new[] { "retenciones", "contabilidad" },
            flujo: new[]
            {
                new PasoFlujo("factura", "Factura del prestador", "se carga y se controla", null, null, "COMPRO-COM"),
                new PasoFlujo("pago", "Orden de pago", null, null, null, "COMPRO-PAG"),
                new PasoFlujo("asiento", "Asiento", "lo genera el comprobante", "contabilidad", "sin contabilidad", "ABMASIENTO"),
                new PasoFlujo("iva", "Libro IVA", null, null, null, "IVA-COMPRA"),
            },
            preguntasSugeridas: new[] { "¿Cómo se le paga a un prestador?", "¿Cómo se calculan las retenciones?", "¿Qué sigue en escritorio?" },
            aclaracion: "El padrón de afiliados y el control de débitos siguen en escritorio."),

        new RubroPiezas("obra", "Obra", "proyecto",
            descripcion: "Una empresa de proyectos: cotización, pedido, compras del proyecto, factura y saldos.",
            textoFlujo: "Tu flujo de proyecto",
            pantallasBase: new List<string> { "CONSCOMVEN", "CNOCON-COT", "CNOCON-PRO", "COMPRO-FAC", "COMPRO-NCR", "ABMGESCRM", "ABMARTICUL", "CONSDETELE", "CNOCON-OCO", "CNOCON-RCO" }.Concat(Compras).Concat(Tesoreria).ToArray(),
            columnaDefault: "CONSCOMVEN",
            piezas: new[]
            {
                new Pieza("centros-costo", "Centros de costo", "Cada obra o proyecto, un centro de costo.", quiere: "contabilidad.centros_costo",
                    rutas: new[] { "ABMCENCOST", "INFOCENCOS" },
                    recomendacion: "Con centros de costo, las compras y los gastos se imputan a cada obra y se ve cuánto rinde.",
                    sinPieza: "Sin centros de costo, los gastos van a la contabilidad sin repartir por obra.",
                    aparece: "compras", detalle: "imputadas a la obra"),
                new Pieza("dos-monedas", "Cotización en dólares", "Cotizás en dólares y facturás en pesos.", quiere: "precios.monedas",
                    rutas: new[] { "ABMMONEDAS", "ABMCOTIZA" },
                    recomendacion: "Con dos monedas, la cotización va en dólares y la factura sale en pesos a la cotización del día.",
                    sinPieza: "Con una sola moneda, todo va en pesos.",
                    aparece: "cotizacion", detalle: "en dólares",
                    etiquetaSolicitud: "Dólares"),
                new Pieza("retenciones", "Retenciones y percepciones", "Lo que te retiene el comitente, a la vista.", quiere: "ventas.percepciones",
                    rutas: new[] { "CONSULRETE", "CONSULPERC" },
                    recomendacion: "Con retenciones, el cobro las registra y quedan para la consulta y la declaración.",
                    sinPieza: "Sin retenciones, los cobros van por el importe entero.",
                    aparece: "cobranza", detalle: "con las retenciones que apliquen"),
                new Pieza("contabilidad", "Contabilidad", "Asientos, mayores y balance.", quiere: "contabilidad.lleva",
                    rutas: new[] { "ABMASIENTO", "MAYORESCON", "BALANCESCO", "LIBRODIARI" },
                    recomendacion: "Con contabilidad, cada comprobante genera su asiento y el balance sale del mismo sistema.",
                    sinPieza: "Sin contabilidad, el sistema lleva la gestión y los libros de IVA.",
                    etiquetaSolicitud: "En el sistema"),
            },
            piezasVitrina: new[] { "centros-costo", "dos-monedas" },
            flujo: new[]
            {
                new PasoFlujo("cotizacion", "Cotización", null, null, null, "CNOCON-COT"),
                new PasoFlujo("proyecto", "Proyecto", "lo aprobado", null, null, "CNOCON-PRO"),
                new PasoFlujo("compras", "Compras", null, null, null, "COMPRO-COM"),
                new PasoFlujo("factura", "Factura", null, null, null, "COMPRO-FAC"),
                new PasoFlujo("cobranza", "Cobranza", "anticipos y saldos", null, null, "COMPRO-REC"),
            },
            preguntasSugeridas: new[] { "¿Cómo sé cuánto rinde cada obra?", "¿Puedo cotizar en dólares?", "¿Cómo se cargan los anticipos?" }),

        new RubroPiezas("servicios", "Servicios", "abono",
            descripcion: "Una empresa de servicios con abono mensual: planes de facturación, cuenta corriente y cobranzas.",
            textoFlujo: "Tu flujo de facturación",
            pantallasBase: new List<string> { "CONSCOMVEN", "COMPRO-FAC", "COMPRO-NCR", "ABMGESCRM" }.Concat(Compras).Concat(Tesoreria).Concat(new[] { "IVA-VENTAS" }).ToArray(),
            columnaDefault: "CONSCOMVEN",
            piezas: new[]
            {
                new Pieza("abonos", "Facturación mensual por abono", "Un plan por cliente y se emite todo junto.", quiere: "ventas.circuito",
                    rutas: new[] { "ABMPLANFAC" },
                    recomendacion: "Con abonos, cada cliente tiene su plan y las facturas del mes se emiten en un solo paso.",
                    sinPieza: "Sin abonos, cada factura se carga a mano.",
                    aparece: "factura", detalle: "se emiten todas juntas",
                    etiquetaSolicitud: "Plan mensual (abono)"),
                new Pieza("orden-trabajo", "Órdenes de trabajo", "El trabajo se registra antes de facturarlo.", quiere: "ventas.circuito",
                    rutas: new[] { "CNOCON-OTR" },
                    recomendacion: "Con órdenes de trabajo, el trabajo hecho queda registrado y después se factura.",
                    sinPieza: "Sin órdenes de trabajo, se factura directo.",
                    etiquetaSolicitud: "Orden de trabajo"),
                new Pieza("centros-costo", "Centros de costo", "Cada gasto imputado a su área.", quiere: "contabilidad.centros_costo",
                    rutas: new[] { "ABMCENCOST", "INFOCENCOS" },
                    recomendacion: "Con centros de costo, cada compra se imputa a su área y se ve cuánto gasta cada una.",
                    sinPieza: "Sin centros de costo, los gastos van a la contabilidad sin repartir."),
                new Pieza("contabilidad", "Contabilidad", "Asientos, mayores y balance.", quiere: "contabilidad.lleva",
                    rutas: new[] { "ABMASIENTO", "MAYORESCON", "BALANCESCO", "LIBRODIARI" },
                    recomendacion: "Con contabilidad, cada comprobante genera su asiento y el balance sale del mismo sistema.",
                    sinPieza: "Sin contabilidad, el sistema lleva la gestión y los libros de IVA.",
                    etiquetaSolicitud: "En el sistema"),
            },
            piezasVitrina: new[] { "abonos", "contabilidad" },
            flujo: new[]
            {
                new PasoFlujo("plan", "Plan del cliente", "qué se le factura cada mes", "abonos", "sin abonos", "ABMPLANFAC"),
                new PasoFlujo("orden", "Orden de trabajo", null, "orden-trabajo", "sin órdenes", "CNOCON-OTR"),
                new PasoFlujo("factura", "Factura", "con CAE de ARCA", null, null, "COMPRO-FAC"),
                new PasoFlujo("cuenta", "Cuenta corriente", null, null, null, "CUENTASCTE"),
                new PasoFlujo("cobranza", "Cobranza", "baja la cuenta corriente", null, null, "COMPRO-REC"),
            },
            preguntasSugeridas: new[] { "¿Cómo se facturan los abonos del mes?", "¿Cómo veo quién me debe?", "¿Se puede ajustar el abono por porcentaje?" }),

        new RubroPiezas("inmobiliario", "Inmobiliario", "lotes",
            descripcion: "Una desarrolladora que vende lotes en cuotas: planes, cuenta corriente y cobranzas.",
            textoFlujo: "Tu flujo de venta",
            pantallasBase: new List<string> { "CONSCOMVEN", "COMPRO-FAC", "COMPRO-NCR", "ABMARTICUL" }.Concat(Compras).Concat(Tesoreria).ToArray(),
            columnaDefault: "CONSCOMVEN",
            piezasVitrina: new[] { "dos-monedas", "centros-costo" },
            preguntasSugeridas: new[] { "¿Cómo veo lo que debe cada comprador?", "¿La cuota puede ir en dólares?", "¿Qué sigue en escritorio?" },
            aclaracion: "La minuta, la tasación y la rendición al inversor siguen en escritorio.",
            piezas: new[]
            {
                new Pieza("dos-monedas", "Cuotas en dólares", "La cuota en dólares, la cobranza en pesos.", quiere: "precios.monedas",
                    rutas: new[] { "ABMMONEDAS", "ABMCOTIZA" },
                    recomendacion: "Con dos monedas, la cuenta corriente va en dólares y se cobra en pesos a la cotización del día.",
                    sinPieza: "Con una sola moneda, las cuotas y la cuenta corriente van en pesos.",
                    aparece: "cuenta", detalle: "en dólares",
                    etiquetaSolicitud: "Dólares"),
                new Pieza("centros-costo", "Centros de costo", "Cada desarrollo, un centro de costo.", quiere: "contabilidad.centros_costo",
                    rutas: new[] { "ABMCENCOST", "INFOCENCOS" },
                    recomendacion: "Con centros de costo, las compras y los gastos se imputan a cada desarrollo.",
                    sinPieza: "Sin centros de costo, los gastos van a la contabilidad sin repartir."),
                new Pieza("vendedores", "Vendedores", "Cada venta con su vendedor.", quiere: "negocio.canales",
                    rutas: new[] { "ABMVENDED" },
                    recomendacion: "Con vendedores, cada venta queda con su vendedor.",
                    sinPieza: "Sin vendedores, las ventas no se reparten por vendedor.",
                    aparece: "venta", detalle: "con su vendedor",
                    etiquetaSolicitud: "Vendedores en la calle"),
                new Pieza("contabilidad", "Contabilidad", "Asientos, mayores y balance.", quiere: "contabilidad.lleva",
                    rutas: new[] { "ABMASIENTO", "MAYORESCON", "BALANCESCO", "LIBRODIARI" },
                    recomendacion: "Con contabilidad, cada comprobante genera su asiento y el balance sale del mismo sistema.",
                    sinPieza: "Sin contabilidad, el sistema lleva la gestión y los libros de IVA.",
                    etiquetaSolicitud: "En el sistema"),
            },
            flujo: new[]
            {
                new PasoFlujo("venta", "Venta del lote"),
                new PasoFlujo("cuota", "Cuota", "se factura cada mes", null, null, "COMPRO-FAC"),
                new PasoFlujo("cuenta", "Cuenta corriente", "lo que debe cada comprador", null, null, "CUENTASCTE"),
                new PasoFlujo("cobranza", "Cobranza", "baja la cuenta corriente", null, null, "COMPRO-REC"),
            }),
    };

    /// <summary>Devuelve el rubro con ese id, si existe.</summary>
    public static RubroPiezas? Buscar(string id) =>
        Rubros.FirstOrDefault(r => string.Equals(r.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>El rubro de una base ya cargada, a partir de su modelo y del
    /// rubro que declara («Retail» se toma como «Comercio»).</summary>
    public static RubroPiezas? DelModelo(string modelo, string rubroDelModelo)
    {
        // The trimmed modelo is used for two lookups: first it is compared with each sector's
        // Modelo, then it is passed as an id to Buscar, which trims it again with no effect. For
        // example, " abono " reaches both comparisons as "abono" and finds servicios through its
        // modelo before the id or name fallbacks are tried. Case is ignored in both comparisons,
        // so "Hormigon" also finds fabrica.
        var id = modelo?.Trim();
        // A missing modelo ends the lookup: null, empty or all-blank input returns null straight
        // away. The name fallback is never reached in that case, even when rubroDelModelo alone
        // would have matched a sector's Nombre, so callers with only a declared sector must supply
        // some modelo text.
        if (string.IsNullOrEmpty(id)) return null;

        // A declared sector of "Retail", in any case and with surrounding blanks, becomes
        // "Comercio" so the last fallback reaches the comercio sector. Any other value is only
        // trimmed, and null stays null, which matches none of the shown names. The comparison is
        // ordinal, so accents must match exactly: "Fabrica" does not match "Fábrica" by name,
        // although the id fallback finds that sector from the modelo "fabrica". For example,
        // modelo "xyz" with sector "retail" fails the modelo and id lookups and then resolves to
        // comercio by name.
        var nombre = string.Equals(rubroDelModelo?.Trim(), "Retail", StringComparison.OrdinalIgnoreCase)
            ? "Comercio"
            : rubroDelModelo?.Trim();

        // Primero por el modelo del rubro.
        return Rubros.FirstOrDefault(r => string.Equals(r.Modelo, id, StringComparison.OrdinalIgnoreCase))
               // Después por el id del rubro.
               ?? Buscar(id)
               // Y por último por el nombre del rubro.
               ?? Rubros.FirstOrDefault(r => string.Equals(r.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Todas las piezas conocidas, sin repetirse por id: primero las
    /// del rubro dado y después las de todos los rubros.</summary>
    public static IReadOnlyList<Pieza> Todas(RubroPiezas? rubro = null) =>
        (rubro?.Piezas ?? Array.Empty<Pieza>())
            .Concat(Rubros.SelectMany(r => r.Piezas))
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

    /// <summary>El alias de la vitrina para un rubro.</summary>
    public static string AliasVitrina(string rubro) =>
        PrefijoAliasVitrina + rubro.Trim().ToLowerInvariant();

    /// <summary>Si es un alias de la vitrina, es decir, si empieza con el prefijo.</summary>
    public static bool EsAliasVitrina(string alias)
    {
        // Null is treated as empty, which lacks the prefix, so the method returns false instead of
        // throwing. Blanks at either end are trimmed and case is ignored, so " VITRINA_comercio"
        // counts as an alias. That matches what AliasVitrina produces, since it lowercases and
        // trims the sector: "Comercio " becomes "vitrina_comercio". Only the prefix is checked.
        // "vitrina_" alone, or "vitrina_xyz", also counts, whether or not a sector with that id
        // exists in Rubros.
        var t = (alias ?? string.Empty).Trim();
        return t.StartsWith(PrefijoAliasVitrina, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Todas las pantallas del rubro: las base, las de cada pieza y las
    /// de los pasos del flujo, sin repetir.</summary>
    public static IReadOnlyList<string> Pantallas(RubroPiezas rubro) =>
        rubro.PantallasBase
            .Concat(rubro.Piezas.SelectMany(p => p.Pantallas))
            .Concat(rubro.Flujo.Select(f => f.Pantalla).OfType<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Las pantallas que sólo cuelgan de las piezas apagadas. Una
    /// pantalla que está en la base o en una pieza prendida queda afuera.</summary>
    public static IReadOnlyList<string> PantallasOcultas(RubroPiezas rubro, IEnumerable<string> apagadas)
    {
        // The switched-off ids become a case-insensitive set. Repeats and case differences
        // collapse, and ids that no piece of this sector carries match nothing and change nothing.
        // If the sequence is empty, no piece is off, the next step's filter selects nothing, and
        // the result is an empty list. The input sequence is enumerated only here; every later
        // step queries the set, so a lazily built sequence is read once.
        var fuera = apagadas.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Builds the set of screens that stay reachable: the base screens plus the screens of each
        // piece that is still on. A screen that belongs to the base or to any active piece is
        // protected from hiding, even if a switched-off piece also brings it. Flow-step screens
        // are not added here, unlike in Pantallas. A screen that an off piece brings and only a
        // flow step also names therefore does not count as staying.
        var quedan = rubro.PantallasBase.Concat(rubro.Piezas.Where(p => !fuera.Contains(p.Id)).SelectMany(p => p.Pantallas)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the screens of the switched-off pieces, drops those still reachable, and removes
        // repeats, ignoring case. Example: base {A}, piece x brings {A, B}, piece y brings {B, C}.
        // Turning off x alone gives quedan {A, B, C}, so nothing is hidden, because y still brings
        // B. Turning off both gives quedan {A}, x and y bring A, B, B and C, filtering leaves B, B
        // and C, and Distinct returns B and C. Order follows the piece order in the sector, then
        // each piece's own screen order.
        return rubro.Piezas.Where(p => fuera.Contains(p.Id)).SelectMany(p => p.Pantallas)
            .Where(c => !quedan.Contains(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
