namespace QuataTia.DTOs.BuhoV2;

public class MovimientoBuhoDTO
{
    public DateTime Momento { get; set; }
}
