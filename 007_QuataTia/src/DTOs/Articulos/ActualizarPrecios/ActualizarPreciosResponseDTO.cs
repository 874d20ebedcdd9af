using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosResponseDTO : ResponseModelDTO
{
    public ActualizarPreciosConfigDTO Config { get; set; }
    public string Items { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public decimal Totales { get; set; }
    public bool UsaListaGrabacion { get; set; }
    public bool UsaListaLectura { get; set; }
}
