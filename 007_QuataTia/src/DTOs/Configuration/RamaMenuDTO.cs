namespace QuataTia.DTOs.Configuration;

public class RamaMenuDTO
{
}
