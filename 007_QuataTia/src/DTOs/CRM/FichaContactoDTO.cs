namespace QuataTia.DTOs.CRM;

/// <summary>
/// Ficha única de un cliente: todas las empresas donde el teléfono es contacto
/// + datos del usuario.
/// </summary>
public class FichaContactoDTO
{
    public int ContactoNumint { get; set; }
    public string ContactoNombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public bool Agendado { get; set; }
    public List<FichaEmpresaDTO> Empresas { get; set; } = new();
}

/// <summary>
/// One company on the contact card, with its billing and usage summary.
/// </summary>
public class FichaEmpresaDTO
{
    public int Numint { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public int NroEstado { get; set; }
    public string EstadoComercial { get; set; } = "Sin Estado";
    /// <summary>
    /// El apartado existe en Empresas_Admin.
    /// </summary>
    public bool EnEmpresasAdmin { get; set; }
    /// <summary>Esta numint está agendada — acentúa la fila en el portal.</summary>
    public bool Agendada { get; set; }
    /// <summary>La cuenta que originó la consulta.</summary>
    public bool EsLaCuenta { get; set; }
    /// <summary>Datos de la facturación — resumen por empresa en el portal.</summary>
    public decimal TotalMensual { get; set; }
    /// <summary>
    /// The Excede flags travel beside the counts so the portal does not have to compute them again.
    /// </summary>
    public int ServiciosActivos { get; set; }
    public int SucursalesUsadas { get; set; }
    public int SucursalesContratadas { get; set; }
    public int PuestosActivos { get; set; }
    public int PuestosContratados { get; set; }
    public bool ExcedeSucursales { get; set; }
    public bool ExcedePuestos { get; set; }
    /// <summary>
    /// Null when the company has no next expiry date.
    /// </summary>
    public DateTime? ProximoVencimiento { get; set; }
    /// <summary>Último acceso a la web.</summary>
    public DateTime? UltimoAcceso { get; set; }
    /// <summary>
    /// Remote access entries. The list is empty, never null, when there are none.
    /// </summary>
    public List<AccesoRemotoDTO> Remotos { get; set; } = new();
}
