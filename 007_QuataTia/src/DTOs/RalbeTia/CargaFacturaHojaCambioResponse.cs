/*
 * Edit result with Ok, Mensaje, Aviso and Campo, and a Hoja that has no initializer and stays null
 * unless assigned.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaCambioResponse
{
    public string Aviso { get; set; } = string.Empty;
    public string Campo { get; set; } = string.Empty;
    public CargaFacturaHojaDTO Hoja { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public bool Ok { get; set; }
}
