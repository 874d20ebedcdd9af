namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionCalcularResponseDTO
{
    public SimulacionResultadoDTO Resultado { get; set; }
}
