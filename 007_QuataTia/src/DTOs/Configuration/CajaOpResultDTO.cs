namespace QuataTia.DTOs.Configuration;

public class CajaOpResultDTO
{
}
