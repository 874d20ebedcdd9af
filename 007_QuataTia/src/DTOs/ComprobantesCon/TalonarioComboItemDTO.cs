namespace QuataTia.DTOs.ComprobantesCon;

public class TalonarioComboItemDTO
{
}
