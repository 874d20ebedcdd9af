namespace QuataTia.DTOs.OBJ;

public class OBJPermisosDTO
{
}
