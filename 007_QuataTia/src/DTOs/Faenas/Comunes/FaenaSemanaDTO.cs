namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaSemanaDTO
{
}
