namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronConsultaDTO
{
}
