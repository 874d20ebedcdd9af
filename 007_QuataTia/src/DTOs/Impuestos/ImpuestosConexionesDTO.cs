namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConexionesDTO
{
    public string Ambiente { get; set; } = string.Empty;
    public List<ImpuestosConexionDTO> Filas { get; set; } = new();
}
