/*
 * Request to save an account. Most numeric fields are nullable, so leaving one unset is
 * distinguishable from an explicit zero. NumInt and the text fields are not nullable and default
 * to 0 and empty strings.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CuentaGrabarRequestDTO
{
    public short? Categoria { get; set; }
    public string Cuit { get; set; } = string.Empty;
    public string Denominacion { get; set; } = string.Empty;
    public string Domicilio { get; set; } = string.Empty;
    public bool EsDePrueba { get; set; }
    /// <summary>
    /// Inhabilitar is a nullable bool, so it has three states: true, false and not given.
    /// </summary>
    public bool? Inhabilitar { get; set; }
    public decimal? LimiteCuenta { get; set; }
    public int? Localidad { get; set; }
    public string Mail { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int NumInt { get; set; }
    public string Obsolmedornes { get; set; } = string.Empty;
    public short? RegimenIva { get; set; }
    public string Telefono { get; set; } = string.Empty;
    public short? Tipo { get; set; }
    public short? Vendedor { get; set; }
    public short? Zona { get; set; }
}
