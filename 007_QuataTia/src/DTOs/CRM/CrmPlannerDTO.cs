using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

/// <summary>
/// Lo que ayuda a llevar una tarea: cuánto falta de los pasos, cuánta charla
/// tiene y qué se movió, sin abrirla.
/// </summary>
public class CrmPlannerResumenDTO
{
    public int ChecklistHechos { get; set; }
    public int ChecklistTotal { get; set; }
    public int Comentarios { get; set; }
    /// <summary>Lo que cuelga de la tarea: capturas, archivos y los del mail desde el que nació.</summary>
    public int Adjuntos { get; set; }
    public DateTime? UltimaNovedad { get; set; }
    public List<string> Etiquetas { get; set; } = [];
    /// <summary>
    /// Defaults to medium (3) when nothing is set.
    /// </summary>
    public int Prioridad { get; set; } = CrmPlanner.PrioridadMedia;
}

/// <summary>Una etiqueta del tablero.</summary>
public class CrmPlannerEtiquetaDTO
{
    public string Id { get; set; } = string.Empty;
    public string    Nombre { get; set; } = string.Empty;
    public string    Color  { get; set; } = "#6b7280";
}

/// <summary>
/// La configuración que cambia de una instalación a otra: qué es un cliente, los tipos,
/// las relaciones y las etapas. Se recibe al abrir el tablero.
/// </summary>
public class CrmPlannerConfigDTO
{
    /// <summary>
    /// Each new config gets its own fresh copy of the default labels, because the method builds a
    /// new list on every call.
    /// </summary>
    public List<CrmPlannerEtiquetaDTO> Etiquetas { get; set; } = CrmPlanner.EtiquetasPorDefecto();
    /// <summary>Quién lidera cada cuenta en cada relación.</summary>
    public List<CrmPlannerLiderDTO> Lideres { get; set; } = [];
    public List<CrmPlannerEtapaDTO> Etapas { get; set; } = [];
    public List<CrmPlannerOrdenTipoDTO> Ordenes { get; set; } = [];
}

/// <summary>
/// A quién muestra Planner: la etapa y la forma en la que se cierra cuando se completa
/// una tarea ahí. Viene de la configuración del CRM.
/// </summary>
public class CrmPlannerEtapaDTO
{
    public int Numero { get; set; }
    public int? Tipo { get; set; }
    public int? Momento { get; set; }
    public string? Color { get; set; }
}

/// <summary>Una relación: cuál es la primera y cuál el cierre. Las del medio van solas.</summary>
public class CrmPlannerOrdenTipoDTO
{
    public int Tipo { get; set; }
    public List<int> Etapas { get; set; } = [];
}

/// <summary>Las etapas editadas en Planner: crear, cambiar color, ordenar, borrar.</summary>
public class CrmPlannerEtapasGuardarDTO
{
    public List<CrmPlannerEtapaEdicionDTO> Etapas { get; set; } = [];
    public List<CrmPlannerEtapaBorradaDTO> Borradas { get; set; } = [];
}

public class CrmPlannerEtapaEdicionDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>1 llega, 2 cierra con éxito, 3 cierra sin éxito.</summary>
    public int Momento { get; set; } = 1;
    public string? Color { get; set; }
}

public class CrmPlannerEtapaBorradaDTO
{
    public int Numero { get; set; }
    /// <summary>Etapa a la que se mueven las oportunidades que estaban ahí, si hay.</summary>
    public int MoverA { get; set; }
}

/// <summary>Quién lidera las cuentas en un tipo de relación.</summary>
public class CrmPlannerLiderDTO
{
    public int Cuenta { get; set; }
    public int Tipo { get; set; }
    public int Usuario { get; set; }
    public string Nombre { get; set; } = string.Empty;
}

public class CrmPlannerAsignarLiderDTO
{
    public int Cuenta { get; set; }
    public int Tipo { get; set; }
    /// <summary>0 lo saca.</summary>
    public int Usuario { get; set; }
}

/// <summary>Lo que el usuario puede hacer en Planner, según sus permisos.</summary>
public class CrmPlannerPermisosDTO
{
    /// <summary>Ver y completar tareas.</summary>
    public bool Usar { get; set; }
    /// <summary>Ver las tareas de otros, mover y redirigir: funciones de responsable.</summary>
    public bool Dirigir { get; set; }
    /// <summary>Crear tareas a mano.</summary>
    public bool Crear { get; set; }
    /// <summary>Editar y borrar.</summary>
    public bool Modificar { get; set; }
    public int Usuario { get; set; }

    /// <summary>
    /// Si puede usar las grabaciones, y qué tan grandes acepta cada reunión. Topan la
    /// de la instalación: quien puede grabar sólo elige hasta dónde llega, no más.
    /// </summary>
    public bool Grabaciones { get; set; }
    public long TopeGrabacion { get; set; }
    /// <summary>
    /// Para qué cuenta trabaja Planner cada quien: lo que cae en su cola y lo que admite es
    /// el de ésta.
    /// </summary>
    public int Responsable { get; set; }

    public int AltoGrabacion { get; set; }
    public bool Transcribir { get; set; }
    public bool Analizar { get; set; }
}

/// <summary>
/// Lo que hay planeado sobre una cuenta y cuándo se movió por última vez: el que mira la
/// ficha ve si hay algo encaminado antes de volver a preguntar.
/// </summary>
public class CrmPlannerPlanDTO
{
    public int Cuenta { get; set; }
    public string CuentaNombre { get; set; } = string.Empty;
    /// <summary>Lo que todavía no se cerró, completo o cancelado.</summary>
    public int Abiertas { get; set; }
    public int Completadas { get; set; }
    public int Vencidas { get; set; }
    public DateTime? UltimaAlta { get; set; }
    /// <summary>En qué se mueven esas tareas abiertas: "Presupuesto", "Soporte".</summary>
    public List<string> Tipos { get; set; } = [];
    /// <summary>Quiénes las tienen.</summary>
    public List<string> Responsables { get; set; } = [];
}

public class CrmPlannerTextoDTO
{
    public string Texto { get; set; } = string.Empty;
}

/// <summary>Etiquetas y prioridad juntas: cambian en la misma pantalla y el guardado es uno.</summary>
public class CrmPlannerMarcasDTO
{
    public List<string> Etiquetas { get; set; } = [];
    public int Prioridad { get; set; } = CrmPlanner.PrioridadMedia;
}

/// <summary>Qué eventos hay en la cuenta y en cuál se ancla el escrito.</summary>
public class CrmPlannerEventoDTO
{
    public int Numero { get; set; }
    public string? Autor { get; set; }
    public int Usuario { get; set; }
}

/// <summary>Las tareas sin terminar que pasaron su vencimiento: las cierra el repaso de la noche.</summary>
public class CrmPlannerCerrarVencidasDTO
{
    /// <summary>Fecha de corte (solo la parte de fecha se usa).</summary>
    public DateTime Antes { get; set; }
    public int? Cuenta { get; set; }
    public int? Tipo { get; set; }
    /// <summary>Completar o cancelar. Las de etapa de cancelación quedan afuera.</summary>
    public string? Resultado { get; set; }
}

/// <summary>Utilidades de Planner que interesa compartir con el resto del CRM.</summary>
public static class CrmPlanner
{
    /// <summary>
    /// Las tareas de Planner se guardan igual que cualquier documento, pero con un
    /// contenido que reconoce este prefijo.
    /// </summary>
    public const string PrefijoDocumento = "planner:";

    /// <summary>
    /// Priorities run 1 urgent, 2 important, 3 medium and 4 low, as named in NombrePrioridad.
    /// </summary>
    public const int PrioridadMedia = 3;

    public static string Titulo(string? problema)
    {
        // Only the first non-blank line after trimming counts, so leading blank lines or
        // indentation never become the title; null or all-blank input gives an empty string.
        return (problema ?? string.Empty)
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;
    }

    public static string Descripcion(string? problema)
    {
        // CRLF is normalised first so a Windows line break doesn't leave a stray '\r' on the title
        // line; a text with no line break has no description and returns empty.
        var texto = (problema ?? string.Empty).Replace("\r\n", "\n").Trim();
        var salto = texto.IndexOf('\n');
        return salto < 0 ? string.Empty : texto[(salto + 1)..].Trim();
    }

    /// <summary>
    /// El título son las tarjetas del tablero y las filas de la tabla y se ven de un
    /// vistazo: si no fuera corto, pisaría la descripción en las dos vistas.
    /// </summary>
    public const int LargoTitulo = 140;

    public static string Unir(string? titulo, string? descripcion)
    {
        // Line breaks inside the title are collapsed into single spaces, so a pasted multi-line
        // title can't spill into the description when it is split again by Titulo and Descripcion.
        var linea = string.Join(' ', (titulo ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        if (linea.Length > LargoTitulo)
        {
            // The cut happens after joining and before trimming, so a title of 150 characters
            // keeps the first 140 and then loses any trailing space, possibly ending shorter than
            // 140.
            linea = linea[..LargoTitulo].TrimEnd();
        }

        var desc = (descripcion ?? string.Empty).Trim();
        // An empty description returns only the line with no trailing newline, and an empty title
        // returns the description alone, so Titulo will then read the description's first line as
        // the title.
        return desc.Length == 0 ? linea : linea.Length == 0 ? desc : $"{linea}\n{desc}";
    }

    public static string NombrePrioridad(int prioridad)
    {
        // Anything outside 1, 2 and 4, including 3, 0 or negative values, shows as "Media",
        // matching PrioridadMedia as the default.
        return prioridad switch
        {
            1 => "Urgente",
            2 => "Importante",
            4 => "Baja",
            _ => "Media",
        };
    }

    /// <summary>
    /// Las etiquetas son del tablero, no de la oportunidad: lo que significan cambia de
    /// un área a otra. Estas son las que trae de entrada.
    /// </summary>
    public static List<CrmPlannerEtiquetaDTO> EtiquetasPorDefecto() =>
    [
        new CrmPlannerEtiquetaDTO { Id = "rojo", Nombre = "Bloqueado", Color = "#e5484d" },
        new CrmPlannerEtiquetaDTO { Id = "naranja", Nombre = "Cliente", Color = "#f76b15" },
        new CrmPlannerEtiquetaDTO { Id = "amarillo", Nombre = "Esperando", Color = "#e2a336" },
        new CrmPlannerEtiquetaDTO { Id = "verde", Nombre = "Capacitación", Color = "#30a46c" },
        new CrmPlannerEtiquetaDTO { Id = "azul", Nombre = "Desarrollo", Color = "#3e63dd" },
        new CrmPlannerEtiquetaDTO { Id = "violeta", Nombre = "Migración", Color = "#8e4ec6" },
    ];
}

/// <summary>
/// Los eventos con grabación: lo que hace falta para validar lo que mandan y lo que
/// tiene que saber el navegador sobre las partes.
/// </summary>
public static class CrmGrabaciones
{
    /// <summary>
    /// Más que esto y se da por muerto. Que la conexión se caiga a mitad de una subida
    /// es lo normal, y el archivo quedaba apartado del evento donde no lo veía nadie.
    /// </summary>
    public static readonly TimeSpan Trabado = TimeSpan.FromMinutes(30);

    /// <summary>Sin fecha de arranque, o con más de <see cref="Trabado"/> desde entonces.</summary>
    public static bool EstaTrabado(DateTime? desde) => !desde.HasValue || DateTime.Now - desde.Value > Trabado;

    /// <summary>
    /// Cada parte viaja en su propio pedido. IIS no acepta uno más grande que 30
    /// megas aunque el backend lo deje, y repartirlo evita también que un corte por
    /// red obligue a empezar de nuevo.
    /// </summary>
    public const int TamanoParte = 8 * 1024 * 1024;

    /// <summary>
    /// Built on every call from both lists plus the generic video and audio wildcards, for use as a
    /// file-picker accept filter.
    /// </summary>
    public static string Accept => string.Join(",", Videos.Concat(Audios).Append("video/*").Append("audio/*"));

    public static readonly string[] Videos = { ".mp4", ".m4v", ".mov", ".webm", ".mkv", ".avi" };
    public static readonly string[] Audios = { ".mp3", ".m4a", ".wav", ".ogg", ".oga", ".opus", ".aac", ".flac", ".weba" };

    public static bool Acepta(string? nombre)
    {
        var ext = Extension(nombre);
        // The comparison is exact against lowercase entries; Extension lowercases and trims the
        // name, so "CLIP.MP4 " is accepted.
        return Videos.Contains(ext) || Audios.Contains(ext);
    }

    /// <summary>
    /// El audio no se comprime: no hay nada que quitarle. Viaja como está.
    /// </summary>
    public static bool EsAudio(string? nombre) => Audios.Contains(Extension(nombre));

    /// <summary>
    /// Pasos del transcriptor manual: cada cuánto aparece la marca de tiempo. Como el
    /// audio se corta en trozos de tres minutos para mandárselo a la IA sin que se pase
    /// del largo que acepta de un pedido, la marca sale de los segundos del archivo
    /// completo y no del trozo: dos minutos después del arranque de la parte dos es el
    /// minuto seis, no el dos.
    /// </summary>
    public const int TrozoAudio = 180;

    /// <summary>
    /// Lo que está esperando en el backend el sacador de texto y el redactor de
    /// resúmenes, contado por archivo y no por evento: un evento puede traer un video
    /// y el audio que le sacó, y el repaso de grabaciones trabadas para los dos.
    /// </summary>
    public const int SinTranscripcion = 0;
    /// <summary>
    /// These states are kept per file, not per event, so a video and the audio taken from it move
    /// through them separately.
    /// </summary>
    public const int Transcribiendo = 1;
    public const int Transcripta = 2;
    public const int TranscripcionFallida = 3;

    /// <summary>
    /// Analysis states are kept apart from transcription states, and they use the same 0 to 3
    /// scheme.
    /// </summary>
    public const int SinAnalisis = 0;
    public const int Analizando = 1;
    public const int Analizada = 2;
    public const int AnalisisFallido = 3;

    /// <summary>
    /// Las reuniones que nadie grabó. Esta es la más cara de las cuatro propuestas y
    /// no deja rastro de origen más que el del lote: por eso se guarda qué archivo y
    /// qué segundo la llevaron a crearlas.
    /// </summary>
    public const string PropuestaNueva = "nueva";
    public const string PropuestaEtapa = "etapa";
    public const string PropuestaVencimiento = "vencimiento";
    public const string PropuestaResponsable = "responsable";

    /// <summary>
    /// The pending count in CrmPlannerGrabacionDTO.PropuestasPendientes refers to state 0.
    /// </summary>
    public const int PropuestaPendiente = 0;
    public const int PropuestaAplicada = 1;
    public const int PropuestaDescartada = 2;

    /// <summary>
    /// Los megas en cabecera, en la marca y en la validación: una misma cuenta en tres
    /// criterios distintos es lo que hacía que la cabecera dijera "1,650 quedaban" y la
    /// marca "1 MB / 25 MB", que no coincide con nada.
    /// </summary>
    public static string Tamano(long bytes)
    {
        const double mega = 1024.0 * 1024.0;
        const double giga = 1024.0 * 1024.0 * 1024.0;
        if (bytes >= giga)
        {
            // Gigabytes keep one optional decimal: 1.5 GiB shows as "1.5 GB" and exactly 2 GiB as
            // "2 GB".
            return $"{bytes / giga:0.#} GB";
        }

        if (bytes >= mega)
        {
            // Megabytes are rounded with no decimals, so 1.6 MiB shows as "2 MB".
            return $"{bytes / mega:0} MB";
        }

        // Below one megabyte the division is integer and floored at 1, so 0 or 500 bytes still
        // show "1 KB" and never "0 KB".
        return $"{Math.Max(1L, bytes / 1024)} KB";
    }

    /// <summary>
    /// El tamaño máximo de un audio.
    /// </summary>
    public const int TopeAudio = 24 * 1024 * 1024;

    /// <summary>
    /// Ceiling division: 20 MiB with 8 MiB parts gives 3 parts, and 0 bytes gives 0. The sum is
    /// long so it doesn't overflow on large files.
    /// </summary>
    public static int Partes(long bytes) => (int)((bytes + TamanoParte - 1) / TamanoParte);

    /// <summary>
    /// La última parte es la que queda: la cuenta va con vuelta, o el archivo se fragmenta
    /// de más y se concatena con el final pegado al anterior.
    /// </summary>
    public static int LargoParte(long bytes, int indice) => (int)Math.Min(TamanoParte, bytes - (long)indice * TamanoParte);

    /// <summary>
    /// La marca que se escribe: HH:MM:SS a partir de la h, que es lo que va en el
    /// bloqueador y en el desplegable de capítulos. Con sólo los segundos un evento
    /// de dos horas pone "7195" y no se lee.
    /// </summary>
    public static string Marca(int segundos)
    {
        // Under an hour it is MM:SS (125 → "02:05"); from an hour up the hours are not padded
        // (7195 → "1:59:55").
        return segundos < 3600
            ? $"{segundos / 60:00}:{segundos % 60:00}"
            : $"{segundos / 3600}:{(segundos % 3600) / 60:00}:{segundos % 60:00}";
    }

    /// <summary>
    /// La duración que se ve en el evento, el tablero y el detalle.
    /// </summary>
    public static string Duracion(int segundos)
    {
        // Zero or a negative duration shows nothing rather than "0 s".
        if (segundos <= 0)
        {
            return string.Empty;
        }

        if (segundos < 60)
        {
            return $"{segundos} s";
        }

        // Minutes are floored: 119 s shows "1 min", and 3725 s shows "1 h 02 min".
        return segundos < 3600
            ? $"{segundos / 60} min"
            : $"{segundos / 3600} h {(segundos % 3600) / 60:00} min";
    }

    private static string Extension(string? nombre)
    {
        var limpio = nombre ?? string.Empty;
        var punto = limpio.LastIndexOf('.');
        // Only the last dot counts, so "a.b.mp4" gives ".mp4"; a name without a dot gives empty,
        // which no list contains.
        return punto < 0 ? string.Empty : limpio[punto..].Trim().ToLowerInvariant();
    }
}

/// <summary>Qué queda de un archivo una vez que ya está adentro del CRM.</summary>
public class CrmPlannerGrabacionDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string? Tipo { get; set; }
    public int Duracion { get; set; }
    /// <summary>Nulo cuando el archivo se sumó a una tarea ya hecha.</summary>
    public int? Evento { get; set; }
    public string? EventoTitulo { get; set; }
    public int Usuario { get; set; }
    public string Autor { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }

    /// <summary>Con el archivo del comprimidor: el navegador reintenta traerlo en lo que termina.</summary>
    public bool Optimizando { get; set; }

    /// <summary>
    /// El tamaño antes de comprimirlo, para que la fila del evento diga cuánto ganó.
    /// En cero cuando no se comprimió (era audio, o falló): el navegador no lo muestra.
    /// </summary>
    public long BytesOriginal { get; set; }

    public int Transcripcion { get; set; }
    public string? TranscripcionError { get; set; }
    public DateTime? TranscripcionDesde { get; set; }

    /// <summary>
    /// Lo marcó el literal de transcribir al crear la actividad. Más arriba que el
    /// permiso: quien marcó quiere ese texto y terminará viéndolo.
    /// </summary>
    public bool ParaTranscribir { get; set; }

    public int Analisis { get; set; }
    public string? AnalisisError { get; set; }
    public DateTime? AnalisisDesde { get; set; }
    public int PropuestasPendientes { get; set; }
}

/// <summary>En qué está el análisis de una grabación (<see cref="CrmPlannerGrabacionDTO.Analisis"/>; 0 sin analizar).</summary>
public static class CrmPlannerAnalisisDTO
{
    public const int Analizando = 1;
    public const int Propuesto = 2;
    public const int Fallo = 3;
}

/// <summary>Qué dijo la grabación trozo a trozo, con la marca de cada minuto.</summary>
public class CrmGrabacionTranscripcionDTO
{
    public string Modelo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public List<CrmGrabacionSegmentoDTO> Segmentos { get; set; } = [];
}

public class CrmGrabacionSegmentoDTO
{
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public string Texto { get; set; } = string.Empty;
}

/// <summary>
/// Lo que la IA leyó de cada grabación cuyo texto todavía no existía al terminar de
/// subirla, en orden: las conclusiones, las propuestas sobre las tareas que ya había
/// y las reuniones que nadie apuntó.
/// </summary>
public class CrmGrabacionAnalisisDTO
{
    public string Modelo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Resumen { get; set; } = string.Empty;
    /// <summary>
    /// Si no se publicó, el que resolvió este lote se queda con la vista previa.
    /// </summary>
    public bool ResumenComentado { get; set; }
    public List<string> Decisiones { get; set; } = [];
    public List<string> Pendientes { get; set; } = [];
    public List<CrmGrabacionPropuestaDTO> Propuestas { get; set; } = [];
    public List<CrmGrabacionMencionDTO> Menciones { get; set; } = [];
}

/// <summary>
/// Una cosa de la reunión que toca una tarea del CRM y que nadie asentó en el
/// comentario del resumen. Existe para que lo que dijo la grabación no se pierda
/// por el camino: las propuestas se dejan o se descartan, las menciones no, son
/// lectura.
/// </summary>
public class CrmGrabacionMencionDTO
{
    public int Tarea { get; set; }
    public string? TareaTitulo { get; set; }
    public int Segundo { get; set; }
    public string Texto { get; set; } = string.Empty;
    /// <summary>Se publica en el mismo hilo de eventos que el resumen de la grabación.</summary>
    public bool Comentada { get; set; }
}

/// <summary>
/// Una cosa que la transcripción dice y que la IA trajo para asentar en el CRM.
/// Se muestra para que quien resolvió el lote vea qué se aplicó y qué sólo se
/// anotó en el hilo: las reuniones se aplican de entrada cuando la fecha está
/// clara y rascando atribuyen salidas a quien no estaba, así que la ventana de
/// cinco minutos para corregirlas queda abierta y el camino normal es totalmente
/// manual, no ese.
/// </summary>
public class CrmGrabacionPropuestaDTO
{
    /// <summary>El tipo de la propuesta que crea una tarea (las otras cambian la etapa, el vencimiento o el responsable de una).</summary>
    public const string Nueva = "nueva";
    /// <summary>El estado de la propuesta que nadie aprobó ni descartó todavía.</summary>
    public const int Pendiente = 0;
    public string Id { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    /// <summary>0 si la grabación no nombró a nadie claramente.</summary>
    public int Tarea { get; set; }
    public string? TareaTitulo { get; set; }
    /// <summary>
    /// Con "nueva" no hay tarea todavía y el título dice de qué va. Con las demás
    /// el lote las manda como venían guardadas y el resolutor se muestra éste.
    /// </summary>
    public string? Titulo { get; set; }
    public string? Descripcion { get; set; }
    public int Responsable { get; set; }
    public string? ResponsableNombre { get; set; }
    public DateTime? Vencimiento { get; set; }
    public int Etapa { get; set; }
    public string? EtapaNombre { get; set; }
    public int Segundo { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public int Estado { get; set; }
    public string? ResueltaPor { get; set; }
    /// <summary>Nulo cuando el lote se sabía no aplicable (no había empresa, no había tarea).</summary>
    public int? TareaCreada { get; set; }
}

/// <summary>
/// Lo que pide un lote: el límite de la reunión que se empieza y los megas de cada
/// parte para decidir, según lo que queda del topador, cuáles se mandan. Sin eso el
/// archivo entero llega a disco y la cuota de la instalación se decide recién después.
/// </summary>
public class CrmGrabacionSubidaPedidoDTO
{
    public int Tarea { get; set; }
    public int? Evento { get; set; }
    public string? EventoTitulo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string? Tipo { get; set; }
    public long Modificado { get; set; }
    public int Duracion { get; set; }
    public bool Comprimida { get; set; }
    public long BytesOriginal { get; set; }
}

/// <summary>Id del lote, cantidad de partes, y cuáles ya están guardados para saltearse.</summary>
public class CrmGrabacionSubidaDTO
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// De quién son las partes en disco. Un lote cambia de indices según lo que la cuota
    /// de cada quien considera manda: si ya se mandó parte de uno y el registro se perdió,
    /// las que sigan siendo de la misma generación se saltean y las que pasaron a ser
    /// otras se mandan de nuevo en vez de irse juntas al ensamblado.
    /// </summary>
    public string Generacion { get; set; } = string.Empty;
    public int Partes { get; set; }
    /// <summary>
    /// These part indices are skipped when an upload resumes; they are only valid alongside the
    /// same Generacion.
    /// </summary>
    public List<int> Recibidas { get; set; } = [];
}

public class CrmGrabacionUrlDTO
{
    public string Url { get; set; } = string.Empty;
}
