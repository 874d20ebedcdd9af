namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionFaltaDTO
{
}
