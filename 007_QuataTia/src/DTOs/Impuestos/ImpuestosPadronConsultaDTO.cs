using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronConsultaDTO : ResponseModelDTO
{
    public string Cuit { get; set; } = string.Empty;

    /// <summary>Las alícuotas vigentes de los padrones cargados y, con la CIT, las de ARBA en línea.</summary>
    public List<ImpuestosAlicuotaDTO> Alicuotas { get; set; } = new();
    public string? Aviso { get; set; }
}
