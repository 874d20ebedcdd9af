/*
 * Returns a single date and time alongside the shared success and error fields.
 */
using System;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio
{
    public class EscritorioFechaResponse : ResponseModelDTO
    {
        public DateTime Fecha { get; set; }
    }
}
