using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaAltaRapidaDatosDTO : ResponseModelDTO
{
    public string CcondicDefault { get; set; } = string.Empty;
    public string CdestinoDefault { get; set; } = string.Empty;
    public string ConsultaArca { get; set; } = string.Empty;
    public int IdentiDefault { get; set; }
    public string Lookups { get; set; } = string.Empty;
    public List<object> ProximosNumeros { get; set; } = new();
    public bool PuedeCargarLimite { get; set; }
    public bool PuedeDuplicarCuit { get; set; }
    public string PuntaInfoAdicDefault { get; set; } = string.Empty;
    public List<CuentaAltaRapidaRegIvaDTO> RegIva { get; set; } = new();
    public decimal RegivaDefault { get; set; }
    public short TipoSugerido { get; set; }
    public List<object> Tipos { get; set; } = new();
}
