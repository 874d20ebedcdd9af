using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasLookupsDTO : ResponseModelDTO
{
    public bool ArqueoForzadoParametro { get; set; }
    public short CajaTraspasoDef { get; set; }
    public List<object> Cajas { get; set; } = new();
    public string CajasAbiertas { get; set; } = string.Empty;
    public string CajasAbiertasTraspaso { get; set; } = string.Empty;
    public int CajasAbiertasUsuario { get; set; }
    public string CajasArqueoForzado { get; set; } = string.Empty;
    public string CajasParaApertura { get; set; } = string.Empty;
    public string Cajeros { get; set; } = string.Empty;
    public List<CajasFiltroOpcionDTO> Choferes { get; set; } = new();
    public bool ContaPresu { get; set; }
    public bool ContaPresuParametro { get; set; }
    public bool ControlCambio { get; set; }
    public string CuentaCambio { get; set; } = string.Empty;
    public List<CajasOpcionDTO> FormasPago { get; set; } = new();
    public List<CajasOpcionDTO> Monedas { get; set; } = new();
    public string NombreMoneda1 { get; set; } = string.Empty;
    public string NombreMoneda2 { get; set; } = string.Empty;
    public bool PermiteElegirDestino { get; set; }
    public List<CajasFiltroOpcionDTO> Transportes { get; set; } = new();
    public short UsuarioActual { get; set; }
    public List<CajasFiltroOpcionDTO> Vehiculos { get; set; } = new();
    public List<CajasOpcionDTO> Vendedores { get; set; } = new();
}
