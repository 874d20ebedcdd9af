/*
 * Catalogs and settings that a cash screen receives in one response, extending ResponseModelDTO.
 * It holds register lists split by state, cashiers, salespeople, payment forms, currencies,
 * drivers, transports and vehicles, plus several flags.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasLookupsDTO : ResponseModelDTO
{
    /// <summary>
    /// The flag comes with CajasArqueoForzado, which is a string and not a list of registers.
    /// </summary>
    public bool ArqueoForzadoParametro { get; set; }
    public short CajaTraspasoDef { get; set; }
    public List<CajasOpcionDTO> Cajas { get; set; } = new();
    /// <summary>
    /// These are four separate register lists, and each CajasOpcionDTO carries NromovTurnoAbierto
    /// next to its register number.
    /// </summary>
    public List<CajasOpcionDTO> CajasAbiertas { get; set; } = new();
    public List<CajasOpcionDTO> CajasAbiertasTraspaso { get; set; } = new();
    public List<CajasOpcionDTO> CajasAbiertasUsuario { get; set; } = new();
    public string CajasArqueoForzado { get; set; } = string.Empty;
    public List<CajasOpcionDTO> CajasParaApertura { get; set; } = new();
    public List<CajasOpcionDTO> Cajeros { get; set; } = new();
    /// <summary>
    /// Choferes, Transportes and Vehiculos use CajasFiltroOpcionDTO, which adds Codigo and
    /// Transporte to the name and number.
    /// </summary>
    public List<CajasFiltroOpcionDTO> Choferes { get; set; } = new();
    public bool ContaPresu { get; set; }
    /// <summary>
    /// ContaPresu and ContaPresuParametro are two separate flags, and both are sent.
    /// </summary>
    public bool ContaPresuParametro { get; set; }
    public bool ControlCambio { get; set; }
    public string CuentaCambio { get; set; } = string.Empty;
    public List<CajasOpcionDTO> FormasPago { get; set; } = new();
    public List<CajasOpcionDTO> Monedas { get; set; } = new();
    public string NombreMoneda1 { get; set; } = string.Empty;
    public string NombreMoneda2 { get; set; } = string.Empty;
    public bool PermiteElegirDestino { get; set; }
    public List<CajasFiltroOpcionDTO> Transportes { get; set; } = new();
    /// <summary>
    /// UsuarioActual is a short, the same width as CajaTraspasoDef, while the option numbers are
    /// ints.
    /// </summary>
    public short UsuarioActual { get; set; }
    public List<CajasFiltroOpcionDTO> Vehiculos { get; set; } = new();
    public List<CajasOpcionDTO> Vendedores { get; set; } = new();
}
