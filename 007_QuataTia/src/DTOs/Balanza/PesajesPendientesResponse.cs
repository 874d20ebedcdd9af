using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class PesajesPendientesResponse : ResponseModelDTO
{
}
