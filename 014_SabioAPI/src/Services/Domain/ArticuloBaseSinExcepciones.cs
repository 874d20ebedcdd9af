/*
 * Holds one record in seven settable properties, with no logic of its own; Codart starts as an
 * empty string rather than null, and the numeric properties start at zero.
 */
namespace SabioAPI.Services.Domain;

internal sealed class ArticuloBaseSinExcepciones
{
    public string Codart { get; set; } = string.Empty;
    public decimal Prelis { get; set; }
    public decimal Iva { get; set; }
    public short Moneda { get; set; }
    public short Subrub { get; set; }
    public decimal CosrepConBonifi { get; set; }
    public decimal Impint { get; set; }
}
