namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionDTO
{
}
