/*
 * Extends ResponseModelDTO with what the quick account creation form starts from: lookups, VAT
 * regimes, text and number defaults, a suggested type, permission flags for credit limit and
 * duplicate CUIT, and the next number per key.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaAltaRapidaDatosDTO : ResponseModelDTO
{
    public string CcondicDefault { get; set; } = string.Empty;
    public string CdestinoDefault { get; set; } = string.Empty;
    public bool ConsultaArca { get; set; }
    public int IdentiDefault { get; set; }
    public CuentaABMLookupsDTO Lookups { get; set; } = new();
    /// <summary>
    /// ProximosNumeros maps a short key to the next int number.
    /// </summary>
    public Dictionary<short, int> ProximosNumeros { get; set; } = new();
    public bool PuedeCargarLimite { get; set; }
    public bool PuedeDuplicarCuit { get; set; }
    public string PuntaInfoAdicDefault { get; set; } = string.Empty;
    public List<CuentaAltaRapidaRegIvaDTO> RegIva { get; set; } = new();
    /// <summary>
    /// RegivaDefault is a decimal while RegIva in CuentaAltaRapidaRequestDTO is a short, so a
    /// default copied into a request needs a conversion.
    /// </summary>
    public decimal RegivaDefault { get; set; }
    public short TipoSugerido { get; set; }
    public List<CuentaABMLookupItemDTO> Tipos { get; set; } = new();
}
