using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Catálogo de cubos disponibles para el usuario, con los aspectos que puede abrir en ellos.
/// </summary>
public class CubosCatalogoDTO : ResponseModelDTO
{
    /// <summary>
    /// Vista fija: el número de aspecto que esta página abre sola, sin selector de aspecto.
    /// Null si la página lista los cubos como siempre.
    /// </summary>
    public int? NroVistaFija { get; set; }

    /// <summary>
    /// El usuario puede programar un envío. Es paridad de permisos para la interfaz, no
    /// seguridad: el backend vuelve a chequear cada envío.
    /// </summary>
    public bool PuedeProgramarEnvios { get; set; }

    /// <summary>
    /// El usuario puede abrir el configurador para crear o editar aspectos. Paridad de
    /// permisos, no seguridad: el backend vuelve a chequear.
    /// </summary>
    public bool PuedeConfigurarCubos { get; set; }

    /// <summary>
    /// Cubos the user can open; each one's Codigo matches CuboDisenoResumenDTO.Cubo in Disenos.
    /// </summary>
    public List<CuboResumenDTO> Cubos { get; set; } = [];

    /// <summary>Aspectos que el usuario ve en el selector dentro de un cubo.</summary>
    public List<CuboDisenoResumenDTO> Disenos { get; set; } = [];
}

/// <summary>Un cubo del catálogo: lo mínimo para listarlo — el esquema completo vive en CuboEsquemaDTO.</summary>
public class CuboResumenDTO
{
    /// <summary>Código estable del cubo.</summary>
    public string Codigo { get; set; } = string.Empty;

    public string Descripcion { get; set; } = string.Empty;

    /// <summary>Para qué sirve el cubo, en lenguaje de negocio.</summary>
    public string? Ayuda { get; set; }

    /// <summary>Período sugerido por defecto para el cubo, resuelto por el backend.</summary>
    public CuboPeriodoSugerido? Periodo { get; set; }

    /// <summary>El aspecto que este cubo abre primero, si hay uno.</summary>
    public int? DisenoPorDefecto { get; set; }
}

/// <summary>Un aspecto de un cubo, tal como lo ve el usuario en el selector.</summary>
public class CuboDisenoResumenDTO
{
    /// <summary>Código del cubo al que pertenece el aspecto.</summary>
    public string Cubo { get; set; } = string.Empty;
    /// <summary>
    /// Aspect number within its cube; DisenoPorDefecto and NroVistaFija refer to this value.
    /// </summary>
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>Descripción del cubo del aspecto.</summary>
    public string NombreCubo { get; set; } = string.Empty;
    public bool EsEscritorio { get; set; }

    public bool TieneAccesoDirecto { get; set; }

    /// <summary>Tiene un envío programado por email.</summary>
    public bool EnvioProgramado { get; set; }
}
