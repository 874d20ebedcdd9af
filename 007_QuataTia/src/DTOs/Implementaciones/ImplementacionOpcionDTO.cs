namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionOpcionDTO
{
}
