namespace SabioAPI.Services.Despliegue;

/// <summary>
/// Which role this API instance runs as: everything, web only or background processes only.
/// </summary>
public enum RolApi
{
    Todo,

    Web,

    Procesos
}
