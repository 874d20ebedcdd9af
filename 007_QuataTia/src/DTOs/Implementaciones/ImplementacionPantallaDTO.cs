namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionPantallaDTO
{
}
