using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Los grupos de herramientas de Sabio.Selrovik, que el asistente carga a pedido. La descripción
/// es la entrada que el asistente ve en su menú: con qué palabras o situaciones se dispara.
/// </summary>
public static class GruposDeTools
{
    /// <summary>
    /// Agenda del usuario: recordatorios, personas, eventos, tareas, notas. Se cargan cuando el
    /// pedido suena a eso ("recordame", "agendame", "reunión con…", "¿qué tengo hoy?", "pasalo al
    /// viernes", "ya lo hice", "¿cuándo nos juntamos?", "preparame la reunión").
    /// </summary>
    public static readonly ToolGroup Agenda = new(
        "agenda",
        "Agenda del usuario. Cargala para \"recordame\", \"agendame\", \"reunión / llamada con…\", \"¿qué tengo\r\nhoy / esta semana?\", \"pasalo al viernes\", \"ya lo hice\", \"¿cuándo nos juntamos?\", \"preparame la\r\nreunión con…\", tareas que salen de una reunión, \"acordate que… / de ahora en más…\". Graba de verdad: la\r\ntarjeta trae Editar y Deshacer; lo que sale a otras personas lo confirma el usuario. Lo que corre solo\r\n(automatizaciones, encargos, vigías) es del grupo automatizaciones.");

    /// <summary>
    /// Lo que corre solo: automatizaciones (los encargos), envíos por mail y vigías; también ver,
    /// pausar, correr o cambiar las que ya hay.
    /// </summary>
    public static readonly ToolGroup Automatizaciones = new(
        "automatizaciones",
        "Lo que corre solo. Cargala para encargos que Selrovik trabaja solo (\"todos los lunes revisá la cobranza y dejame\r\nlos mails listos\", \"cada día a las 18 cargá las facturas que llegaron\"), lo que sale solo por mail (\"todos los\r\nlunes mandame las ventas\", \"el 1 de cada mes mandale a cada cliente su resumen de cuenta\") y los vigías\r\n(\"avisame cuando un cliente pase el límite / quede stock bajo / un comprobante quede sin CAE\"); también para\r\nver, pausar, correr o cambiar las que ya tiene.");

    /// <summary>
    /// Correo del usuario en Microsoft 365 (Outlook) y Gmail: buscar, leer, redactar, archivar.
    /// </summary>
    public static readonly ToolGroup Mail = new(
        "mail",
        "Mail del usuario (las cuentas de Microsoft 365 / Outlook y de Gmail que conectó en la Agenda, en cualquier\r\ncarpeta: también el no deseado y las suyas). Cargala para \"¿tengo algo en el mail?\", \"¿qué me mandó el\r\ncontador?\", \"¿me contestó Juan?\", \"buscame el mail de…\", \"leeme / resumime el mail de…\", \"¿qué dice el PDF\r\nque me mandaron?\", \"cargá la factura que llegó por mail\", \"archivá / marcá leídos…\", \"respondele que sí\",\r\n\"reenviáselo a…\", \"mandale un mail a…\", \"mandale el Excel a…\". Busca, lee (también lo que dicen los\r\nadjuntos) y ordena; un mail para mandar lo prepara en una tarjeta que el usuario retoca y manda con su clic\r\n(Selrovik nunca lo manda solo).");

    /// <summary>
    /// Comprobantes ya emitidos: buscarlos, ver sus renglones y de dónde vienen, y los códigos y
    /// talonarios para filtrar.
    /// </summary>
    public static readonly ToolGroup Comprobantes = new(
        "comprobantes",
        "Comprobantes ya emitidos (facturas, remitos, pedidos, cobros, pagos, notas de crédito): buscarlos\r\npor cliente, fecha, número o importe, ver sus renglones, de qué pedido o remito vienen y en qué\r\nse convirtieron, y los códigos y talonarios para filtrar. Cargala antes de usar sql_readonly para\r\neso: devuelve el enlace para abrir cada uno.");

    /// <summary>
    /// Borradores de compra armados en la charla y órdenes de compra. No relee los papeles.
    /// </summary>
    public static readonly ToolGroup Compras = new(
        "compras",
        "Borradores de facturas y remitos de compra que ya armaste en la charla, y órdenes de compra. Cargala para\r\n\"¿por qué difiere de la orden de compra?\", \"¿qué alícuota / precio tomó?\", \"¿a qué remito fue?\", \"revisá el\r\nborrador de…\", \"abrí la OC 4342\", \"¿qué se entregó / facturó de esa orden?\". No relee los papeles.");

    /// <summary>
    /// Cargas y cambios en cantidad: importaciones que la empresa ya tiene, cambios de precios,
    /// IVA o rubros, altas de artículos, y las versiones de esas acciones para verlas o deshacerlas.
    /// </summary>
    public static readonly ToolGroup CargasMasivas = new(
        "cargas_masivas",
        "Cargas y cambios en cantidad. Cargala para \"importá este Excel / CSV / TXT\" con una importación que la empresa\r\nya tiene, \"subí 10 % los precios / costos del rubro…\", \"cambiá el IVA / subrubro / marca de…\", \"ocultá de la\r\nweb los…\", \"dá de alta estos artículos\", \"actualizá los artículos de esta planilla\". Muestra antes y graba\r\ncon el sí. También las versiones de esas acciones: \"¿qué cambió la importación de ayer?\", \"deshacé el cambio\r\nde precios de RALUX\", \"volvé atrás lo que hiciste\".");

    /// <summary>
    /// Planillas y documentos para bajar: Excel, CSV y TXT con datos de la base, Word y PDF, y
    /// cambios a una planilla que ya está en la charla.
    /// </summary>
    public static readonly ToolGroup Archivos = new(
        "archivos",
        "Archivos para bajar y planillas para seguir trabajando. Cargala para \"pasámelo a Excel\", \"armame un CSV / TXT\r\ncon…\", \"exportame el listado de…\", \"necesito el padrón / la planilla de…\", y para \"armame un Word / PDF\", \"un\r\ninforme con esto\", \"pasalo a un documento\", \"una carta / propuesta / presupuesto para mandar\": Excel, CSV y TXT\r\ncon datos de la base; Word y PDF con títulos, tablas, cifras y gráficos. También para cambiar una planilla que ya\r\nestá en la charla, la que armaste o la que adjuntó el usuario: \"sacá la columna…\", \"dejá sólo…\", \"ordenalo\r\npor…\", \"agregá una columna…\", \"corregí esta planilla que te mando\". Deja el link para bajarlo y se ve en pantalla.");

    /// <summary>
    /// Los tableros del ERP: leer el que el usuario esté mirando o armar y cambiar los TABLERO-nn
    /// (gráficos, filtros, páginas). Para diseñar, antes se carga la skill tableros.
    /// </summary>
    public static readonly ToolGroup Tableros = new(
        "tableros",
        "Tableros (dashboards del ERP, TABLERO-nn). Cargala para \"¿cómo vienen las ventas en el tablero…?\", \"¿qué dice\r\nel tablero de cobranzas?\", \"¿qué tableros hay?\", \"¿por qué bajó tal KPI?\" (los números salen de la última\r\nlectura del tablero, con la seguridad de quien pregunta) y, con el oficio de tableros, para \"armame un tablero\r\nde…\", \"agregale un gráfico / un filtro / una página\", \"pasalo al inicio\", \"publicalo\". Para diseñar cargá\r\nantes la skill `tableros`.");

    /// <summary>
    /// Diagnóstico técnico: mensajes de error, CAE, numeración, logs, y tickets de soporte o de mejora.
    /// </summary>
    public static readonly ToolGroup Diagnostico = new(
        "diagnostico",
        "Diagnóstico técnico. Cargala para \"me sale este error…\", \"¿qué significa este mensaje?\", un texto de error pegado,\r\n\"¿por qué no sacó CAE / quedó sin CAE?\", \"se saltó / repitió la numeración\", \"¿qué pasó en el log / quién lo\r\nhizo?\", \"fijate en los logs\" y para dejar un ticket de soporte o de mejora (\"abrí un ticket\", \"que lo vea\r\nsoporte\").");

    /// <summary>
    /// La API del ERP: leer lo que el portal calcula y los catálogos ABM sencillos (zonas, marcas, conceptos,
    /// condiciones de pago, vendedores).
    /// </summary>
    public static readonly ToolGroup ApiErp = new(
        "api_erp",
        "La API del ERP. Cargala para leer un dato tal como lo calcula el portal (saldos, precios, stock, listados\r\ncon su lógica) cuando no hay una herramienta propia, y para dar de alta o cambiar registros de tablas\r\nsencillas (zonas, marcas, conceptos, condiciones de pago, vendedores…) con el ABM genérico.");

    /// <summary>
    /// La tienda online en Tiendanube: pedidos, cobro, despacho y publicaciones sin salir de la charla.
    /// </summary>
    public static readonly ToolGroup Tiendanube = new(
        "tiendanube",
        "La tienda online de Tiendanube de la empresa. Cargala para \"¿qué pedidos entraron hoy?\", \"¿cuánto vendí en la\r\ntienda?\", \"facturá los pedidos pagados\", \"despachá el pedido 104 con el seguimiento…\", \"¿qué publicaciones tienen\r\nproblemas?\", \"ocultá / publicá tal producto\", \"armá un cupón del 10 %\", \"recuperá ese carrito\", \"mandale un link de\r\npago a…\", \"cambiá la página de envíos / el mail de confirmación\". Muestra antes y graba con el sí.");

    /// <summary>
    /// Las publicaciones de Mercado Libre de la empresa: leerlas, optimizarlas y publicar.
    /// Antes de escribir, se carga la skill mercadolibre.
    /// </summary>
    public static readonly ToolGroup MercadoLibre = new(
        "mercadolibre",
        "Las publicaciones de Mercado Libre de la empresa. Cargala para \"mejorá el título / la descripción de…\", \"completá\r\nlos atributos que faltan\", \"¿en qué categoría va…?\", \"¿por qué tiene calidad baja?\", \"publicá estos artículos\",\r\n\"armá la publicación de…\", \"revisá las publicaciones de tal marca\". Antes de escribir, cargá la skill\r\n`mercadolibre`. Muestra antes y graba con el sí.");

    /// <summary>
    /// La ayuda pública de MelvaZa (/docs): novedades, guías, preguntas frecuentes, capturas y
    /// videos. Antes de escribir, se carga la skill docs.
    /// </summary>
    public static readonly ToolGroup Docs = new(
        "docs",
        "La ayuda pública de MelvaZa (/docs). Cargala para \"armá las novedades de la semana\", \"escribí una guía de…\",\r\n\"sumá una pregunta frecuente\", \"cambiá / corregí / reescribí la entrada…\", \"agregale una captura / un video\",\r\n\"publicala / programala / archivala\", \"¿qué hay publicado sobre…?\". Antes de escribir, cargá la skill `docs`\r\n(estilo, formato y bloques).");

    /// <summary>
    /// Configuración del servidor desde la charla: qué servidores hay, qué tiene prendido una
    /// empresa, cargar conexiones y claves, dar de alta una empresa en un servidor, deshacer
    /// cambios. Antes de cambiar algo, se carga la skill servidores.
    /// </summary>
    public static readonly ToolGroup Servidores = new(
        "servidores",
        "La Configuración del servidor, de la central y de los servidores de los clientes. Cargala para \"¿qué servidores\r\nhay / en qué versión o canal está el de…?\", \"¿qué tiene configurado / prendido tal empresa?\", \"prendele el\r\nPlanner / la Agenda / Selrovik a…\", \"cargale la conexión / la clave a…\", \"dá de alta la empresa … en el servidor\r\nde…\", \"¿quién cambió… / deshacé ese cambio\", \"configurame la base de…\". Antes de cambiar algo, cargá la skill\r\n`servidores`.");

    /// <summary>
    /// Leer la web desde el servidor de Sabio, también cuando la lectura web propia no llega a un
    /// sitio, y los videos de YouTube con su transcripción.
    /// </summary>
    public static readonly ToolGroup Web = new(
        "web",
        "Leer la web desde el servidor de Sabio. Cargala para \"leé / analizá / pasá a limpio esta página o este sitio\",\r\n\"traete la doc vieja\", \"mirá qué dice la web de…\", cuando la lectura web propia dice que un sitio no es accesible,\r\ny para YouTube: \"¿qué videos tenemos de…?\", \"buscá en nuestro canal\", \"¿qué dice el video…?\", \"pasame la\r\ntranscripción\", \"enlazá el video en la guía\".");
}
