namespace QuataTia.DTOs.Consola;

public class SqlColumnMetaDTO
{
}
