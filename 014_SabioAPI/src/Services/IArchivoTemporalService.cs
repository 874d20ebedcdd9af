namespace SabioAPI.Services;

/// <summary>
/// Depósito efímero de archivos para que un agente los retome en un turno
/// posterior: guarda bytes y devuelve un id corto. Vive en memoria pocos
/// minutos y se borra al leerlo, así que los originales no mueren en el chat
/// como ocurriría al citar por URL o base64 de la conversación. No toca base.
/// </summary>
public interface IArchivoTemporalService
{
    /// <summary>Guarda y devuelve el id.</summary>
    Task<string> GuardarAsync(string alias, byte[] contenido, string? contentType, string? nombreArchivo);

    /// <summary>Lee y consume (solo una vez); null si no existe o ya venció.</summary>
    Task<ArchivoTemporal?> LeerAsync(string alias, string id);
}
