namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionResponseDTO
{
    public int FaenasHistorial { get; set; }
    public string Simulaciones { get; set; } = string.Empty;
    public SimulacionParametrosDTO Sugerido { get; set; }
}
