namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConexionDTO
{
}
