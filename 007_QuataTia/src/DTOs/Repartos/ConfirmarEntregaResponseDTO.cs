/*
 * Adds the resolved IdPedido and NumeroReparto to ResponseModelDTO, plus two bool flags that
 * default to false.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ConfirmarEntregaResponseDTO : ResponseModelDTO
{
    public int IdPedido { get; set; }
    public int NumeroReparto { get; set; }
    public bool YaEntregado { get; set; }
    public bool ViajeCerrado { get; set; }
    public string NombreEstadoPedido { get; set; }
}
