/*
 * Shapes the internal profile screen and the portal preferences: profile data with its photo, team
 * photos, photo upload, and pinned items, saved views and menu settings. The request types send
 * pinned items or one screen's views separately.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.GestionUsuarios;

public sealed class PerfilInternoDTO : ResponseModelDTO
{
    public UsuarioDetalleDTO? Usuario { get; set; }
    public bool PuedeAdministrar { get; set; }
    public List<string> CuentasMicrosoft { get; set; } = [];
    public PerfilFotoDTO Foto { get; set; } = new();
}

public sealed class PerfilFotoDTO : ResponseModelDTO
{
    /// <summary>
    /// DataUrl and Origen may be null here, while EquipoFotoDTO.DataUrl starts as an empty string.
    /// </summary>
    public string? DataUrl { get; set; }
    public string? Origen { get; set; }
}

public sealed class EquipoFotosDTO : ResponseModelDTO
{
    public List<EquipoFotoDTO> Fotos { get; set; } = [];
}

public sealed class EquipoFotoDTO
{
    public int Usuario { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string DataUrl { get; set; } = string.Empty;
}

public sealed class PerfilFotoSubirRequestDTO
{
    public string Base64 { get; set; } = string.Empty;
}

public class PortalPreferenciasDTO : ResponseModelDTO
{
    public List<PortalFijadoDTO> Fijados { get; set; }
    /// <summary>
    /// Vistas maps a string key to a list of saved views and starts empty; PortalVistasRequestDTO
    /// sends one Pantalla together with its list.
    /// </summary>
    public Dictionary<string, List<PortalVistaDTO>> Vistas { get; set; } = new();
    public PortalMenuDTO Menu { get; set; }
}

public class PortalMenuDTO
{
    public List<string> Destacados { get; set; } = [];
    /// <summary>
    /// Modo starts as "normal" when the client omits it.
    /// </summary>
    public string Modo { get; set; } = "normal";
}

public class PortalFijadoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Icono { get; set; }
}

public class PortalVistaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Filtros { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
}

public class PortalFijadosRequestDTO
{
    public List<PortalFijadoDTO> Fijados { get; set; } = [];
}

public class PortalVistasRequestDTO
{
    public string Pantalla { get; set; } = string.Empty;
    public List<PortalVistaDTO> Vistas { get; set; } = [];
}
