namespace QuataTia.DTOs.BuhoV2;

public class BuhoArranqueDTO
{
}
