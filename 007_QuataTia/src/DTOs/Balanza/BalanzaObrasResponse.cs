/*
 * TieneObras is a separate flag, so it need not match whether Vigentes is empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class BalanzaObrasResponse : ResponseModelDTO
{
    public bool TieneObras { get; set; }
    public List<BalanzaOpcionDTO> Vigentes { get; set; } = new();
}
