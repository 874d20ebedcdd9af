/*
 * A fraccionado catalog entry by Articulo, Cuarto and Nivel; Bolsa and ManoObraKg are nullable and
 * may be left unset.
 */
namespace QuataTia.DTOs.Faenas.Parametros;

public class FraccionadoDTO
{
    public bool Activo { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public int? Bolsa { get; set; }
    public string Cuarto { get; set; } = string.Empty;
    public string Denominacion { get; set; } = string.Empty;
    public decimal? ManoObraKg { get; set; }
    public string Nivel { get; set; } = string.Empty;
    public int Numero { get; set; }
}
