namespace QuataTia.DTOs.RalbeTia;

public class CrmRespuestaAccionDTO
{
}
