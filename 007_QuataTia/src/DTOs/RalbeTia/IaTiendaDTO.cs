namespace QuataTia.DTOs.RalbeTia;

using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

/// <summary>
/// Store view: monthly use by template and by outside users.
/// </summary>
public class IaTiendaDTO : ResponseModelDTO
{
    public string Mes { get; set; } = string.Empty;

    public DateTime SeRenueva { get; set; }

    public bool TieneCupo { get; set; }

    /// <summary>
    /// What each one gets in "sabio" form; null when there is no cap.
    /// </summary>
    public decimal? CadaDeSabio { get; set; }

    public double? UsoDelCupo { get; set; }

    public int Consultas { get; set; }

    public double Participacion { get; set; }

    public List<IaOficioDTO> Oficios { get; set; } = new();

    public List<IaTiendaPlantillaDTO> Plantillas { get; set; } = new();

    public List<IaTiendaExternoDTO> Externos { get; set; } = new();
}

/// <summary>
/// Un tipo de usuario de la tienda y lo que le corresponde, en la forma en que su
/// cupo está escrito.
/// </summary>
public class IaTiendaPlantillaDTO
{
    /// <summary>El número de la plantilla, que es la clave para guardarle el cupo.</summary>
    public short Numero { get; set; }

    public string Nombre { get; set; } = string.Empty;

    public string Login { get; set; } = string.Empty;

    public bool EsUsuarioInterno { get; set; }

    /// <summary>
    /// Con qué frase se lee su cupo.
    /// </summary>
    public string CadaModo { get; set; } = "sabio";

    /// <summary>El porcentaje que le toca a cada uno, si se lee en la forma de «cada uno».</summary>
    public decimal? CadaPorcentaje { get; set; }

    /// <summary>
    /// Members of the template by kind of account.
    /// </summary>
    public int Clientes { get; set; }

    public int Vendedores { get; set; }

    public int Proveedores { get; set; }

    /// <summary>El porcentaje para todos, si se lee en la forma de «las N juntas».</summary>
    public decimal? JuntosPorcentaje { get; set; }

    /// <summary>Qué porcentaje del cupo usaron todos sus miembros, en el mes.</summary>
    public double? UsoDelCupo { get; set; }

    public double Participacion { get; set; }

    public int Consultas { get; set; }

    /// <summary>Cuántos de sus miembros usaron Sabio en el mes.</summary>
    public int Usaron { get; set; }

    public IaPermisosFilaDTO Permisos { get; set; } = new();
}

/// <summary>
/// Un usuario de fuera del colectivo, con su tope suelto.
/// </summary>
public class IaTiendaExternoDTO
{
    /// <summary>
    /// Kind of outside user.
    /// </summary>
    public string Tipo { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public int Cuenta { get; set; }

    /// <summary>
    /// Number of the template the user belongs to.
    /// </summary>
    public short Plantilla { get; set; }

    public decimal? TopePorcentaje { get; set; }

    /// <summary>Qué porcentaje del tope usó, en el mes.</summary>
    public double? UsoDelCupo { get; set; }

    /// <summary>En la escala de su propio tope.</summary>
    public double? UsoDeSuTope { get; set; }

    public double Participacion { get; set; }

    public int Consultas { get; set; }

    public DateTimeOffset? Ultima { get; set; }
}

/// <summary>El conjunto que va al guardar.</summary>
public class IaTiendaTopesDTO
{
    public List<IaTiendaTopeDTO> Plantillas { get; set; } = new();
}

/// <summary>Un tope, en la forma en que esté escrito, tal como lo elige el cliente.</summary>
public class IaTiendaTopeDTO
{
    /// <summary>
    /// Template number; the cap is saved under it. CadaModo tells which of the two percentages
    /// applies.
    /// </summary>
    public short Numero { get; set; }

    public string CadaModo { get; set; } = "sabio";

    public decimal? CadaPorcentaje { get; set; }

    public decimal? JuntosPorcentaje { get; set; }
}
