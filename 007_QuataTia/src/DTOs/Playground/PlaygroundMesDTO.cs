/*
 * Holds the Contables and NoContables counts for the month in Mes.
 */
using System;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundMesDTO
    {
        public DateTime Mes { get; set; }
        public int Contables { get; set; }
        public int NoContables { get; set; }
    }
}
