namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionSeccionDTO
{
}
