namespace QuataTia.DTOs.Comprobantes;

public class ListaPrecioOpcionDTO
{
}
