/*
 * Reply with one weighing; Pesaje has no initializer, so it starts null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class PesajeResponse : ResponseModelDTO
{
    public PesajeDTO Pesaje { get; set; }
}
