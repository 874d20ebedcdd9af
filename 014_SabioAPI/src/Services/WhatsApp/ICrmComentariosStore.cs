using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Lo que llega de Zernio por los comentarios de FB e IG, en memoria. No se guarda en base de datos:
/// son mensajes del momento que NO pasan por carga_crm (no llegan de la API de Zernio, llegan por su
/// webhook), así que el ERP no tiene dónde mirarlos y no sirve escribir nada.
/// Lo único que sirve en una base es que salga la alerta, que también va en memoria y se
/// ve enseguida si no aparece. Un proceso por empresa, así que no hay nada que coordinar entre IIS.
/// </summary>
public interface ICrmComentariosStore
{
    /// <summary>
    /// Returns a bool, so callers can tell whether the comment was added, for example to skip a
    /// repeated one.
    /// </summary>
    bool Agregar(string alias, ComentarioRedDTO comentario);

    /// <summary>
    /// The alias's comments, kept in memory only.
    /// </summary>
    IReadOnlyList<ComentarioRedDTO> Listar(string alias);

    /// <summary>
    /// Looks up a comment by id within the alias.
    /// </summary>
    ComentarioRedDTO Obtener(string alias, string id);

    /// <summary>
    /// Marca el comentario como contestado o dejado sin contestar, anotando quién lo hizo para que la
    /// alerta vuelva a saltar a él si marcó mal. Devuelve el comentario ya cambiado, o null si el alias
    /// no tiene ninguno con ese id. Solo lo toca el panel: es a lo que apunta el "Sí / No" de la alerta
    /// y la respuesta que manda el agente IA.
    /// </summary>
    ComentarioRedDTO Atender(string alias, string id, string estado, string publica, string privada, string por);

    /// <summary>
    /// El último comentario de una plataforma que el agente dio por contestado y todavía le avisaba a él
    /// como dudoso o no respondido. Lo pide cuando su cliente escribe por privado, para mezclar lo visto
    /// y dar una sola respuesta: contesta SOLO si entre los dos suman un pedido nuevo que no haya
    /// respondido en público. Devuelve null si no hay nada así.
    /// </summary>
    ComentarioRedDTO ContestadoPorPrivadoA(string alias, string plataforma, string autorId, string nombre);
}
