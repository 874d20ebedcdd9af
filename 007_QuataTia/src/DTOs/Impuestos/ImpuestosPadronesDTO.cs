using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronesDTO : ResponseModelDTO
{
    public bool ArbaConectado { get; set; }
    public string Filas { get; set; } = string.Empty;
    public string Importaciones { get; set; } = string.Empty;
}
