/*
 * Flat configuration values with no logic. DiasVence is a double while the other counts and limits
 * are int or short, and MuestraEstados is the only nullable field.
 */
namespace QuataTia.DTOs.Configuration;

public class ConfiguracionDTO
{
    public bool AceptaMontoCero { get; set; }
    public int CampoDelTransporte { get; set; }
    public bool ConTransportes { get; set; }
    public short DepositoXDef { get; set; }
    public double DiasVence { get; set; }
    public short ForPagXDef { get; set; }
    public int LimiteLineas { get; set; }
    public short MonedaXDefecto { get; set; }
    public int MontoLimite { get; set; }
    public string? MuestraEstados { get; set; }
    public bool MuestraVendedor { get; set; }
    public bool OcultaPrecios { get; set; }
    public int Tipo { get; set; }
}
