using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosProveedorControlDTO : ResponseModelDTO
{
    public string Apocrifo { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public string DetalleApocrifo { get; set; } = string.Empty;
    public string Diferencias { get; set; } = string.Empty;
}
