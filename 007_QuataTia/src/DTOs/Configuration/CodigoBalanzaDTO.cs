namespace QuataTia.DTOs.Configuration;

public class CodigoBalanzaDTO
{
}
