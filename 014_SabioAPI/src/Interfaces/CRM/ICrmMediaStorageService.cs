using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Per-tenant storage keyed by alias and detail number. It holds media files, transcripts, WhatsApp
/// quotes and edits, ticket openings, message-id indexes, pending media for messages that have no
/// ticket yet, and delivery states. Read methods signal missing data with null or a missing
/// dictionary key. Pending media is saved under idMensaje and taken back with TomarMediaPendiente
/// by any of its ids. PurgarMediaPendiente deletes it once it is older than the given age. Indexes
/// written by RegistrarIdsMensaje are pruned by PurgarIndices. Delivery states are stored under
/// every id of a message, so a lookup by any one of those ids finds them.
/// </summary>
public interface ICrmMediaStorageService
{
    /// <summary>
    /// Guarda el archivo de media de un mensaje de un tenant.
    /// Retorna la url relativa del archivo.
    /// </summary>
    Task<string> GuardarArchivoAsync(string alias, int detalleNumero, byte[] data, string extension);

    /// <summary>
    /// Lee el archivo guardado. null si no existe.
    /// </summary>
    (Stream Stream, string ContentType, string NombreArchivo)? ObtenerArchivo(string alias, int detalleNumero);

    /// <summary>
    /// Los bytes del archivo guardado. null si no existe.
    /// </summary>
    byte[]? LeerAdjunto(string alias, int detalleNumero);

    /// <summary>
    /// El texto de un detalle guardado en disco (transcripción o archivo de texto). null si no hay.
    /// </summary>
    string? LeerTextoMedia(string alias, int detalleNumero);

    /// <summary>
    /// True si el archivo existe. Para evitar leer el stream si solo queremos chequear.
    /// </summary>
    bool ExisteArchivo(string alias, int detalleNumero);

    /// <summary>
    /// Guarda la transcripción de un mensaje de audio de un tenant.
    /// </summary>
    Task GuardarTranscripcionAsync(string alias, int detalleNumero, string texto);

    /// <summary>
    /// Lee la transcripción de un mensaje de audio. null si no existe.
    /// </summary>
    string? LeerTranscripcion(string alias, int detalleNumero);

    /// <summary>
    /// Guarda la cita de WhatsApp de un mensaje: el wamid propio y el wamid
    /// citado, asociados al numero del detalle.
    /// </summary>
    Task GuardarCitaWhatsAppAsync(string alias, int detalleNumero, string? wamid, string? replyTo, string? textoUtf8 = null);

    /// <summary>
    /// Lee las citas de WhatsApp guardadas para un conjunto de numeros de detalle.
    /// Devuelve solo los que tienen cita; el resto no aparece en el diccionario.
    /// </summary>
    Dictionary<int, CrmWhatsAppSidecar> LeerCitasWhatsApp(string alias, IEnumerable<int> detalles);

    /// <summary>
    /// Guarda la edición de un mensaje: el texto nuevo y el texto anterior.
    /// </summary>
    /// <param name="alias">Tenant.</param>
    /// <param name="detalleNumero">Numero del detalle del mensaje.</param>
    /// <param name="textoUtf8">Texto nuevo.</param>
    /// <param name="textoAnterior">Texto previo.</param>
    /// <param name="editadoEn">Cuando se hizo la edicion.</param>
    Task GuardarEdicionWhatsAppAsync(string alias, int detalleNumero, string? textoUtf8, string? textoAnterior, DateTime? editadoEn);

    /// <summary>
    /// Guarda la apertura del ticket: el estado del equipo y la versión de la app.
    /// </summary>
    Task GuardarAperturaAsync(string alias, int detalleNumero, CrmAperturaTicketDTO apertura);

    /// <summary>
    /// Lee la apertura guardada para un conjunto de numeros de detalle. Los que no
    /// tienen no aparecen en el diccionario.
    /// </summary>
    Dictionary<int, CrmAperturaTicketDTO> LeerAperturas(string alias, IEnumerable<int> detalles);

    /// <summary>
    /// Asocia un detalle a los ids de mensaje con los que puede llegar.
    /// </summary>
    void RegistrarIdsMensaje(string alias, int detalleNumero, params string[] ids);

    /// <summary>
    /// El detalle cuyo mensaje tiene alguno de esos ids, o null.
    /// </summary>
    int? BuscarDetallePorIdMensaje(string alias, params string[] ids);

    /// <summary>
    /// Guarda el archivo de un mensaje que llego antes de que existiera su ticket, para
    /// recogerlo al crearlo.
    /// </summary>
    Task GuardarMediaPendienteAsync(string alias, string idMensaje, byte[] data, string extension, string tipomedia, string? nombreArchivo = null);

    /// <summary>
    /// Toma el archivo de un mensaje sin ticket, buscando por cualquiera de los ids.
    /// null si no hay ninguno.
    /// </summary>
    MediaPendienteCrm? TomarMediaPendiente(string alias, params string[] ids);

    /// <summary>
    /// Borra los archivos de mensajes sin ticket mas viejos que la antigüedad dada.
    /// </summary>
    void PurgarMediaPendiente(string alias, TimeSpan antiguedad);

    /// <summary>
    /// Borra los índices más viejos que la antigüedad dada.
    /// </summary>
    void PurgarIndices(string alias, TimeSpan antiguedad);

    /// <summary>
    /// Guarda lo que dijo la plataforma de un mensaje: el último estado, el error y la reacción,
    /// bajo todos sus ids.
    /// </summary>
    EstadoMensajeCrm GuardarEstadoMensaje(string alias, IReadOnlyCollection<string> ids, string estado, string error, string reaccion);

    /// <summary>Junta, para un conjunto de ids, lo que su plataforma dijo que le pasó cada mensaje.</summary>
    Dictionary<string, EstadoMensajeCrm> LeerEstadosMensajes(string alias, IEnumerable<string> ids);
}
