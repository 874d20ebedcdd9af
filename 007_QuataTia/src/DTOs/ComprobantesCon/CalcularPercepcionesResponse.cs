/*
 * Output of the percepcion calculation: the per-line Detalle, the Ded* amounts, the RetIva, RetDgr
 * and RetGan totals, and a label and show flag for each percepcion kind. TotalPercepciones is
 * recomputed on every read from the three Ret* values, so it cannot drift from them; for example,
 * 21 + 3.5 + 0 gives 24.5.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class CalcularPercepcionesResponse
{
    public bool ConGrilla { get; set; }
    public decimal DedAl2 { get; set; }
    public decimal DedAli { get; set; }
    public decimal DedNe2 { get; set; }
    public decimal DedNet { get; set; }
    public decimal DedNog { get; set; }
    public decimal DedPer { get; set; }
    public List<PercepcionLineaDTO> Detalle { get; set; } = new();
    public bool EditaPerIbr { get; set; }
    public string LabelPerGan { get; set; } = string.Empty;
    public string LabelPerIbr { get; set; } = string.Empty;
    public string LabelPerIva { get; set; } = string.Empty;
    public bool LlevaPercepciones { get; set; }
    public bool MuestraPerGan { get; set; }
    public bool MuestraPerIbr { get; set; }
    public bool MuestraPerIva { get; set; }
    public decimal RetDgr { get; set; }
    public decimal RetGan { get; set; }
    public decimal RetIva { get; set; }
    /// <summary>Percepciones calculadas: IVA, ingresos brutos/municipal y ganancias.</summary>
    public decimal TotalPercepciones => RetIva + RetDgr + RetGan;
    /// <summary>
    /// Defaults to true, so a response counts as successful unless something sets it to false; this
    /// class does not derive from ResponseModelDTO.
    /// </summary>
    public bool Success { get; set; } = true;
}
