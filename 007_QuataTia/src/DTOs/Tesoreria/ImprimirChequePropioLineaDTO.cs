namespace QuataTia.DTOs.Tesoreria;

public class ImprimirChequePropioLineaDTO
{
}
