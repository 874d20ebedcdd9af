namespace QuataTia.DTOs.Impuestos;

public class ImpuestosComunicacionesDTO
{
    public string Aviso { get; set; } = string.Empty;
    public bool Disponible { get; set; }
    public List<ImpuestosComunicacionDTO> Filas { get; set; } = new();
}
