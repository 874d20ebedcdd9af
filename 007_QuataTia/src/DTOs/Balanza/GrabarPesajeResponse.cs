/*
 * Reply carrying a weighing; Pesaje starts null until it is assigned.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class GrabarPesajeResponse : ResponseModelDTO
{
    public PesajeDTO Pesaje { get; set; }
}
