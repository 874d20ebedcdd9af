namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// La entrada de configuración de un especialista: si está habilitado y lo que la instalación
/// le cambia (modelo, razonamiento, límites). Un valor en blanco o 0 deja el del paquete.
/// </summary>
public sealed class SpecialistOptions
{
    public bool Habilitado { get; set; } = true;

    public string? Modelo { get; set; }

    public string? Razonamiento { get; set; }

    public int MaxIteraciones { get; set; }

    public int MaxOutputTokens { get; set; }

    public int MaxWallClockSeconds { get; set; }

    public int TopeDuroSegundos { get; set; }

    public int MaxTokens { get; set; }
}
