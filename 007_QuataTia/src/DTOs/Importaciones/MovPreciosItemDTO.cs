namespace QuataTia.DTOs.Importaciones;

public class MovPreciosItemDTO
{
}
