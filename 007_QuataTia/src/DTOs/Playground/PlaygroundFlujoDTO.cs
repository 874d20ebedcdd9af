/*
 * Groups flow steps under one group name; the step list starts empty.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundFlujoDTO
    {
        public string Grupo { get; set; } = string.Empty;
        public List<PlaygroundFlujoPasoDTO> Pasos { get; set; } = new();
    }
}
