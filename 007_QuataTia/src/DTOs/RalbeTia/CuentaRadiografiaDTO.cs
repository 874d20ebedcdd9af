/*
 * Gathers a flat read-out of one account into a single object, mixing ids, texts, flags and
 * counts. Text fields and lists start empty, so Numero, Rating and UltimoMovimiento are the only
 * members that can be null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CuentaRadiografiaDTO
{
    public int AsignadoAId { get; set; }
    public string AsignadoANombre { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    /// <summary>
    /// Choques is a List&lt;object&gt;, so its entries have no static type. A serializer writes
    /// each one by its runtime type, and a reader deserializing JSON gets back untyped elements
    /// rather than the original objects.
    /// </summary>
    public List<object> Choques { get; set; } = new();
    public int ClienteId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string CondicionIva { get; set; } = string.Empty;
    public string Contactos { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public int CuentaId { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public string Denominacion { get; set; } = string.Empty;
    /// <summary>
    /// EnPortalTieneCuenta is a string, not a bool like the portal flags around it.
    /// </summary>
    public string EnPortalTieneCuenta { get; set; } = string.Empty;
    public string EntityFacturacion { get; set; } = string.Empty;
    public bool EntraAlPortal { get; set; }
    public bool EsActivo { get; set; }
    public bool EsDeudor { get; set; }
    public bool Estatus { get; set; }
    public string Facturaciones { get; set; } = string.Empty;
    public bool Inhabilitada { get; set; }
    /// <summary>
    /// LimiteCuenta is a non-nullable decimal here, while CuentaGrabarRequestDTO.LimiteCuenta is
    /// nullable. An unset limit in a request therefore reads as 0 once it is copied into this type.
    /// </summary>
    public decimal LimiteCuenta { get; set; }
    public string Localidad { get; set; } = string.Empty;
    public string Mail { get; set; } = string.Empty;
    public string MotivoSinPortal { get; set; } = string.Empty;
    public int Movimientos { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int NumInt { get; set; }
    public int? Numero { get; set; }
    public int OficinaId { get; set; }
    public string Oportunidades { get; set; } = string.Empty;
    public bool Pasaria { get; set; }
    public string PlantillaWeb { get; set; } = string.Empty;
    public string Productos { get; set; } = string.Empty;
    public int ProductosCuenta { get; set; }
    /// <summary>
    /// Rating is the only floating-point member and one of the few nullable ones, so it holds
    /// either a double or null.
    /// </summary>
    public double? Rating { get; set; }
    public string RazonSocial { get; set; } = string.Empty;
    public bool SePuedeIngresarPortal { get; set; }
    public int TerritorioId { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string TipoCampanas { get; set; } = string.Empty;
    public string TipoCuentaDescripcion { get; set; } = string.Empty;
    public int TipoCuentaId { get; set; }
    public short TipoNumero { get; set; }
    public int TotalVisto { get; set; }
    public DateTime? UltimoMovimiento { get; set; }
    public string Vendedor { get; set; } = string.Empty;
}
