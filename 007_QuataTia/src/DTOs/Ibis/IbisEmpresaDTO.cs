namespace QuataTia.DTOs.Ibis;

public class IbisEmpresaDTO
{
}
