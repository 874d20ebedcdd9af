namespace SabioAPI.Services.Playground.Fabrica
{
    // De qué lado va cada tabla cuando se toma un lote de una empresa en vivo.
    // No son sets cerrados: las empresas tienen tablas de uso propio y los
    // prefijos dicen de qué se trata sin conocerlas.
    public static class ClasificacionTablas
    {
        // Los datos de la empresa: esto entra en la demo. `.` marca un objeto de
        // otra base; `-` y `_TEMP` son tablas auxiliares. Las tablas de
        // configuración que llevan un prefijo de datos son reconocibles y no cuentan.
        public static bool EsDatos(string tabla)
        {
            // Order matters only for speed: the cheap character tests run before the list lookups.
            // Datos ignores case through its comparer, and Movimientos is a list, so it is given
            // one explicitly.
            return tabla.Contains('.')
                || tabla.Contains('-')
                || tabla.EndsWith("_TEMP", StringComparison.OrdinalIgnoreCase)
                || Datos.Contains(tabla)
                || Movimientos.Contains(tabla, StringComparer.OrdinalIgnoreCase)
                || (PrefijosDatos.Any(p => tabla.StartsWith(p, StringComparison.OrdinalIgnoreCase)) && !EsConfiguracionConPrefijoDeDatos(tabla));
        }

        /// <summary>
        /// Compared without case, so "articulos" and "ARTICULOS" are the same master list.
        /// </summary>
        public static bool EsPadron(string tabla)
        {
            return Padrones.Any(p => string.Equals(p.Tabla, tabla, StringComparison.OrdinalIgnoreCase));
        }

        // Tablas que son SIEMPRE configuración (sin prefijo transaccional) pero que
        // el PrefijosDatos del principio clasificaba como datos. El prefijo falla
        // ACA: ninguna transacción se llama asi, son catálogos.
        private static bool EsConfiguracionConPrefijoDeDatos(string tabla)
        {
            // Upper-casing lets the constant patterns below act as a case-insensitive match.
            // MOTIVOS, MONEDAS and MODELO carry no prefix from PrefijosDatos, so listing them here
            // never changes the result of EsDatos.
            string normalizada = tabla.ToUpperInvariant();
            return normalizada is "CRM_ESTADOS"
                or "CRM_MOTIVOS"
                or "CRM_ESTADOS_COMERCIALES"
                or "CRM_ROLES"
                or "FAE_PARAM"
                or "CRM_TIPOMEDIA"
                or "FAE_SUC_PARAM"
                or "FAE_ART_PARAM"
                or "CRM_TIPO_RELACIONES"
                or "PICKING_ESTADOS"
                or "MOTIVOS_VISITAS"
                or "ARCHIVOS_TRANSAC_TIPOS"
                or "ARCHIVOS_TRANSAC_ESTADOS"
                or "MOTIVOS"
                or "MONEDAS"
                or "MODELO";
        }

        // Los movimientos que ensucian los saldos y los costos.
        public static readonly IReadOnlyList<string> Movimientos = ["MOVCONTABLES", "MOVNOCONTABLES", "MOV_ARTICULOS", "CANCELATORIOS", "ASIENTOS"];

        /// <summary>
        /// Matched with StartsWith, so "MOV" already covers "MOVCONTABLES" and "TEMP" covers any
        /// table starting with it. A new short prefix can take in unrelated tables;
        /// EsConfiguracionConPrefijoDeDatos is where those get excluded.
        /// </summary>
        public static readonly IReadOnlyList<string> PrefijosDatos = [
            "MOV", "DETMOV", "DET_MOV", "IMG_", "CRM_", "PICKING", "VISITA", "FAE_", "NEGO", "ARCHIVOS_TRANSAC",
            "CONTABLES_PROVISORIOS", "LOGREPARTOS", "DET_LOGREPARTOS", "AFIP_CORTES", "DET_LIQUIDACIONES", "TEMP" ];

        /// <summary>
        /// Case-insensitive set like Datos; EsDatos does not consult it.
        /// </summary>
        public static readonly IReadOnlySet<string> ConfiguracionQueApuntaArticulos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {"COMPROBANTES", "PARAMETROS", "TALONARIOS", "CONCEPTOS", "CAJAS", "DEPOSITOS", "LISTAPRECIOS", "USECASE"};

        // Tablas de datos cuyo nombre no lleva un prefijo que lo diga.
        public static readonly IReadOnlySet<string> Datos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DETASIENTOS", "ASIXCAJA", "ASIXCANCELATORIOS", "ASIXMOVBAN", "DETCANCELATORIOS", "DETAPLICACIONES",
            "DETRETENCIONES", "DETRETMOV", "DETIMPUESTOS", "DETPRORRATEOS", "DETCOMPXNOCONART", "DETCOMPXSTK",
            "DETCONXNOCONXART", "NOCONXCON", "CHEQUES3", "CHEQUESPRO", "CHEQUERAS", "CUPONES", "CAEA",
            "CAEA_X_MOVCONTABLES", "LOGS", "TRANSACCIONES", "CARRITO", "IMAGENES", "DOCUMENTOS", "COMUNICACIONES",
            "VAR_TEMP", "CURRENTPC", "LOCK_REQUEST", "CASH_FLOW", "COLECTOR_DE_STOCK", "DET_COLECTOR", "SERIALES",
            "RMA", "ORDEN_REPARACION", "PESAJES", "GUIAS", "DESPACHOS", "NROSDESPACHOS", "CONTRATOS",
            "DET_CONTRATOS", "DETPLANCUOTAS", "DETPAGOSCUOTAS", "DET_PRECUO", "PROYECTOS", "AVANCEXPROYECTO", "OBRAS",
            "PRESUP_CTAS", "MONTOS_X_CUENTA", "CUENTAS_X_USUARIO", "DOMICILIOS", "TIENDA_ANUNCIOS",
            "EQUIPOS_POSNET", "PRECIOS_X_LISTAPRE", "ARTICULOS_X_PROVEEDOR",
            "ARTICULOS_MELI", "ARTICULOS_MELI_EVENTS", "ARTICULOS_APLICACIONES", "COMPOSICION_ART", "EQUIVALENCIAS",
            "OFERTA", "DETOFERTA", "CHKCALIDAD", "CHKRECEPCION", "CHOXTRA", "CHOXUSUARIO", "VEHXTRA", "RUTAS_DET",
            "DETBULTOS", "DETPLANESFAC", "DETPLANESXNOCON", "DETPLANESXSTK", "DETPLANES_PRO", "UBICACIONES_ART",
            "IMG_ART", "IMG_CUENTAS", "DESCUENTOS_X_VTA", "VENCIMIENTOS_X_VTA", "DTOS_X_CONT",
            "DTOS_X_NOCON", "MAXIMOS_X_DEPOSITOS", "BENEFICIO_X_MARCA", "BENEFICIO_X_RUBRO", "INDICADORES_SERIES",
            "ALICUOTASPER", "PADRONES", "BULTOS",
            "REGLAS_WMS", "CODPRO", "SALIDAEXPORTACIONES", "DESCUENTOS_COBRANZAS",
            "FAMILIAS_ARTICULOS", "STOCK_EQUIVALENCIA", "STOCK_REFERENCIA", "ALERTAS",
            "SEGUIMIENTOOR", "ENCUESTAOR", "DETENCUESTAOR", "DETESTADOSOR", "DETFALLASOR", "DETRECEPCIONOR", "DETREPUESTOSOR", "DETCONCEPTOSOR", "DETCALIDADOR",
            "TERCERIZACIONESOR", "ATRIBUTOS_ARTICULOS"
        };

        // Padrones: la tabla y el nombre de su registro de demo.
        public static readonly IReadOnlyList<(string Tabla, string Campo)> Padrones = [
            ("CUENTAS", "Cuenta demo"), ("ARTICULOS", "Artículo demo"), ("VENDEDORES", "Vendedor demo"),
            ("CHOFERES", "Chofer demo"), ("VEHICULOS", "Vehículo demo"), ("TRANSPORTES", "Transporte demo"),
            ("SUBRUBROS_ART", "Subrubro demo"), ("RUBROS_ART", "Rubro demo"), ("MARCA", "Marca demo"),
            ("GRUPO_ART", "Grupo demo"), ("MODELO", "Modelo demo"), ("TECNICOSOR", "Técnico demo"),
            ("USUARIOS", "Usuario demo")
        ];

        /// <summary>
        /// Held as a list, so a lookup against it has to choose its own case comparison.
        /// </summary>
        public static readonly IReadOnlyList<string> UsuariosQueQuedan = ["sysamos", "demo"];
    }
}
