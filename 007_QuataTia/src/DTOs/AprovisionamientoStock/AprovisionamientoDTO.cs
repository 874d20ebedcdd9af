using QuataTia.DTOs.Lecturas;

namespace QuataTia.DTOs.AprovisionamientoStock;

/// <summary>A move of the read articles from one location to another.</summary>
public class AprovisionamientoDTO
{
    public LecturaDTO articulos { get; set; } = new();
    public int ubicacionInicial { get; set; }
    public int ubicacionFinal { get; set; }
}
