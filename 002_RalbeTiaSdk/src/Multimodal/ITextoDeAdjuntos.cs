namespace RalbeTia.Sdk.Multimodal;

/// <summary>
/// El texto ya extraído de los adjuntos de una charla (empresa, usuario y sesión), guardado al
/// llegar para que se pueda volver a leer por tramos sin re-extraerlo. Lo implementa el host.
/// </summary>
public interface ITextoDeAdjuntos
{
    /// <summary>Guarda el texto de un archivo; uno con el mismo nombre sustituye al anterior.</summary>
    void Guardar(string alias, string usuario, string sessionId, string archivo, string texto);

    /// <summary>El texto guardado del archivo; null si no hay.</summary>
    string? Leer(string alias, string usuario, string sessionId, string archivo);

    /// <summary>Guarda los bytes originales del archivo junto a su texto.</summary>
    void GuardarOriginal(string alias, string usuario, string sessionId, string archivo, byte[] contenido);

    /// <summary>Los bytes originales del archivo; null si no hay.</summary>
    byte[]? LeerOriginal(string alias, string usuario, string sessionId, string archivo);

    /// <summary>Los archivos con texto de la charla, el más nuevo primero, y cuántos caracteres tiene cada uno.</summary>
    IReadOnlyList<(string Nombre, int Caracteres)> Archivos(string alias, string usuario, string sessionId);
}
