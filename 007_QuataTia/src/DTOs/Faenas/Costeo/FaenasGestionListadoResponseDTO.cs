/*
 * Returns the list of livestock loads for the management screen together with a PuedeGrabar flag.
 */
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenasGestionListadoResponseDTO : ResponseModelDTO
    {
        public List<HaciendaCargaListadoItemDTO> Cargas { get; set; } = new();
        public bool PuedeGrabar { get; set; }
    }
}
