namespace SabioAPI.RalbeTia;

/// <summary>
/// Una pregunta sobre un archivo de la charla en la cola de su sesión: el cliente la retira
/// (GET /ralbetia/minimal/archivos/preguntas) y la responde por su id; quien la encoló espera en <see cref="Tcs"/>.
/// </summary>
public sealed class PreguntaDeArchivo
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Archivo { get; init; } = string.Empty;

    public string? Contexto { get; init; }

    /// <summary>Lo que hay que responder sobre el archivo.</summary>
    public string Respondelo { get; init; } = string.Empty;

    public DateTime Creada { get; init; } = DateTime.UtcNow;

    /// <summary>Si el cliente ya la retiró de la cola.</summary>
    public bool Retirada { get; set; }

    /// <summary>La respuesta del usuario, o cancelada si venció.</summary>
    public TaskCompletionSource<string> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
