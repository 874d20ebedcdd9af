/*
 * Holds one branch's settings as flags, codes and optional prices. Distancia, PrecioKg and
 * PrecioKm are nullable, so an unset value stays null rather than 0.
 */
namespace QuataTia.DTOs.Faenas.Parametros;

public class SucursalParametroDTO
{
    public bool Activo { get; set; }
    public string Codigo { get; set; } = string.Empty;
    /// <summary>
    /// Deposito is a short, so it only holds values from -32768 to 32767.
    /// </summary>
    public short Deposito { get; set; }
    public decimal? Distancia { get; set; }
    public bool EsVirtual { get; set; }
    public string Marca { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal? PrecioKg { get; set; }
    public decimal? PrecioKm { get; set; }
    public string TipoCobro { get; set; } = string.Empty;
    public string TipoDespacho { get; set; } = string.Empty;
    public bool TrabajaCarne { get; set; }
    public string Zona { get; set; } = string.Empty;
}
