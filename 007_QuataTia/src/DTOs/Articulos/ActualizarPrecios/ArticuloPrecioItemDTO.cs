/*
 * One article price row with decimal figures such as Prelis, Poruti, Bonifi, Iva, Valiva and
 * Total, string companions such as Strbon and Struti, and a nullable Fecvig.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ArticuloPrecioItemDTO
{
    public bool Bloqueado { get; set; }
    public decimal Bonifi { get; set; }
    public string? Codigo { get; set; }
    public decimal Cosrep { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public bool Escomp { get; set; }
    public DateTime? Fecvig { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    /// <summary>
    /// The L-prefixed fields LBonifi, LPoruti, LPrelis, LStrbon and LStruti sit beside Bonifi,
    /// Poruti, Prelis, Strbon and Struti as separate values in the same row. Updating one leaves
    /// its twin untouched.
    /// </summary>
    public decimal LBonifi { get; set; }
    public decimal LPoruti { get; set; }
    public decimal LPrelis { get; set; }
    public string? LStrbon { get; set; }
    public string? LStruti { get; set; }
    public decimal Maxbon { get; set; }
    public int Modifi { get; set; }
    public string? Otrbon { get; set; }
    public string? Otruti { get; set; }
    public decimal Poruti { get; set; }
    public decimal Prelis { get; set; }
    public string Simbolo { get; set; } = string.Empty;
    public string? Strbon { get; set; }
    public string? Struti { get; set; }
    public decimal Total { get; set; }
    public decimal Valiva { get; set; }
}
