/*
 * Records one diagnostic step. BocaBuscada is a plain short, while BocaElegida and Letra are
 * nullable, so a step can carry BocaBuscada with no BocaElegida. Talonarios starts as an empty
 * list.
 */
namespace QuataTia.DTOs.RalbeTia;

public class RetencionPasoDiagnosticoDTO
{
    public short BocaBuscada { get; set; }
    public short? BocaElegida { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool Falla { get; set; }
    public bool Generado { get; set; }
    public string HeredaDe { get; set; } = string.Empty;
    public string? Letra { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public int TalonarioElegido { get; set; }
    public List<ComprobanteTalonarioVinculoDTO> Talonarios { get; set; } = new();
}
