/*
 * A caja catalog entry with Codigo and CodigoFrigorifico, Descripcion, Activo and Pendiente flags
 * and five cost fields.
 */
namespace QuataTia.DTOs.Faenas.Parametros;

public class CajaDTO
{
    public bool Activo { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string CodigoFrigorifico { get; set; } = string.Empty;
    /// <summary>
    /// The five cost fields are nullable, so an unset cost stays null and can be told apart from a
    /// cost of zero.
    /// </summary>
    public decimal? CostoBolsaFondo { get; set; }
    public decimal? CostoCinta { get; set; }
    public decimal? CostoEtiqueta { get; set; }
    public decimal? CostoFondo { get; set; }
    public decimal? CostoTapa { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Pendiente { get; set; }
}
