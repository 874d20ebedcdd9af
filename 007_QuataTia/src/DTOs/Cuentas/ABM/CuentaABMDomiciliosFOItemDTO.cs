/*
 * One billing-origin address with an integer code and nullable street, number, province, locality,
 * postal code and country text; the street number is a string.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMDomiciliosFOItemDTO
{
    public int DOMCODIGO { get; set; }
    public string? DOMCALLE { get; set; }
    public string? DOMENUMERO { get; set; }
    public string? DOMPROVINOMBRE { get; set; }
    public string? DOMLOCALIDAD { get; set; }
    public string? DOMCODPOSTAL { get; set; }
    public string? DOMPAISNOMBRE { get; set; }
}
