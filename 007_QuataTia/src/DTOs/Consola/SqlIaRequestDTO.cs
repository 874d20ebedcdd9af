namespace QuataTia.DTOs.Consola;

public class SqlIaRequestDTO
{
}
