using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosProveedorControlDTO : ResponseModelDTO
{
    /// <summary>true apócrifo, false no apócrifo, null sin respuesta de ARCA.</summary>
    public bool? Apocrifo { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public string DetalleApocrifo { get; set; } = string.Empty;
    public List<string> Diferencias { get; set; } = new();
}
