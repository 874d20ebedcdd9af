namespace QuataTia.DTOs.Configuration;

public class CasoUsoDTO
{
}
