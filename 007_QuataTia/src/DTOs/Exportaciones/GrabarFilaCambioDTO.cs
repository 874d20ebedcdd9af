namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilaCambioDTO
{
}
