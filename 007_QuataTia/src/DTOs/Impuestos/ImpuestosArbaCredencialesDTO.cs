namespace QuataTia.DTOs.Impuestos;

public class ImpuestosArbaCredencialesDTO
{
}
