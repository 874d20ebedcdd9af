#nullable enable

namespace SabioAPI.Configuration
{
    /// <summary>
    /// Códigos de parámetro (<c>ParametroSabioConfig.Parametro</c>) compartidos con el frontend
    /// (<c>Frontend\Constants\Parametros</c>) y con el código de los formularios de la API (p. ej. OPV00708).
    /// </summary>
    public static class ParametrosCodigos
    {
        /// <summary>Aviso de operaciones con facturas vencidas (gestión de crédito). Mismo código que en frontend OPV00708.</summary>
        public const string AVISO_FECHA_VENCIMIENTO = "AVISFECVEN";

        /// <summary>Configuración núcleo: modalidad al superar límite de crédito.</summary>
        public const string CLAVE_LIMITE_CREDITO = "CLALIMICTA";

        /// <summary>Configuración núcleo: modalidad ante stock negativo.</summary>
        public const string CLAVE_STOCK_NEGATIVO = "CLASTKNEGA";

        /// <summary>Lleven artículos para pasar en sobre facturación.</summary>
        public const string ARTICULO_SOBRE_FACTURACION = "ARTSOBREFA";

        /// <summary>Reglas generales para comprobantes desde Base de Datos.</summary>
        public const string REGLAS_COMPROBANTES = "REGLACOMPR";

        /// <summary>Ruta para envío del documento PDF del comprobante.</summary>
        public const string ENVIAR_PDF = "ENVIAR-PDF";

        /// <summary>Cantidad de decimales para el precio unitario del artículo.</summary>
        public const string PRECIO_UNITARIO_DECIMALES = "PREUNIDECI";

        /// <summary>Ruta para subir el documento PDF en GARNOZA.</summary>
        public const string SUBE_PDF_GARNOZA = "SUBE-PDFDA";

        /// <summary>Ruta para subir el documento PDF.</summary>
        public const string SUBE_PDF = "SUBEPDF";

        /// <summary>Números de series activos (no se indica tabla ni campo).</summary>
        public const string NUMEROS_SERIES = "NROSSERIES";

        /// <summary>Muestra stock disponible en depósito en buscador de artículos.</summary>
        public const string STOCK_BUSCADOR_ARTICULOS = "STKBUSARTI";

        /// <summary>Permite editar retenciones.</summary>
        public const string EDITAR_RETENCIONES = "EDITARRETE";

        /// <summary>Modo Seguro: habilita Grabar, Anular y Diseñador de FastReport.</summary>
        public const string MODO_SEGURO = "MODOSEGURO";

        /// <summary>Modo punto de venta.</summary>
        public const string MODO_PUNTO_VENTA = "MODOPTOVTA";

        /// <summary>Obtiene el código del código de barra.</summary>
        public const string CODIGO_BALANZA = "CODIBARRAS";

        /// <summary>Obtiene el valor adicional del código de barra.</summary>
        public const string VALOR_ADICIONAL = "VALORADICI";

        /// <summary>Actualiza el precio de compra del artículo.</summary>
        public const string ACTUALIZA_PRECIO_COMPRA = "ACTUPRECOM";

        /// <summary>Obtiene las etapas de la facturación.</summary>
        public const string ETAPAS_FACTURACION = "ETAPAS_FAC";

        /// <summary>Se permite trabajar con dos etapas de facturación.</summary>
        public const string SI_ETAPA_1_2 = "SIETAPA1_2";

        /// <summary>Estados válidos para transiciones WMS (códigos).</summary>
        public const string ESTADOS_WMS = "ESTADOSWMS";

        /// <summary>Estados de reparto/stock por punto de venta (<c>X-Sabio-Pos-Key</c>).</summary>
        public const string ESTADOS_REPARTO = "ESTADOSREP";

        /// <summary>Política de selección de precio (p. ej. JERARQUÍA si no se define).</summary>
        public const string POLITICA_PRECIOS = "POLIPRECI";

        /// <summary>Orden de la lista en disponibilidad de lista del pedido.</summary>
        public const string ORDEN_LISTA = "ORDERLISTA";

        /// <summary>Trae artículos con diferencia mínima.</summary>
        public const string STOCK_DIFERENCIA_PRECIO = "STKDIFPREC";

        /// <summary>Permite filtrar artículos por producto Atributo, hasta tres niveles en cascada.</summary>
        public const string FILTRO_ARTICULOS = "FILTROART";

        /// <summary>Obtiene los artículos que no se van a editar por comprobantes de editado.</summary>
        public const string BLOQUEO_ARTICULOS = "BLOQARTICU";

        /// <summary>Nomenclatura del pedido.</summary>
        public const string PEDIDOS_PICKING = "PEDPICKING";

        /// <summary>Obtiene el valor a aprovisionar automáticamente según lo que fue solicitado para preparar el pedido.</summary>
        public const string WMS_PREPARACION = "WMSPREPAR";

        /// <summary>Dispara si es o no pedido por API desde catálogo.</summary>
        public const string MAESTRO_API = "MAESTROAPI";

        /// <summary>Indica el nro de artículos que se van a mostrar en el buscador.</summary>
        public const string ARTICULOS_POR_PAGINA = "ARTXPAGINA";

        /// <summary>Configura envío automático de pedidos.</summary>
        public const string API_POST_LECTURAS = "APIPOSTLEC";

        /// <summary>Trae directamente el importe, cantidad y precio en unidades preestablecidos en el aprovisionamiento de picking con lector de código Pick (POST ordenes).</summary>
        public const string API_POST_APROVISIONAMIENTO = "APIPOSTAPR";

        /// <summary>Habilita el catálogo B2B de MercadoLibre.</summary>
        public const string MELI_B2B = "MELI-B2B";

        /// <summary>Muestra el inhabilitado del artículo.</summary>
        public const string MUESTRA_INHABILI = "MUE-INHABI";

        /// <summary>El buscador de cuenta también busca dentro de los domicilios de la cuenta.</summary>
        public const string BUSCADOR_CUENTAS_CON_DOMICILIO = "BUSCUENTAS";

        /// <summary>Se bloquearan cuentas que sean de este(os) tipo(s) (multiples codigos de la tabla CuenTipo, p. ej. "1;5;6").</summary>
        public const string TIPO_CUENTA_BLOQUEADA_PEDIDOS = "TIPCTABLOQ";

        /// <summary>Merma de cuarteo (véase constante homónima en Frontend <c>ParametrosCodigos</c>).</summary>
        public const string MERMA_CUARTEO = "MERMACUART";
    }
}
