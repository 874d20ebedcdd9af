namespace RalbeTia.Sdk.Multimodal;

/// <summary>
/// Los archivos que la persona adjuntó en ESTA charla (misma empresa, usuario y sesión), para que
/// un turno posterior o un especialista los vuelva a ver.
/// </summary>
public interface IConversationFiles
{
    /// <summary>Guarda el archivo recién adjuntado; uno con el mismo nombre sustituye al anterior.</summary>
    void Guardar(string alias, string usuario, string sessionId, AgentAttachment archivo);

    /// <summary>El último archivo de la charla; null si no hay.</summary>
    AgentAttachment? Tomar(string alias, string usuario, string sessionId);

    /// <summary>Todos los archivos de la charla, del más viejo al más nuevo.</summary>
    IReadOnlyList<AgentAttachment> Recall(string alias, string usuario, string sessionId);
}
