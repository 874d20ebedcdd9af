/*
 * Reply listing delivery rows for a work, created empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class EntregaObraResponse : ResponseModelDTO
{
    public List<EntregaObraRenglonDTO> Renglones { get; set; } = new();
}
