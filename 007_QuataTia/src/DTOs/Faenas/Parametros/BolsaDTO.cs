/*
 * A bolsa catalog entry; PrecioUsd is nullable, so an unpriced bolsa holds null rather than zero.
 */
namespace QuataTia.DTOs.Faenas.Parametros;

public class BolsaDTO
{
    public bool Activo { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Medida { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal? PrecioUsd { get; set; }
}
