/*
 * Account shown on a sheet: Numero, Nombre, Cuit, CondicionIva, Domicilio, Localidad, the decimals
 * Saldo and Limite, and Deshabilitada held as a string rather than a bool.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaCuentaDTO
{
    public string CondicionIva { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public string Deshabilitada { get; set; } = string.Empty;
    public string Domicilio { get; set; } = string.Empty;
    public decimal Limite { get; set; }
    public string Localidad { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal Saldo { get; set; }
}
