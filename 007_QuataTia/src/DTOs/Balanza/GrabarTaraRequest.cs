/*
 * Request to record a tare weight with account, article, loading place and vehicle; Chofer, Obra
 * and Transporte are optional and stay null when omitted.
 */
namespace QuataTia.DTOs.Balanza;

public class GrabarTaraRequest
{
    public short? Chofer { get; set; }
    public string Codart { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public int LugarCarga { get; set; }
    public int? Obra { get; set; }
    public string Observ { get; set; } = string.Empty;
    public decimal Tara { get; set; }
    public int? Transporte { get; set; }
    public short Vehiculo { get; set; }
}
