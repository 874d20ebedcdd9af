/*
 * Holds one attribute row per CODART and NUMERO_ATRIBUTO. Strings default to empty, and Display
 * labels the two text columns "Atributo" and "Valor".
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Productos;

public class AtributoXArticuloDTO
{

    public string CODART { get; set; } = string.Empty;
    public int NUMERO_ATRIBUTO { get; set; }
    [Display(Name = "Atributo")]
    public string NOMBRE_ATRIBUTO { get; set; } = string.Empty;
    [Display(Name = "Valor")]
    public string VALOR_ATRIBUTO { get; set; } = string.Empty;
}
