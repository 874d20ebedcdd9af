/*
 * Describes the keys accepted in a semicolon-separated COMPORTAMIEN string and turns such a string
 * into per-key results. The fixed list in All gives each key its label, its UI group and its
 * widget kind. Grupos and LookupTablaPorClave are derived from or kept beside that list. Partir
 * splits the raw string into trimmed entries, and Decodificar reads each one as a key and an
 * optional value after '='. It matches the key against the catalog through Buscar and works out
 * whether the entry is active, using EsVerdadero for Checkbox keys. All state is static and
 * read-only once the type is initialized, so any caller can use these members in any order without
 * setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.Tools
{
    /// <summary>
    /// Catálogo canónico de los claves válidas del campo <c>COMPORTAMIEN</c> de <c>ESTCOM</c>.
    /// Cada entrada declara la clave, etiqueta humana, grupo de pestaña y el kind de control UI.
    /// </summary>
    public static class ComportamientoCatalog
    {
        /// <summary>
        /// Qué tipo de valor almacena cada flag y qué widget debe renderizarlo en la UI moderna.
        /// <list type="bullet">
        ///   <item>Checkbox — bool puro, sin extra value.</item>
        ///   <item>Number — bool + valor int opcional tras '='.</item>
        ///   <item>Text — bool + valor string opcional tras '='.</item>
        ///   <item>Color — bool + valor de color ARGB (uint) tras '='.</item>
        ///   <item>Buscador — valor + clave de tabla de referencia (codpan8).</item>
        /// </list>
        /// </summary>
        public enum ComportamientoUiKind
        {
            /// <summary>
            /// Checkbox is the only kind that Decodificar treats differently: a bare key counts as
            /// active, and a value counts only when EsVerdadero accepts it. In the catalog every
            /// Checkbox entry has HasExtraField false, and every entry of another kind has it true.
            /// </summary>
            Checkbox,
            /// <summary>
            /// Nothing here parses Number values. Decodificar keeps the text after '=' as a string,
            /// so "LIMLINEAS=abc" still comes out active with valor "abc", and any int conversion
            /// is left to the caller.
            /// </summary>
            Number,
            /// <summary>
            /// A Text value may hold commas, as the CAJASHABILI and MUESTADOS labels expect, but it
            /// cannot hold ';', because Partir splits the whole string on that character before any
            /// '=' is looked at.
            /// </summary>
            Text,
            /// <summary>
            /// FCOLOR is the only catalog entry of this kind. Like Number, its value reaches
            /// callers as raw text from Decodificar, with no color conversion done in this class.
            /// </summary>
            Color,
            /// <summary>
            /// Each catalog entry of this kind has a matching key in LookupTablaPorClave, and that
            /// dictionary holds no other keys, so TablaLookup returns a table name for every
            /// Buscador definition and null for every other kind.
            /// </summary>
            Buscador,
        }

        /// <summary>
        /// Positional record, so two definitions with the same five values compare equal. Key is
        /// stored in the catalog's upper-case spelling, and lookups by Buscar ignore case, so
        /// "cerrar" and "CERRAR" find the same definition.
        /// </summary>
        public sealed record ComportamientoDef(
            string Key,
            string Label,
            string Group,
            ComportamientoUiKind Kind,
            bool HasExtraField);

        /// <summary>
        /// Built once when the type is first used and never changed afterward. Static field
        /// initializers run in textual order, and Grupos below reads All, so All must stay declared
        /// above Grupos; if it moved below, Grupos would enumerate a null list and type
        /// initialization would fail.
        /// </summary>
        public static readonly IReadOnlyList<ComportamientoDef> All = Build();

        /// <summary>
        /// Returns a new list on each call, but it is called only from the All initializer, so one
        /// instance is shared. Entries sit in eight contiguous blocks, one per group, which is what
        /// lets Grupos recover the group names from the entry order.
        /// </summary>
        private static List<ComportamientoDef> Build()
        {
            // Orden: grupo legacy → orden dentro del grupo (para lista UI estable).
            return new List<ComportamientoDef>
            {
                // ========= GENERALES =========
                new("CERRAR",      "Cerrar el comprobante después de grabar.",                               "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FCOLOR",      "Color del comprobante",                                                  "Generales", ComportamientoUiKind.Color, HasExtraField: true),
                new("HACECONTRACOM","Hacer Contracomprobante. Lo abre.",                                     "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CCSILENCIO",  "Hace el contracompro de manera Silenciosa.",                             "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LIMLINEAS",   "Limitar el nro. de líneas a:",                                           "Generales", ComportamientoUiKind.Number,  HasExtraField: true),
                new("BLOQUEARFFUT","Bloquear fecha mayor a la del día.",                                    "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BLOQUEARFPAS","Bloquear fecha menor a la del día.",                                    "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PRIMEROART",  "Primero cargar artículo y despues cantidad.",                            "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BAJARLINEA",  "Bajar al siguiente despues de cargar cantidad.",                         "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("UNI_MED",     "Muestra Unidad de Medida del Artículo.",                                "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DESCRIENMEMO","Muestra un botón para descripción memo.",                               "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOMUESTRAO",  "No pasar observación por regla.",                                        "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("OBSEOBLIGA",  "Observación obligatoria.",                                               "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUECOLUNIPRE","Muestra Columna en:",                                                    "Generales", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("CTAMADRE",    "Activar Cta.Madre de Numer1. de la cta.",                                "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("TALXDEF",     "Talonario por defecto:",                                                 "Generales", ComportamientoUiKind.Number,  HasExtraField: true),
                new("VALIDACTAAFIP","Validar Cta. en AFIP antes de facturar.",                                "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CAJASHABILI", "Cajas Habilitadas (separadas por comas).",                               "Generales", ComportamientoUiKind.Text,   HasExtraField: true),
                new("MOSTRARORDEN","Mostrar campo ORDEN en grilla de articulos.",                            "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("IMPORTEXCEL", "Acepta importacion desde EXCEL (Cantidad, Codigo, Descrip., Precio y con cabecera)", "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("HACEREPO",    "Ejecuta Reporte al finalizar",                                            "Generales", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("IMPREREPO",   "Impresora para enviar el reporte:",                                       "Generales", ComportamientoUiKind.Text,   HasExtraField: true),
                new("ENVIARAPI",   "Enviar por API al finalizar.",                                           "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FOCUSDG",     "Al cargar ctacte tomar foco directamente a la grilla.",                 "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOPASANRO",   "No pasar número por regla.",                                            "Generales", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= VENTAS =========
                new("PTOVTA",       "Pto. de Vta. rápido p/Cons.Final.",                                   "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CANTID1",      "Cantidad 1 por defecto en pto de vta rapido.",                        "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PVTAHOTKEY",   "HotKey Punto de Venta para grabar.",                                  "Ventas", ComportamientoUiKind.Text,     HasExtraField: true),
                new("CTACTEXDEF",   "Cta.Cte. por defecto: Es para que vuelva a C.Final cuando elije otra.", "Ventas", ComportamientoUiKind.Text,     HasExtraField: true),
                new("ABRECAJON",    "Abre Cajón de dinero.",                                                "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PREGUCOBRO",   "Pregunta si cobra vta. con:",                                          "Ventas", ComportamientoUiKind.Text,     HasExtraField: true),
                new("BLOQCAEPEND",  "Bloquear si hay CAE pendiente.",                                      "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VENDEDOR",     "Muestra los vendedores para elegir.",                                 "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VENDEXDEF",    "Muestra Vendedor por defecto de la Cta.",                             "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("SINSALDO",     "Oculta el saldo de la cuenta corriente.",                             "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DIASVENCE",    "Días de plazo hasta el vencimiento:",                                 "Ventas", ComportamientoUiKind.Number,   HasExtraField: true),
                new("BLOQUEARFECVEN","Bloquear la edición de la fecha de vencimiento.",                    "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("SUMAFECVEN",   "Sumar a Fec.de Vencimiento el Campo:",                                "Ventas", ComportamientoUiKind.Number,   HasExtraField: true),
                new("AVIFECVEN",    "Aviso de Facturas vencidas.",                                          "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("IVAFUTURO",    "Permite Imputar IVA a futuro.",                                        "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERIBRNOCAT",  "Percepción de IVA para no Categorizados.",                             "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERIBRTUC",    "Calcula Percepción de II.BB. ",                                       "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERORINCR",    "Toma la percepcion original al hacer a partir de otro.",               "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERMUNTUC",    "Calcula Percepción Municipal.",                                        "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VERRENTA",     "Permite ver la rentabilidad en ventas.",                              "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERCEIVA",     "Calcula Percepción de IVA.",                                          "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PERCEXART",    "Percibe solo artículos permitidos.",                                  "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LOCENTREGA",   "Muestra localidad de entrega (percepciones y retenciones por jurisdicción).", "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUESTRAMODOS", "Mostrar cambio de modos.",                                            "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("HEREDAFECHA",  "Hereda fecha de vencimiento del comprobante.",                        "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BUSCAXATRIBUTO","Muestra Boton en grilla para buscar articulos x atributos",         "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("TIPOCANTID",   "Solo permite numeros enteros en el campo cantidad.",                  "Ventas", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= ARTICULOS =========
                new("SOLAPAHIJOS",  "Muestra composición de artículos.",                                   "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MODIHIJOS",    "Poder modificar datos de los artículos hijos.",                         "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("SIGNOHIJOS",   "Los artículos hijos graban stock * (-1).",                              "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PASAPADRES",   "Al rehacer tomar solo artículos padres.",                              "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PASAHIJOS",    "Al rehacer tomar solo artículos hijos.",                               "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CARGAHIJOS",   "Pasar hijos por reglas si aplico un padre.",                           "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOVALHIJOS",   "Al rehacer no valuar los hijos.",                                      "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOIMPHIJOS",   "No imprime hijos.",                                                    "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOIMPPADRE",   "No imprime padre.",                                                     "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NODUPLIART",   "No permitir duplicar articulos.",                                      "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("RESUMIRART",   "Permitir resumir y ocultar articulos.",                                "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BUSNOEXACTO",  "Buscador de Articulos No exacto.",                                    "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PASAHISTO",    "Al descomprometer pasar a historico la cantidad no aplicada.",         "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BOTCANHIS",    "Mostrar botón cantidades históricas no remitidas.",                    "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOLINREGLA",   "No agregar nuevas lineas a las pasadas por regla.",                     "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CANMAXREGLA",  "Solo cantidades iguales o menores a las pasadas por regla.",            "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOARTREGLA",   "No puede cambiar el articulo pasado por regla.",                        "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOMANOREGLA",  "No permite cargar a mano si tiene regla de otro.",                    "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CEROREGLA",    "Pasan todas las lineas en cero por regla.",                           "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VALUNIVTA",    "Validar Unidad de Venta del Articulo.",                               "Articulos", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= PRECIOS =========
                new("LISTA",        "Muestra listas de precios para elegir.",                               "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FORZARLISTAS", "Forzar elección de lista de precios.",                                "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LISXCLI",      "Lista de precio por cliente del campo:",                              "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("BLOQUEARPREUNI","Bloquear la edición del precio unitario.",                           "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BLOQSUBEPRE",  "Solo puede subir el precio unitario.",                                 "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LIMIMONTO",    "Limita el monto hasta:",                                               "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("MONEDAXDEF",   "Moneda x Defecto:",                                                    "Precios", ComportamientoUiKind.Buscador,  HasExtraField: true),
                new("BLOQUEARMONEDA","Bloquear el cambio de moneda.",                                      "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CPODTOXDEF",   "Toma Dto. x Defecto del Campo 1 o 2:",                                "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("MONTOCERO",    "Acepta el ingreso con monto cero.",                                    "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FORPAGXDEF",   "Forma de pago por defecto: 1,2",                                      "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("FORPAGXCTA",   "Forma de pago del campo: ",                                            "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("PREFINAL",     "Muestra columna con precio final + IVA.",                              "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BLOQLINCERO",  "Bloquear si hay algun precio en cero.",                                "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MAXIMA_BONI",  "Valida maxima bonificación de la lista",                              "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LISTAXLINEA",  "Activar listas de precio por línea.",                                  "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("RECALPRE",     "Recalcular precios al traer por reglas.",                             "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("REPREOTRO",    "Recalcular precios al hacer a partir de otro.",                        "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DTOGRAL",      "Permite ingresar Descuentos Generales.",                               "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("RENTAMINI",    "Controla rentabilidad global minima de %",                               "Precios", ComportamientoUiKind.Number,    HasExtraField: true),
                new("VERDTOS",      "Permite ver detalle de Descuentos.",                                   "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("RESINDTO",     "Al recalcular no cambiar descuentos.",                                 "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NOVENCIREGLA","Traer solo los no vencidos por regla.",                                 "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LISTASOLOPRE", "Traer solo las listas por tipo presupuesto.",                         "Precios", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= DEPOSITOS =========
                new("VERDEPOSI",    "Muestra depósitos para cambiar.",                                      "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DEPOXDEF",     "Fijar el depósito:",                                                  "Depósitos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("SINCTRLSTK",   "No controla faltante de stk.",                                        "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CTRLDEPOS",    "Depósitos para controlar stk:",                                        "Depósitos", ComportamientoUiKind.Text,   HasExtraField: true),
                new("DEPONOCON_CON","Paso deposito de No Contable a Contable por reglas.",                 "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BOTONSTKDEP",  "Mostrar botón para ver stock por depósito.",                          "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NROSERIE",     "Acepta el ingreso de Nº Series.",                                      "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("NRODESPACHO",  "Acepta el ingreso de Nº Desp.Importación.",                            "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DESPAMODUL",   "Ingresa Nº de Despacho desde Modulo.",                                 "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MESESGTAS",    "Acepta el ingreso de Meses de Garantías.",                            "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CANXPRE",      "Acepta cantidad x unidad de presentación.",                           "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("BOTONBULTOS",  "Acepta carga de precio por bulto/caja.",                             "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUEEQUIART",   "Muestra Equivalencia de Articulos. En boton ver stock.",              "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUESTKREGLA",  "Muestra Stock en las reglas.",                                        "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VALSTKREGLA",  "Valida Stock en las reglas.",                                         "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VERUBICAR",    "Muestra ubicación de la linea para cambiar.",                          "Depósitos", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= COMPRAS =========
                new("CENCOS",       "Muestra los centros de costos para elegir.",                          "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CCGRAL",       "Muestra un centro de costo general.",                                 "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FILCENTRO",    "Filtra los centros por cuenta.",                                       "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("FILCCTIPO",    "Filtra los centros por tipo.",                                         "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CCDELAUTO",    "C.Costo del AutoAsiento x defecto para Articulos.",                   "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PIDECAI",      "Pide el Número de CAI y fecha de vencimiento.",                        "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUEACTCOS",    "Muestra Check de Actualización de Costos.",                            "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VERASIEN",     "Ver el asiento al finalizar la grabación.",                           "Compras", ComportamientoUiKind.Checkbox, HasExtraField: false),

                // ========= COBROS / PAGOS =========
                new("RECARGO",      "Habilita el ingreso de recargos y genera automaticamente:",            "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("COBROMAYOR",   "Acepta Cobros Mayores a la deuda.",                                     "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("DESCUENTO",    "Habilita el ingreso de descuentos y genera automaticamente:",          "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("LISTACOBPAG",  "Lista separada por comas de comprobantes a Cob./Pag.:",                "Cobros/Pagos", ComportamientoUiKind.Text,   HasExtraField: true),
                new("LIMPAGEFE",    "Monto límite de pago en efectivo:",                                     "Cobros/Pagos", ComportamientoUiKind.Number, HasExtraField: true),
                new("MONEDADIFCAM", "Moneda para Dif. Cambio:",                                              "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("DTOSIVA",      "Acepta la carga de dtos por comisiones con IVA en cobranzas por liquidaciones.", "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CAJAXDEFECTO", "Caja x Defecto para Root",                                             "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("MUECOMISI",    "Editar comisión x Cobranza.",                                          "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUEDIAFAC",    "Mostar Dias Emision de Factura",                                        "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("GRABAVEN",     "Graba el vendedor de la cuenta para liquidar por cobranza.",            "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUESTRAFECVEN","Muestra fecha de vencimiento en grilla",                               "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("APLICADTOAUTO","Calculo dto o recargos automaticamente",                               "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("APLICAACUENTA","Calculo dto o recargos automaticamente aplica a cuenta:",              "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("ESPROVISORIO", "Es un Cobro/Pago provisorio (no graba MOVCONTABLES, persiste para revisión).", "Cobros/Pagos", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("ACEPTAPROVI",  "Acepta provisorios pendientes del comprobante de código:",  "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("RETIMPUESTO",  "Retención del impuesto (su provincia filtra las facturas por localidad de entrega):", "Cobros/Pagos", ComportamientoUiKind.Buscador, HasExtraField: true),

                // ========= NO CONTABLES =========
                new("FECHA_E",      "Muestra fec.entrega en comp. no contable.",                            "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("TRANSPORTE",   "Muestra transporte en comp. no contable.",                            "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("TRANSCAMPO",   "Tomar transporte del campo:",                                         "No Contables", ComportamientoUiKind.Number,  HasExtraField: true),
                new("PIDEDOMCTA",   "Pide domicilio de la cuenta en comp. no contable.",                    "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("SINPRECIOS",   "Ocultar precios.",                                                   "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUESTADOS",    "Muestra los siguientes Estados (separados por coma):",                  "No Contables", ComportamientoUiKind.Text,   HasExtraField: true),
                new("IMPRIESTADO",  "Imprimir directamente si el estado es:",                                "No Contables", ComportamientoUiKind.Number, HasExtraField: true),
                new("MUECREDIS",    "Muestra crédito disponible de la cta.cte. en nocontables.",            "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("ESTPERMI",     "Estado Permitido por regla:",                                           "No Contables", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("OBS_R_NOCO",   "Pasa observación por reglas en No Contables",                         "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("CONPRIORI",    "Muestra Columna Prioridad en grilla.",                                 "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("SOLOPREPAR",   "Toma por regla solo lo preparado.",                                   "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("ACEPTAREMCAR", "Acepta Remito Cárnico.",                                             "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MUESTRAPESO",  "Muestra Peso.",                                                      "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("MINIMOCOMPRA", "Muestra el mínimo de compra de la cuenta en el pie de la grilla.",    "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PIDETARA",     "Muestra Tara en Grilla.",                                            "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("ESCARRITO",    "Actualiza el Carrito de compras.",                                   "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("ESTCAMBIA",    "Nuevo Estado del Aplicado por regla:",                               "No Contables", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("CTRLIMCTA",    "Controla limite de credito de cta. cte.",                             "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VERDTOXCOB",   "Muestra precio con descuentos por cobranza a termino.",               "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("VERCOLORES",   "Muestra grilla de colores por descuentos.",                           "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("PIDEOBRA",     "Pide obra en comp. no contable.",                                     "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("OBRASINCTA",   "Al pedir obra no filtrar por la cuenta.",                              "No Contables", ComportamientoUiKind.Checkbox, HasExtraField: false),
                new("LISXSINOBRA",  "Usar lista por defecto cuando no hay obra:",                          "No Contables", ComportamientoUiKind.Buscador, HasExtraField: true),
                new("VALAPXOBRA",   "Valida aplicación x Obra al comprobante:",                            "No Contables", ComportamientoUiKind.Buscador, HasExtraField: true),
            };
        }

        /// <summary>
        /// Mapeo clave → codpan8 (sufijo de la tabla de referencia en la UI).
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> LookupTablaPorClave =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["DEPOXDEF"]      = "DEPOSITOS",
                ["MONEDAXDEF"]    = "MONEDAS",
                ["MONEDADIFCAM"]  = "MONEDAS",
                ["MUECOLUNIPRE"]  = "UNIDADES",
                ["DESCUENTO"]     = "COMPROBANTES",
                ["RECARGO"]       = "COMPROBANTES",
                ["VALAPXOBRA"]    = "COMPROBANTES",
                ["LISXSINOBRA"]   = "LISTAPRECIOS",
                ["ACEPTAPROVI"]   = "COMPROBANTES",
                ["CAJAXDEFECTO"]  = "CAJAS",
                ["ESTPERMI"]      = "ESTADOSNOCON",
                ["ESTCAMBIA"]     = "ESTADOSNOCON",
                ["HACEREPO"]      = "EXPORTACIONES",
                ["APLICAACUENTA"] = "PLANCUENTAS",
                ["RETIMPUESTO"]   = "IMPUESTOS",
            };

        /// <summary>
        /// Case-insensitive because the dictionary uses StringComparer.OrdinalIgnoreCase, so
        /// "depoxdef" yields "DEPOSITOS". A key with no table, such as any Checkbox key or an
        /// unknown key, yields null. clave must not be null, since Dictionary.TryGetValue throws
        /// ArgumentNullException for a null key.
        /// </summary>
        public static string? TablaLookup(string clave) =>
            LookupTablaPorClave.TryGetValue(clave, out var tabla) ? tabla : null;

        /// <summary>
        /// Computed once from All at type initialization. Duplicates are removed ignoring case,
        /// which leaves eight names: Generales, Ventas, Articulos, Precios, Depósitos, Compras,
        /// Cobros/Pagos and No Contables. A new group name added to Build appears here with no
        /// further change.
        /// </summary>
        public static IReadOnlyList<string> Grupos { get; } = All
            .Select(d => d.Group)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Linear scan of All that returns the first definition whose Key matches, ignoring case.
        /// It returns null for an unknown key and also for a null clave, since string.Equals with
        /// one null argument is false. Each call walks the list from the start, so Decodificar pays
        /// one full scan for every unknown key.
        /// </summary>
        public static ComportamientoDef? Buscar(string clave) =>
            All.FirstOrDefault(d => string.Equals(d.Key, clave, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Desarma la cadena <c>COMPORTAMIEN</c> en sus entradas.
        /// El formato es <c>KEY=valor;KEY2;KEY3=valor</c>.
        /// Las claves sin '=' son flags booleans puros.
        /// </summary>
        public static IEnumerable<string> Partir(string? compor)
        {
            // Null, empty or whitespace-only input yields an empty sequence instead of one blank
            // entry, so Decodificar returns an empty list for it.
            if (string.IsNullOrWhiteSpace(compor)) return Array.Empty<string>();
            // With both options set, each piece is trimmed first, and pieces that are empty after
            // trimming are then dropped. " CERRAR ; LIMLINEAS=5 ;; " therefore gives exactly
            // "CERRAR" and "LIMLINEAS=5". Every returned entry is non-empty and has no leading or
            // trailing whitespace.
            return compor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Works on the value text alone and knows nothing about the key or its kind. Decodificar
        /// uses it to decide whether a Checkbox entry that carries an explicit value is on.
        /// </summary>
        public static bool EsVerdadero(string valor)
        {
            // Null, empty or blank input is false. Decodificar treats a bare Checkbox key as
            // active before calling this.
            if (string.IsNullOrWhiteSpace(valor)) return false;
            // Trimming here lets direct callers pass padded text such as " si ", even though
            // Decodificar already hands in trimmed values. The textual forms are compared with
            // OrdinalIgnoreCase, so "Si" and "true" pass. "1" and "-1" must match exactly, so
            // "01", "+1" or "YES" give false.
            var s = valor.Trim();
            // Acepta "SI", "S", "TRUE", "1" y "-1"; cualquier otro valor es false.
            return s.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || s.Equals("S", StringComparison.OrdinalIgnoreCase)
                || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || s == "1"
                || s == "-1";
        }
        /// <summary>
        /// One result per entry of the raw string. Clave keeps the spelling found in the string
        /// rather than the catalog's spelling. Valor is the trimmed text after the first '=', or
        /// empty when there is none. Def is null when the key is not in the catalog, so unknown
        /// keys are kept rather than dropped.
        /// </summary>
        public sealed record ComportamientoLeido(string Clave, string Valor, bool Activo, ComportamientoDef? Def);

        /// <summary>
        /// Desarmado de la cadena en pares (clave, valor+activo), con la definición del catálogo si existe.
        /// </summary>
        public static IReadOnlyList<ComportamientoLeido> Decodificar(string? compor)
        {
            // Entries are added in the order they appear in the string. A key repeated in the
            // string produces one result for each occurrence, with no merging.
            var res = new List<ComportamientoLeido>();
            // Partir has already trimmed each entry and dropped blank ones, so raw is never empty
            // here.
            foreach (var raw in Partir(compor))
            {
                // Only the first '=' separates key from value. "PREGUCOBRO=a=b" gives clave
                // "PREGUCOBRO" and valor "a=b".
                var eqIdx = raw.IndexOf('=');
                // The eqIdx > 0 test means a leading '=' is not taken as a separator. "=5" becomes
                // a key "=5" with an empty value, finds no definition and comes out inactive. The
                // Trim handles spaces around '=', so "LIMLINEAS = 5" yields clave "LIMLINEAS".
                var clave = (eqIdx > 0 ? raw[..eqIdx] : raw).Trim();
                if (clave.Length == 0) continue;
                // When there is no '=', valor is the empty string rather than null, so
                // ComportamientoLeido.Valor is never null. For "CERRAR" the value is empty; for
                // "DIASVENCE=30" it is "30".
                var valor = eqIdx > 0 ? raw[(eqIdx + 1)..].Trim() : string.Empty;
                // Returns the catalog definition regardless of how the key is cased in the string.
                // The result also selects which activity rule applies below, because a null def
                // never matches the Checkbox test.
                var def = Buscar(clave);
                // A Checkbox flag is active when it is a bare key such as "CERRAR", or when its
                // value reads as true through EsVerdadero, as in "CERRAR=SI" or "CERRAR=1".
                // Every other kind, and any key missing
                // from the catalog (def is null, so the Kind test fails), counts as active as soon
                // as some text follows the '='. "LIMLINEAS=0" is therefore active with value "0",
                // while a bare "LIMLINEAS" is inactive. When valor is empty, EsVerdadero also
                // returns false, so for these kinds the result depends only on whether a value is
                // present.
                var activo = def?.Kind == ComportamientoUiKind.Checkbox
                    ? valor.Length == 0 || EsVerdadero(valor)
                    : valor.Length > 0 || EsVerdadero(valor);
                // Examples: "CERRAR" gives active with empty value; "CERRAR=NO" gives inactive
                // with value "NO"; "LIMLINEAS=5" gives active with value "5"; an unknown "XYZ=1"
                // gives active with Def null.
                res.Add(new ComportamientoLeido(clave, valor, activo, def));
            }
            // The result is empty for a null or blank input. It is read-only only through the
            // declared interface type, and each call builds a new list.
            return res;
        }
    }
}
