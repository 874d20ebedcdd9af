/*
 * Summarises one group of a query result. It holds its Cuenta, Obra and Cantera with their name
 * strings, the Cliente, quantity and balance decimals, remito counts, status text and its Acopios
 * list.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaGrupoDTO
{
    public List<FacturacionQuincenaAcopioDTO> Acopios { get; set; } = new();
    public string Advertencia { get; set; } = string.Empty;
    public string Cantera { get; set; } = string.Empty;
    public string CanteraNombre { get; set; } = string.Empty;
    /// <summary>
    /// Cantidad, CantidadAplicable and CantidadPendiente are stored separately, and nothing here
    /// keeps them consistent with each other.
    /// </summary>
    public decimal Cantidad { get; set; }
    public decimal CantidadAplicable { get; set; }
    public decimal CantidadPendiente { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public bool EsAcopio { get; set; }
    /// <summary>
    /// Estado, Advertencia, Sugerencia, PuedeAplicar, RemitosBloqueados and SinFcp match
    /// FacturacionQuincenaResumenDTO's fields of the same names and types.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public string FacturaAcopio { get; set; } = string.Empty;
    public int Obra { get; set; }
    public string ObraNombre { get; set; } = string.Empty;
    public bool PuedeAplicar { get; set; }
    public int Remitos { get; set; }
    public int RemitosBloqueados { get; set; }
    public decimal Saldo { get; set; }
    public decimal SaldoAcopio { get; set; }
    public bool SinFcp { get; set; }
    public string Sugerencia { get; set; } = string.Empty;
}
