using Microsoft.Extensions.Configuration;

namespace SabioAPI.Services.Despliegue;

/// <summary>
/// El rol con que corre este proceso de la API (clave "Rol" de la configuración de arranque: variable de
/// entorno o línea de comandos; todo, web o procesos). Sin valor, o con uno que no se entiende, hace todo.
/// </summary>
public sealed class RolDelProceso
{
    public const string Clave = "Rol";

    public static RolDelProceso Actual { get; private set; } = new(RolApi.Todo);

    public RolApi Rol { get; }

    /// <summary>Si este proceso corre los procesos de fondo (rol todo o procesos).</summary>
    public bool Procesos => Corre(DondeCorre.Procesos);

    public RolDelProceso(RolApi rol)
    {
        Rol = rol;
    }

    /// <summary>
    /// Lee el rol de la configuración y lo deja como el actual.
    /// </summary>
    public static RolDelProceso Configurar(IConfiguration configuracion)
    {
        string? valor = configuracion[Clave]?.Trim();
        Actual = new RolDelProceso(Enum.TryParse(valor, ignoreCase: true, out RolApi rol) && Enum.IsDefined(rol) ? rol : RolApi.Todo);
        return Actual;
    }

    /// <summary>
    /// Si lo que se pide correr en <paramref name="donde"/> corre en este proceso: el rol todo corre
    /// todo; web y procesos, lo suyo y lo de ambos.
    /// </summary>
    public bool Corre(DondeCorre donde) => Rol switch
    {
        RolApi.Web => donde is DondeCorre.Web or DondeCorre.Ambos,
        RolApi.Procesos => donde is DondeCorre.Procesos or DondeCorre.Ambos,
        _ => true,
    };
}
