namespace QuataTia.DTOs.OBJ;

public class OBJOpcionDTO
{
}
