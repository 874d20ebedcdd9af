/*
 * Extends ResponseModelDTO with a faena romaneo: the header, the Medias and Tropas lists, and
 * stored totals and counts.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaRomaneoResponseDTO : ResponseModelDTO
{
    public FaenaCabeceraDTO Faena { get; set; }
    public List<FaenaMediaDTO> Medias { get; set; } = new();
    /// <summary>
    /// MediasCuarteo, MediasEnteras and TotalMedias are stored values; nothing here counts them
    /// from Medias.
    /// </summary>
    public int MediasCuarteo { get; set; }
    public int MediasEnteras { get; set; }
    public decimal PesoPromedio { get; set; }
    public decimal TotalCanal { get; set; }
    public decimal TotalKilos { get; set; }
    public int TotalMedias { get; set; }
    public List<FaenaTropaDTO> Tropas { get; set; } = new();
}
