/*
 * One media submitted for saving, with Numero, Correlativo, Tropa, Kilos and classification
 * strings; Garron, Gordura and KgDecomiso are nullable and may be left unset.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaMediaGuardarDTO
{
    public string Clase { get; set; } = string.Empty;
    public int Correlativo { get; set; }
    public string Dc { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public int? Garron { get; set; }
    public short? Gordura { get; set; }
    public decimal? KgDecomiso { get; set; }
    public decimal Kilos { get; set; }
    public int Numero { get; set; }
    public string Tipificacion { get; set; } = string.Empty;
    public int Tropa { get; set; }
}
