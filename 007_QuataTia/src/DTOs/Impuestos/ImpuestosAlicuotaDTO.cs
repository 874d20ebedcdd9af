namespace QuataTia.DTOs.Impuestos;

public class ImpuestosAlicuotaDTO
{
}
