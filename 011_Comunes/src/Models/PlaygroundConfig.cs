/*
 * Settings for the demo factory: where demo databases are created, how long demos and client
 * copies last, how many may exist at once, how a new demo is seeded, the backup FTP source and the
 * homologation certificate used for test e-invoicing. Three nested objects, each created inline so
 * none starts null, hold the AI key given to each new demo, the dedicated demo stack's Firebird
 * and API, and the Postgres server used for engine migrations. An item expires after its lifetime
 * and is deleted once DiasGracia more days have passed.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Configuración del módulo Playground (fábrica de demos): dónde se crean las demos, su
    /// vigencia y su cupo.
    /// </summary>
    public class PlaygroundConfig
    {
        /// <summary>
        /// Empty falls back to the folder of the main database. The DEMO_* templates are read from
        /// this folder and the PLAY_* demos are created in it.
        /// </summary>
        [DisplayAttribute(Name = "Carpeta de las bases")]
        [Description("Carpeta del servidor Firebird donde están las plantillas DEMO_*.FDB y donde se crean las demos PLAY_*.FDB. Vacía: la carpeta de la base de seldetia.")]
        public string CarpetaBases { get; set; } = "";

        /// <summary>
        /// With the default 15 and DiasGracia 3, a demo created on day 0 expires on day 15 and is
        /// deleted at the first daily check on or after day 18.
        /// </summary>
        [DisplayAttribute(Name = "Días de vigencia")]
        [Description("Días que dura una demo desde que se crea (se puede extender). Vencida, se borra sola pasados los días de gracia.")]
        public int DiasVigencia { get; set; } = 15;

        /// <summary>
        /// Caps team demos only. Requested demos and client databases have their own caps, so with
        /// the defaults up to 10 + 50 + 10 = 70 databases can exist together.
        /// </summary>
        [DisplayAttribute(Name = "Máximo de demos")]
        [Description("Cuántas demos puede haber a la vez. Cuida el disco y el Firebird del servidor.")]
        public int MaxDemos { get; set; } = 10;

        [DisplayAttribute(Name = "Máximo de demos a pedido")]
        [Description("Cuántas demos a pedido (las que un prospecto pidió en la landing y el equipo le armó) puede haber a la vez, aparte de las demos del equipo.")]
        public int MaxDemosAPedido { get; set; } = 50;

        /// <summary>
        /// Longer than the demo lifetime, and these copies hold real data. With 30 days plus 3 of
        /// grace, a copy is deleted around day 33.
        /// </summary>
        [DisplayAttribute(Name = "Días de vigencia de las bases de clientes")]
        [Description("Días que dura una base de cliente del Playground (copia de trabajo, corte histórico, migración o preparación) desde que se crea (se puede extender). Tiene datos reales: vencida, se borra sola pasados los días de gracia.")]
        public int DiasVigenciaClientes { get; set; } = 30;

        [DisplayAttribute(Name = "Máximo de bases de clientes")]
        [Description("Cuántas bases de clientes (copias de trabajo, cortes, migraciones y preparación) puede haber a la vez, aparte de las demos. Cuida el disco del servidor.")]
        public int MaxBasesClientes { get; set; } = 10;

        /// <summary>
        /// The same grace period follows either lifetime. Because the check runs once a day, a
        /// deletion can happen up to a day after the grace period ends.
        /// </summary>
        [DisplayAttribute(Name = "Días de gracia antes de borrar")]
        [Description("Días después del vencimiento en que una demo se borra sola (la base, el alias y su ficha). Se revisa una vez por día.")]
        public int DiasGracia { get; set; } = 3;

        /// <summary>
        /// When true, the schema update, the invented sample data and the product images are all
        /// done in the background after creation.
        /// </summary>
        [DisplayAttribute(Name = "Preparar la demo al crearla")]
        [Description("Al crear una demo, prepararla sola en segundo plano: estructura al día, datos de prueba inventados para el rubro si le faltan, e imágenes de producto.")]
        public bool DatosAlCrear { get; set; } = true;

        /// <summary>
        /// 0 downloads no images. The limit applies per demo and only to articles that have no
        /// photo.
        /// </summary>
        [DisplayAttribute(Name = "Máximo de fotos por demo")]
        [Description("Cuántas fotos de producto se bajan de un banco de imágenes libres (Openverse) para los artículos que no tienen foto. 0: ninguna. Nunca se generan con IA.")]
        public int MaxImagenes { get; set; } = 60;

        /// <summary>
        /// Articles that have a photo are kept first. 0 empties the catalogue.
        /// </summary>
        [DisplayAttribute(Name = "Muestra del catálogo del cliente")]
        [Description("Cuántos artículos reales del cliente quedan como catálogo en una plantilla armada desde su base (los que tienen foto primero), con sus fotos, precios, rubros y marcas. 0: se vacían todos.")]
        public int MuestraCatalogo { get; set; } = 150;

        /// <summary>
        /// Counted per document type over the last six months. With the default 40 and, for
        /// example, five types, about 200 documents remain, plus the documents linked to them.
        /// </summary>
        [DisplayAttribute(Name = "Comprobantes de muestra por tipo")]
        [Description("Cuántos comprobantes de cada tipo (facturas, pedidos, recibos, ajustes…) de los últimos 6 meses quedan en una plantilla armada desde la base de un cliente, con sus remitos, pedidos y recibos vinculados, anonimizados y con los montos movidos. 0: la plantilla queda sin movimientos.")]
        public int MovimientosPorTipo { get; set; } = 40;

        /// <summary>
        /// An empty host turns off the FTP source, so templates come only from clients on this
        /// server. The port, user and password fields go with this host.
        /// </summary>
        [DisplayAttribute(Name = "FTP de backups: servidor")]
        [Description("Servidor FTP de los backups de clientes (carpetas BACKUP-…). Lo usa la fábrica de demos para armar una plantilla desde un cliente que no está en este servidor. Vacío: sólo desde clientes de este servidor.")]
        public string FtpHost { get; set; } = "";

        /// <summary>
        /// 21 is the standard FTP control port.
        /// </summary>
        [DisplayAttribute(Name = "FTP de backups: puerto")]
        [Description("Puerto del FTP de backups.")]
        public int FtpPuerto { get; set; } = 21;

        [DisplayAttribute(Name = "FTP de backups: usuario")]
        [Description("Usuario del FTP de backups (sólo lectura alcanza).")]
        public string FtpUsuario { get; set; } = "";

        [DisplayAttribute(Name = "FTP de backups: clave")]
        [Description("Clave del FTP de backups.")]
        public string FtpClave { get; set; } = "";

        /// <summary>
        /// An empty path falls back to a default file in the public folder. If no file exists,
        /// demos cannot issue electronic invoices.
        /// </summary>
        [DisplayAttribute(Name = "Certificado de homologación (CAE de prueba)")]
        [Description("Ruta del certificado de homologación de ARCA (.pfx, CUIT de testing de Sabio) con el que las demos facturan electrónico contra los servicios de prueba. Vacía: playground/cae-homologacion.pfx en la carpeta pública. Sin archivo, las demos no facturan electrónico.")]
        public string CaeCertificado { get; set; } = "";

        /// <summary>
        /// When empty, the internal system password is tried first and then no password.
        /// </summary>
        [DisplayAttribute(Name = "Clave del certificado de homologación")]
        [Description("Clave del certificado de homologación. Vacía: se prueba la clave interna del sistema y sin clave.")]
        public string CaeClave { get; set; } = "";

        /// <summary>
        /// Created inline. Without a key inside it, new demos start without AI.
        /// </summary>
        [DisplayAttribute(Name = "IA de las demos")]
        [Description("IA de las demos: una clave de Anthropic sólo para demos, que se le carga a cada demo nueva como su propia clave, con su cupo mensual y su modelo. Sin clave, las demos nacen sin IA.")]
        public PlaygroundIaDemosConfig IaDemos { get; set; } = new PlaygroundIaDemosConfig();

        /// <summary>
        /// Used only when this API has both the stack's database folder and the demo API's file
        /// folder mounted; otherwise demos are created on the main server.
        /// </summary>
        [DisplayAttribute(Name = "Stack de demos")]
        [Description("Firebird del stack dedicado de demos (API y front de demos aparte). Se usa sólo cuando esta API tiene montadas la carpeta de las bases del stack (/var/lib/firebird/data) y la de archivos de la API de demos (/app/demo_archivos); si no, las demos se crean en el servidor de seldetia.")]
        public PlaygroundStackConfig Stack { get; set; } = new PlaygroundStackConfig();

        /// <summary>
        /// Engine migration does not start until this object's password is filled in.
        /// </summary>
        [DisplayAttribute(Name = "Postgres de migraciones")]
        [Description("Servidor PostgreSQL donde la migración de motor del Playground crea las bases migradas desde Firebird (cli_*). Sin clave, la migración no arranca.")]
        public PlaygroundPostgresConfig Postgres { get; set; } = new PlaygroundPostgresConfig();
    }

    /// <summary>
    /// IA de las demos: cada demo nueva sale con su propia clave de Anthropic, con su cupo
    /// mensual y su modelo.
    /// </summary>
    public class PlaygroundIaDemosConfig
    {
        /// <summary>
        /// Copied into each new demo as that demo's own key, separate from the server's key.
        /// </summary>
        [DisplayAttribute(Name = "IA de las demos: clave de Anthropic")]
        [Description("(sensible) Clave de Anthropic sólo para las demos. Se copia a cada demo nueva como su propia clave; no es la del servidor. Vacía: las demos nacen sin IA.")]
        public string ClaveAnthropic { get; set; } = "";

        /// <summary>
        /// Whole dollars per month for each demo. Reaching the cap stops AI replies in that demo
        /// until the next month, and 0 removes the cap.
        /// </summary>
        [DisplayAttribute(Name = "IA de las demos: cupo mensual por demo (USD)")]
        [Description("Cupo mensual de IA de cada demo, en dólares enteros. Al llegar, Selrovik deja de contestar en esa demo hasta el mes siguiente. 0: sin tope.")]
        public int CupoMensualUsd { get; set; } = 5;

        /// <summary>
        /// Empty uses the server's model.
        /// </summary>
        [DisplayAttribute(Name = "IA de las demos: modelo")]
        [Description("Modelo con que Selrovik contesta en las demos. Vacío: el del servidor.")]
        public string Modelo { get; set; } = "";
    }

    /// <summary>
    /// Conexión al Postgres de migraciones del Playground: ahí la migración de motor crea las
    /// bases migradas desde Firebird (cli_*).
    /// </summary>
    public class PlaygroundPostgresConfig
    {
        /// <summary>
        /// The host as this API sees it. The default port 5432 is the usual Postgres port.
        /// </summary>
        [DisplayAttribute(Name = "Postgres de migraciones: servidor")]
        [Description("Servidor del Postgres de migraciones visto desde esta API.")]
        public string Servidor { get; set; } = "PLAY_MODELO_PGSQL";

        [DisplayAttribute(Name = "Postgres de migraciones: puerto")]
        [Description("Puerto del Postgres de migraciones.")]
        public int Puerto { get; set; } = 5432;

        /// <summary>
        /// Needs rights to create and drop databases, because the migrated cli_* databases are
        /// created and removed here.
        /// </summary>
        [DisplayAttribute(Name = "Postgres de migraciones: usuario")]
        [Description("Usuario del Postgres de migraciones (tiene que poder crear y borrar bases).")]
        public string Usuario { get; set; } = "modelo";

        [DisplayAttribute(Name = "Postgres de migraciones: clave")]
        [Description("(sensible) Clave del usuario del Postgres de migraciones. Sin clave, la migración de motor no arranca.")]
        public string Clave { get; set; } = "";
    }

    /// <summary>
    /// El stack dedicado de demos (API, Firebird y front de demos aparte). Cuando esta API tiene
    /// montada la carpeta de las bases del stack (/var/lib/firebird/data), las demos se crean ahí
    /// en vez de en el servidor principal.
    /// </summary>
    public class PlaygroundStackConfig
    {
        /// <summary>
        /// The defaults assume the Docker internal network: host firebird on the container's port
        /// 3050, not the published port.
        /// </summary>
        [DisplayAttribute(Name = "Firebird de demos: servidor")]
        [Description("Servidor del Firebird de demos visto desde esta API (red interna de Docker).")]
        public string Servidor { get; set; } = "firebird";

        [DisplayAttribute(Name = "Firebird de demos: puerto")]
        [Description("Puerto del Firebird de demos dentro de la red interna (el del contenedor, no el publicado).")]
        public int Puerto { get; set; } = 3050;

        [DisplayAttribute(Name = "Firebird de demos: usuario")]
        [Description("Usuario del Firebird de demos.")]
        public string Usuario { get; set; } = "SYSDBA";

        /// <summary>
        /// Without this password, demos are not created on the stack.
        /// </summary>
        [DisplayAttribute(Name = "Firebird de demos: clave")]
        [Description("(sensible) Clave del usuario del Firebird de demos. Sin clave, el Playground no crea demos en el stack.")]
        public string Clave { get; set; } = "";

        /// <summary>
        /// The internal address where the session that opens each demo is requested.
        /// </summary>
        [DisplayAttribute(Name = "API de demos (red interna)")]
        [Description("Dirección de la API de demos vista desde esta API (red interna de Docker). Ahí se pide la sesión con la que se abre cada demo.")]
        public string UrlApi { get; set; } = "http://demos-api:5000";

        /// <summary>
        /// Empty by default. VitrinaConfig.UrlPortal falls back to this value when its own value is
        /// empty.
        /// </summary>
        [DisplayAttribute(Name = "Portal de demos")]
        [Description("Portal donde se muestran las demos (pantalla completa, vista embebida y el link para el prospecto).")]
        public string UrlFront { get; set; } = "";
    }

}
