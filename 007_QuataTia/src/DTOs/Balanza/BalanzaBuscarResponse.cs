/*
 * Search reply listing BalanzaOpcionDTO items, created empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class BalanzaBuscarResponse : ResponseModelDTO
{
    public List<BalanzaOpcionDTO> Items { get; set; } = new();
}
