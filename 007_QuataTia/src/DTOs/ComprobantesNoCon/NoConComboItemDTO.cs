/*
 * Pairs a short value with display text for a combo.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;



public class NoConComboItemDTO

{

    public short Value { get; set; }

    public string Text { get; set; } = string.Empty;
}
