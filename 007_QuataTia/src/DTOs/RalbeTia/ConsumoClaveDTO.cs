namespace QuataTia.DTOs.RalbeTia;

public class ConsumoClaveDTO
{

}
