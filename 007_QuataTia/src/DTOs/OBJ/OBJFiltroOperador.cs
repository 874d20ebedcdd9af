namespace QuataTia.DTOs.OBJ;

public enum OBJFiltroOperador
{
}
