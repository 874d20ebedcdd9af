namespace QuataTia.DTOs.RalbeTia;

public class IaPermisosFilaDTO
{
}
