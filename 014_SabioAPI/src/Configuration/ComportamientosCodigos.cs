#nullable enable

namespace SabioAPI.Configuration
{
    /// <summary>
    /// Códigos de comportamiento (<c>ComporEstForm.Comporta</c>) compartidos con el código de los formularios en el API
    /// (p. ej. OEB01277). Valores alineados con <c>ComportamientosCodigos</c> del frontend Blazor
    /// (<c>Frontend/Data/Services/Ventas/Comportamientos/ComportamientosCodigos.cs</c>).
    /// El negocio se resuelve de <c>EstablGenera.Codigo</c>; el nombre del formulario de <c>FormGenera.Nombre</c>.
    /// </summary>
    public static class ComportamientosCodigos
    {
        /// <summary>Cerrar el formulario.</summary>
        public const string CERRAR = "CERRAR";

        /// <summary>Foco en la rejilla (focus DataGrid) en lugar de la cabecera.</summary>
        public const string FOCO_DG = "FOCUSDG";

        /// <summary>Color de fondo del formulario.</summary>
        public const string COLOR_FORMULARIO = "FCOLOR";

        /// <summary>Propone el envío del contracomprobante de forma automática.</summary>
        public const string HACER_CONTRACOMPROBANTE = "HACECONTRACOM";

        /// <summary>Envía el contracomprobante sin mostrar aviso/confirmación.</summary>
        public const string CONTRACOMPRO_SILENCIOSO = "CCSILENCIO";

        /// <summary>Delimita la cantidad máxima de líneas por comprobante en la grabación.</summary>
        public const string LIMITE_LINEAS = "LIMLINEAS";

        /// <summary>Solo permite la carga de comprobantes con fechas actuales o anteriores.</summary>
        public const string BLOQUEA_FECHA_FUTURA = "BLOQUEARFFUT";

        /// <summary>Solo permite la carga de comprobantes con fechas actuales o futuras.</summary>
        public const string BLOQUEA_FECHA_PASADA = "BLOQUEARFPAS";

        /// <summary>Foco inicial en la rejilla con el primer artículo.</summary>
        public const string PRIMERO_ARTICULO = "PRIMEROART";

        /// <summary>Baja automática del artículo si se modifica un campo, siempre que no corresponda a la consola.</summary>
        public const string BAJAR_LINEA = "BAJARLINEA";

        /// <summary>Muestra el botón para ingresar la descripción del artículo (Memo).</summary>
        public const string BOTON_DESCRIPCION_MEMO = "DESCRIENMEMO";

        /// <summary>Muestra el botón para filtrar el buscador por atributo.</summary>
        public const string BOTON_BUSCADOR_ATRIBUTO = "BUSCAXATRIBUTO";

        /// <summary>Impide pasar la observación si la regla define una.</summary>
        public const string NO_PASAR_OBSOLMEDORN_REGLA = "NOMUESTRAO";

        /// <summary>Muestra la columna de la unidad de medida alterna o presentación.</summary>
        public const string MUESTRA_COLUMNA_UNIDAD = "MUECOLUNIPRE";

        /// <summary>Muestra el peso en la cabecera del formulario.</summary>
        public const string MUESTRA_PESO = "MUESTRAPESO";

        /// <summary>Habilita el ingreso del peso de tara y lo resta del cálculo.</summary>
        public const string PIDE_TARA = "PIDETARA";

        /// <summary>Se valida que las cuentas pertenezcan a la Cuenta Madre N1, en caso contrario no permite grabar, la cuenta debe estar definida y ser válida para el usuario.</summary>
        public const string CUENTA_MADRE_N1 = "CTAMADRE";

        /// <summary>Carga el talonario que viene por defecto y no lo puede cambiar.</summary>
        public const string TALONARIO_POR_DEFECTO = "TALXDEF";

        /// <summary>Alerta si la cuenta del comprobante no está autorizada por <c>CondiCompraConfig</c>.</summary>
        public const string VALIDA_CUENTA_AFIP = "VALIDACTAAFIP";

        /// <summary>Formularios para el usuario teniendo en cuenta si son necesarios.</summary>
        public const string CAJAS_HABILITADAS = "CAJASHABILI";

        /// <summary>No cambia la posición del cabezal y del pie de la grilla muestra el cabezal flotando en la tabla de la grilla.</summary>
        public const string MOSTRAR_ORDEN = "MOSTRARORDEN";

        /// <summary>Habilita herramientas para exportar e importar líneas desde Excel, salvo opción desactivada en ajustes (<c>importar excel</c> prohibido en API).</summary>
        public const string ACEPTA_EXCEL = "IMPORTEXCEL";

        /// <summary>Lista en el formulario los modos que tiene configurado el formulario.</summary>
        public const string MUESTRA_MODOS = "MUESTRAMODOS";

        /// <summary>Imprime un reporte luego de grabar el comprobante que está siendo operado.</summary>
        public const string REPORTE_POST_GRABACION = "HACEREPO";

        /// <summary>Impresora elegida automáticamente para el reporte post-grabación.</summary>
        public const string IMPRESORA_REPORTE_POST = "IMPREREPO";

        /// <summary>Envía el comprobante a otro servidor luego de grabarlo.</summary>
        public const string ENVIAR_POR_API = "ENVIARAPI";

        /// <summary>Impide pasar el número de comprobante de la regla.</summary>
        public const string NO_PASAR_NRO_POR_REGLA = "NOPASANRO";

        /// <summary>Indica que el formulario está configurado para emitir comprobantes en punto de venta.</summary>
        public const string ES_PUNTO_VENTA = "PTOVTA";

        /// <summary>Hereda la fecha del último comprobante que fue seteada a mano.</summary>
        public const string HEREDA_FECHA = "HEREDAFECHA";

        /// <summary>Impide la carga de artículos con cantidades decimales.</summary>
        public const string CANTIDAD_SOLO_ENTEROS = "TIPOCANTID";

        /// <summary>Carga cantidad 1 por defecto.</summary>
        public const string CANTIDAD_POR_DEFECTO_1 = "CANTID1";

        /// <summary>No se usa más.</summary>
        public const string HOTKEY = "PVTAHOTKEY";

        /// <summary>Carga esta cuenta por defecto en el formulario.</summary>
        public const string CUENTA_CTE_POR_DEFECTO = "CTACTEXDEF";

        /// <summary>Abre el cajón de dinero cuando graba.</summary>
        public const string ABRE_CAJON = "ABRECAJON";

        /// <summary>Sugiere el cobro del comprobante por la caja.</summary>
        public const string PREG_COBRO_CON = "PREGUCOBRO";

        /// <summary>Indica que el formulario muestra el campo del vendedor.</summary>
        public const string VENDEDOR = "VENDEDOR";

        /// <summary>Vendedor seleccionado por defecto.</summary>
        public const string VENDEDOR_POR_DEFECTO = "VENDEXDEF";

        /// <summary>Indica si el vendedor asignado se graba o se usa el sugerido.</summary>
        public const string GRABA_VENDEDOR = "GRABAVEN";

        /// <summary>Extrae días de vencimiento del talonario parametrizado.</summary>
        public const string DIAS_VENCE = "DIASVENCE";

        /// <summary>Suma días de vencimiento a la fecha del comprobante.</summary>
        public const string SUMA_DIAS_VENCIMIENTO = "SUMAFECVEN";

        /// <summary>Informa facturas vencidas de la cuenta; no es bloqueo.</summary>
        public const string AVISO_FACTURAS_VENCIDAS = "AVIFECVEN";

        /// <summary>Calcula la percepción de Ingresos Brutos.</summary>
        public const string CALCULA_PERCEP_IIBB = "PERIBRTUC";

        /// <summary>Busca el impuesto por cuenta original y no por provincia de entrega.</summary>
        public const string TOMA_PERCEP_ORIGINAL = "PERORINCR";

        /// <summary>Percibe Ingresos Brutos de Neuquén.</summary>
        public const string CALCULA_PERCEP_IIBB_NLP = "PERIBRNLP";

        /// <summary>Calcula percepción municipal.</summary>
        public const string CALCULA_PERCEP_MUNICIPAL = "PERMUNTUC";

        /// <summary>Calcula percepción de IVA.</summary>
        public const string CALCULA_PERCEP_IVA = "PERCEIVA";

        /// <summary>Percibe solo artículos permitidos.</summary>
        public const string PERCIBE_ARTICULOS_PERMITIDOS = "PERCEXART";

        /// <summary>Muestra localidad de entrega.</summary>
        public const string LOCALIDAD_ENTREGA = "LOCENTREGA";

        /// <summary>Retiene impuesto de ingresos brutos.</summary>
        public const string RETENCION_IMPUESTO = "RETIMPUESTO";

        /// <summary>Muestra rentabilidad.</summary>
        public const string MUESTRA_RENTABILIDAD = "VERRENTA";

        /// <summary>Lista indica lista general del comportamiento; en Pedidos sirve para autocompletar.</summary>
        public const string LISTA = "LISTA";

        /// <summary>Lista específica por cliente.</summary>
        public const string LISTA_POR_CLIENTE = "LISXCLI";

        /// <summary>Lista específica por línea.</summary>
        public const string LISTA_POR_LINEA = "LISTAXLINEA";

        /// <summary>Obliga a respetar la lista definida.</summary>
        public const string FORZAR_LISTAS = "FORZARLISTAS";

        /// <summary>Bloquea el precio de la lista.</summary>
        public const string PRECIO_BLOQUEADO = "BLOQUEARPREUNI";

        /// <summary>Permite subir el precio blindado.</summary>
        public const string SOLO_SUBE_PRECIO = "BLOQSUBEPRE";

        /// <summary>Monto límite de cobro; sacar $ si se toma del parámetro sabioDml.IMPGLOB.LIMITE_COBRO.</summary>
        public const string MONTO_LIMITE = "LIMIMONTO";

        /// <summary>Moneda que se cargará automáticamente.</summary>
        public const string MONEDA_POR_DEFECTO = "MONEDAXDEF";

        /// <summary>Puede guardar el comprobante con monto cero.</summary>
        public const string ACEPTA_MONTO_CERO = "MONTOCERO";

        /// <summary>Carga forma de pago General por defecto.</summary>
        public const string FORMA_PAGO_POR_DEFECTO = "FORPAGXDEF";

        /// <summary>Carga la forma de pago que se parametrizó en cuentas.</summary>
        public const string FORMA_PAGO_POR_CUENTA = "FORPAGXCTA";

        /// <summary>Muestra el precio final.</summary>
        public const string MUESTRA_PRECIO_FINAL = "PREFINAL";

        /// <summary>Bloquea líneas con precio cero.</summary>
        public const string BLOQUEA_LINEA_EN_CERO = "BLOQLINCERO";

        /// <summary>Valida bonificación máxima.</summary>
        public const string VALIDA_MAXIMA_BONIFICACION = "MAXIMA_BONI";

        /// <summary>Recalcula el precio según reglas.</summary>
        public const string RECALCULA_PRECIO_POR_REGLA = "RECALPRE";

        /// <summary>Recalcula precio a partir de otro precio.</summary>
        public const string RECALCULA_PRECIO_APARTIR_DE_OTRO = "REPREOTRO";

        /// <summary>Permite descuentos generales.</summary>
        public const string PERMITE_DESCUENTOS_GENERALES = "DTOGRAL";

        /// <summary>Controla rentabilidad mínima.</summary>
        public const string RENTABILIDAD_MINIMA = "RENTAMINI";

        /// <summary>Muestra columna de descuentos.</summary>
        public const string MUESTRA_COLUMNA_DESCUENTOS = "VERDTOS";

        /// <summary>No recalcula descuentos sino precio neto.</summary>
        public const string NO_TOCAR_DESCUENTOS_AL_RECALCULAR = "RESINDTO";

        /// <summary>Evalúa solo reglas no vencidas.</summary>
        public const string TRAE_SOLO_NO_VENCIDOS_REGLA = "NOVENCIREGLA";

        /// <summary>Busca solo listas por tipo presupuesto.</summary>
        public const string SOLO_LISTAS_POR_TIPO_PRESUPUESTO = "LISTASOLOPRE";

        /// <summary>Permite editar precio.</summary>
        public const string PRECIO_EDITABLE = "PRECIOEDITABLE";

        /// <summary>Aplica descuento propio.</summary>
        public const string DESCUENTO = "DESCUENTO";

        /// <summary>Descuento por línea.</summary>
        public const string DESCUENTO_POR_LINEA = "DESCXLIN";

        /// <summary>Complementa la observación del talonario parametrizado.</summary>
        public const string OBSOLMEDORNES = "OBSERV";

        /// <summary>Obliga a cargar obsolmedornes.</summary>
        public const string OBSOLMEDORNES_OBLIGATORIAS = "OBSERVOBLIG";

        /// <summary>Muestra moneda.</summary>
        public const string MONEDA = "MONEDA";

        /// <summary>Permite editar moneda.</summary>
        public const string MONEDA_EDITABLE = "MONEDAEDITABLE";

        /// <summary>Activa comportamiento especial de hijos del pack.</summary>
        public const string SOLAPA_HIJOS = "SOLAPAHIJOS";

        /// <summary>Permite modificar hijos.</summary>
        public const string MODIFICA_HIJOS = "MODIHIJOS";

        /// <summary>No imprime hijos.</summary>
        public const string NO_IMPRIME_HIJOS = "NOIMPHIJOS";

        /// <summary>No imprime padre.</summary>
        public const string NO_IMPRIME_PADRES = "NOIMPPADRE";

        /// <summary>Hijos con signo opuesto.</summary>
        public const string SIGNO_HIJOS_OPUESTO = "SIGNOHIJOS";

        /// <summary>Pasa solo los hijos.</summary>
        public const string PASA_SOLO_HIJOS = "PASAHIJOS";

        /// <summary>No duplica artículos.</summary>
        public const string NO_DUPLICAR_ARTICULOS = "NODUPLIART";

        /// <summary>Muestra solo artículos resumidos y oculta hijos.</summary>
        public const string RESUMIR_Y_OCULTAR_ARTICULOS = "RESUMIRART";

        /// <summary>El buscador siempre trae todos los datos aunque el código no sea exacto.</summary>
        public const string BUSCADOR_ARTICULO_NO_EXACTO = "BUSNOEXACTO";

        /// <summary>Envía líneas al histórico de la cuenta.</summary>
        public const string PASAR_A_HISTORICO = "PASAHISTO";

        /// <summary>Indica que el botón de cantidades históricas está activado.</summary>
        public const string BOTON_CANTIDADES_HISTORICAS = "BOTCANHIS";

        /// <summary>No permite modificar o eliminar líneas agregadas por regla.</summary>
        public const string NO_AGREGAR_LINEAS_POR_REGLA = "NOLINREGLA";

        /// <summary>Solo permite cantidades mayores o iguales a reglas.</summary>
        public const string SOLO_CANTIDADES_MENOR_IGUAL_POR_REGLA = "CANMAXREGLA";

        /// <summary>No cambiar artículo.</summary>
        public const string NO_CAMBIAR_ARTICULO_POR_REGLA = "NOARTREGLA";

        /// <summary>No carga a mano sino a través de otra regla.</summary>
        public const string NO_CARGAR_A_MANO_CON_REGLA_DE_OTRO = "NOMANOREGLA";

        /// <summary>Permite unidades cero.</summary>
        public const string PASA_CERO_POR_REGLA = "CEROREGLA";

        /// <summary>Valida que la unidad de venta sea múltiplo del lote mínimo.</summary>
        public const string VALIDA_UNIDAD_VENTA_ARTICULO = "VALUNIVTA";

        /// <summary>Muestra depósitos.</summary>
        public const string MUESTRA_DEPOSITOS = "VERDEPOSI";

        /// <summary>Establece depósito por defecto.</summary>
        public const string DEPOSITO_POR_DEFECTO = "DEPOXDEF";

        /// <summary>Carga artículos sin control de stock.</summary>
        public const string SIN_CONTROL_STOCK = "SINCTRLSTK";

        /// <summary>Muestra el botón con el Buscador de stock de depósito.</summary>
        public const string BOTON_STOCK_DEPOSITO = "BOTONSTKDEP";

        /// <summary>Muestra el botón para ingresar precio unitario manual por bultos.</summary>
        public const string CARGA_PRECIO_POR_BULTO = "BOTONBULTOS";

        /// <summary>Habilita el ingreso de números de serie.</summary>
        public const string NUMEROS_SERIE = "NROSERIE";

        /// <summary>Muestra/define el depósito del comprobante. Si se solapa con VERDEPOSI se usa este predeterminado.</summary>
        public const string DEPOSITO = "DEPOSITO";

        /// <summary>Carga en el formulario un depósito destino en las columnas de cantidad depósito destino y salida del depósito destino.</summary>
        public const string DEPOSITO_DESTINO = "DEPODEST";

        /// <summary>Permite ingresar la cantidad en cajas o múltiple de lote mínimo.</summary>
        public const string ACEPTA_CANTIDAD_PRESENTACION = "CANXPRE";

        /// <summary>Muestra stock disponible por depósitos en el popup de reglas.</summary>
        public const string MUESTRA_STOCK_EN_REGLAS = "MUESTKREGLA";

        /// <summary>Valida que la cantidad de la regla no supere el stock disponible.</summary>
        public const string VALIDA_STOCK_EN_REGLAS = "VALSTKREGLA";

        /// <summary>Valor no usado aún en Blazor (habilita ubicación del objeto).</summary>
        public const string UBICACION_POR_LINEA = "VERUBICAR";

        /// <summary>Permite el ingreso del centro de costo por línea.</summary>
        public const string CENTRO_COSTO_POR_LINEA = "CENCOS";

        /// <summary>Centro de costo general para todas las líneas.</summary>
        public const string CENTRO_COSTO_GENERAL = "CCGRAL";

        /// <summary>Filtra disponibilidad de centros de costo por cuenta.</summary>
        public const string FILTRA_CENTROS_POR_CUENTA = "FILCENTRO";

        /// <summary>Filtra por tipo automático.</summary>
        public const string FILTRA_CENTROS_POR_TIPO = "FILCCTIPO";

        /// <summary>Carga el centro de costo del asiento automáticamente.</summary>
        public const string CENTRO_COSTO_DEL_ASIENTO = "CCDELAUTO";

        /// <summary>Pide CAI para comprobantes electrónicos.</summary>
        public const string PIDE_NRO_CAI = "PIDECAI";

        /// <summary>Muestra el check para actualizar el costo.</summary>
        public const string MUESTRA_CHECK_ACT_COSTO = "MUEACTCOS";

        /// <summary>Impide realizar la retención mensual.</summary>
        public const string NO_HACE_RETENCION = "NORETEMENSUAL";

        /// <summary>Habilita el ingreso de orden de recargo.</summary>
        public const string COMPROBANTE_RECARGO = "RECARGO";

        /// <summary>Activa ingreso de orden de descuento.</summary>
        public const string COMPROBANTE_DESCUENTO = "DESCUENTO";

        /// <summary>Habilita el ingreso de cobros anticipados en OPV.</summary>
        public const string LISTA_COBROS_PAGOS = "LISTACOBPAG";

        /// <summary>Propone icono con porcentaje IVA para ingresar descuentos con IVA.</summary>
        public const string ACEPTA_DESCUENTOS_CON_IVA = "DTOSIVA";

        /// <summary>Activa el botón para posteriormente aplicar descuentos o recargos al comprobante.</summary>
        public const string APLICA_A_CUENTA_ESPECIFICA = "APLICAACUENTA";

        /// <summary>Aplica automáticamente según cuenta contable.</summary>
        public const string APLICA_DESCUENTOS_RECARGOS_AUTO = "APLICADTOAUTO";

        /// <summary>Caja seleccionada por defecto.</summary>
        public const string CAJA_POR_DEFECTO = "CAJAXDEFECTO";

        /// <summary>Muestra el campo vencimiento en los encabezados.</summary>
        public const string MUESTRA_FECHA_VENCIMIENTO = "MUESTRAFECVEN";

        /// <summary>Muestra si el comprobante es provisorio.</summary>
        public const string ES_PROVISORIO = "ESPROVISORIO";

        /// <summary>Avisa si se agregan artículos para provisorios.</summary>
        public const string ACEPTA_PROVISORIOS = "ACEPTAPROVI";

        /// <summary>Muestra el campo fecha de entrega.</summary>
        public const string FECHA_ENTREGA = "FECHA_E";

        /// <summary>Muestra el límite de crédito.</summary>
        public const string CONTROLA_LIMITE_CREDITO = "CTRLIMCTA";

        /// <summary>Muestra campo transporte.</summary>
        public const string TRANSPORTE = "TRANSPORTE";

        /// <summary>Muestra campo chofer.</summary>
        public const string CHOFER = "CHOFER";

        /// <summary>Muestra campo vehículo.</summary>
        public const string VEHICULO = "VEHICULO";

        /// <summary>Muestra campos.</summary>
        public const string CAMPO_TRANSPORTE = "TRANSCAMPO";

        /// <summary>Oculta precios del formulario.</summary>
        public const string OCULTA_PRECIOS = "SINPRECIOS";

        /// <summary>Muestra domicilio de cuenta.</summary>
        public const string PIDE_DOMICILIO_CUENTA = "PIDEDOMCTA";

        /// <summary>Muestra campo obra.</summary>
        public const string PIDE_OBRA = "PIDEOBRA";

        /// <summary>Permite pedir obra sin cuenta.</summary>
        public const string OBRA_SIN_CUENTA = "OBRASINCTA";

        /// <summary>Permite buscar listas sin obra.</summary>
        public const string LISTA_SIN_OBRA = "LISXSINOBRA";

        /// <summary>Valida aplicación por obra.</summary>
        public const string VALIDA_APLICACION_X_OBRA = "VALAPXOBRA";

        /// <summary>Muestra estados del formulario.</summary>
        public const string MUESTRA_ESTADOS = "MUESTADOS";

        /// <summary>Carga estado permitido.</summary>
        public const string ESTADO_PERMITIDO = "ESTPERMI";

        /// <summary>Sugiere el estado definido para una impresión.</summary>
        public const string ESTADO_DE_IMPRESION = "IMPRIESTADO";

        /// <summary>Trae solo artículos preparados.</summary>
        public const string SOLO_PREPARADOS_POR_REGLA = "SOLOPREPAR";

        /// <summary>Permite trabajar con seguimiento a nivel general o remitos.</summary>
        public const string ACEPTA_REMITO_CARNICO = "ACEPTAREMCAR";

        /// <summary>Cuando el usuario confirma cambio de estado lo aplica directamente.</summary>
        public const string ESTADO_A_CAMBIAR = "ESTCAMBIA";

        /// <summary>Muestra descuentos por pago a plazo.</summary>
        public const string MUESTRA_DESCUENTOS_PAGO_PLAZO = "VERDTOXCOB";

        /// <summary>Muestra colores en la grilla.</summary>
        public const string MUESTRA_COLORES = "VERCOLORES";

        /// <summary>El carrito permite agrupar líneas para generar otros comprobantes.</summary>
        public const string ES_CARRITO = "ESCARRITO";

        /// <summary>Obliga a pedir número de despacho.</summary>
        public const string NRO_DESPACHO = "NRODESPACHO";

        /// <summary>Considera el rango de comprobantes que tiene asignado el usuario.</summary>
        public const string RANGO_COMPROBANTE = "RANGOCOM";

        /// <summary>Si está marcado, va a generar comprobantes fijándose en el saldo; si no al total.</summary>
        public const string SIN_SALDO = "SINSALDO";

        /// <summary>Habilita mostrar atributo del comportamiento que permite seleccionar unos tipos de pagos posibles u otros.</summary>
        public const string FORMA_PAGO = "FOPAGO";
    }
}
