/*
 * Describes a ledger header: an integer Cuenta, its Nombre, a Habilitado flag, MonedaDesc,
 * Tipodesaldo, and Fechas kept as one string.
 */
namespace QuataTia.DTOs.Contabilidad;

public class CabeceraDTO
{
    public int Cuenta { get; set; }
    public string Fechas { get; set; } = string.Empty;
    public bool Habilitado { get; set; }
    public string MonedaDesc { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipodesaldo { get; set; } = string.Empty;
}
