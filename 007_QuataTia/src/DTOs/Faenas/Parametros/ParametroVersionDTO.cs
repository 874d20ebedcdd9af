/*
 * Holds one stored parameter version. Unlike the save request, TarifaCuarteo and TipoCambio are
 * non-nullable here, so an unset value reads as 0.
 */
namespace QuataTia.DTOs.Faenas.Parametros;

public class ParametroVersionDTO
{
    public string BaseCuarteo { get; set; } = string.Empty;
    public DateTime FechaCarga { get; set; }
    public string ModoCompra { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal TarifaCuarteo { get; set; }
    public decimal TipoCambio { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public bool Vigente { get; set; }
    public DateTime VigenteDesde { get; set; }
}
