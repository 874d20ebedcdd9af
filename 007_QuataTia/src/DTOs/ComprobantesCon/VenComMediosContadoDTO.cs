/*
 * Two independent flags, AdmiteTarjetas and AdmiteTransferencias, both false unless set.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class VenComMediosContadoDTO
{
    public bool AdmiteTarjetas { get; set; }
    public bool AdmiteTransferencias { get; set; }
}
