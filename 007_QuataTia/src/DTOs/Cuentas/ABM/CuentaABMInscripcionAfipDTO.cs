/*
 * Holds one registration lookup result for a CUIT: business name, address, postal code, locality
 * and province with their numeric codes, VAT regime code and name, taxes, activities, regimes,
 * characterizations and mining-supplier data.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMInscripcionAfipDTO
{
    public string? Actividades { get; set; }
    public string? Caracterizaciones { get; set; }
    public string? CodigoPostal { get; set; }
    public string? Cuit { get; set; }
    public string? Domicilio { get; set; }
    /// <summary>
    /// Error has no initializer and starts null, and Success defaults to true, so a result reads as
    /// successful until a caller sets it false.
    /// </summary>
    public ErrorModelDTO Error { get; set; }
    public bool EsProveedorMinero { get; set; }
    /// <summary>
    /// IdentiCuit, RegIva and ProvinciaNumero are shorts, while LocalidadNumero is an int.
    /// </summary>
    public short IdentiCuit { get; set; }
    public string? Impuestos { get; set; }
    public string Localidad { get; set; } = string.Empty;
    public int LocalidadNumero { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public string? NomRegIva { get; set; }
    public string Provincia { get; set; } = string.Empty;
    public short ProvinciaNumero { get; set; }
    public string? RazonSocial { get; set; }
    public short RegIva { get; set; }
    public string? Regimenes { get; set; }
    public string? RegistroMinero { get; set; }
    public bool Success { get; set; } = true;
}
