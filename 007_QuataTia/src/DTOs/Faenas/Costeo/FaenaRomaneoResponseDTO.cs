using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaRomaneoResponseDTO : ResponseModelDTO
{
    public FaenaCabeceraDTO Faena { get; set; }
    public string Medias { get; set; } = string.Empty;
    public int MediasCuarteo { get; set; }
    public string MediasEnteras { get; set; } = string.Empty;
    public bool PesoPromedio { get; set; }
    public decimal TotalCanal { get; set; }
    public decimal TotalKilos { get; set; }
    public int TotalMedias { get; set; }
    public string Tropas { get; set; } = string.Empty;
}
