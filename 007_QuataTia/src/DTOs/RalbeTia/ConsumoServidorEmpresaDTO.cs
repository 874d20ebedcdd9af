namespace QuataTia.DTOs.RalbeTia;

public class ConsumoServidorEmpresaDTO
{

}
