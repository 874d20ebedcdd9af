namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionEventoDTO
{
}
