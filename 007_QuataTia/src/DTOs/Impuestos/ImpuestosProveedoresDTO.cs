namespace QuataTia.DTOs.Impuestos;

public class ImpuestosProveedoresDTO
{
}
