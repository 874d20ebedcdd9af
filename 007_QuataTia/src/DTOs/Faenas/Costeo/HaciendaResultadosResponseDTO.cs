/*
 * Extends ResponseModelDTO with Carga and Resultado, both null until assigned.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosResponseDTO : ResponseModelDTO
{
    public HaciendaCargaDetalleDTO Carga { get; set; }
    public HaciendaResultadosDTO Resultado { get; set; }
}
