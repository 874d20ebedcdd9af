/*
 * Access request with Mail, Clave, NumInt, PlantillaWeb, a short Vendedor, an EsDePrueba flag, and
 * Inhabilitar as a bool that may be null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class AccesoPortalRequestDTO
{
    public string Clave { get; set; } = string.Empty;
    public bool EsDePrueba { get; set; }
    public bool? Inhabilitar { get; set; }
    public string Mail { get; set; } = string.Empty;
    public int NumInt { get; set; }
    public string PlantillaWeb { get; set; } = string.Empty;
    public short Vendedor { get; set; }
}
