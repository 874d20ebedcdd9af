using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosPadronConsultaDTO : ResponseModelDTO
{
}
