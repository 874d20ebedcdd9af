using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosProveedoresDTO : ResponseModelDTO
{
}
