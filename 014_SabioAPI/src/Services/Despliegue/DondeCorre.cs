/*
 * Web is value zero, so default(DondeCorre) is Web, not Ambos.
 */
namespace SabioAPI.Services.Despliegue;

public enum DondeCorre
{
    Web,

    Procesos,

    Ambos
}
