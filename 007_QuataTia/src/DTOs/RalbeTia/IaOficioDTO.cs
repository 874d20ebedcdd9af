namespace QuataTia.DTOs.RalbeTia;

public class IaOficioDTO
{
}
