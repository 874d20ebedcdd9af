/*
 * Groups log counts under one Producto; Conteo is created with the object, so it is not null
 * unless replaced, and Ultimo stays null when unset.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogProductoNodoDTO
{
    public CrmLogConteoDTO Conteo { get; set; } = new();
    public string Producto { get; set; } = string.Empty;
    public DateTime? Ultimo { get; set; }
}
