namespace QuataTia.DTOs.ComprobantesCon;

public class VenComMediosContadoDTO
{
    public bool AdmiteTransferencias { get; set; }
}
