using System;
using System.Collections.Generic;

namespace Comunes.Models.Carrito
{
    /// <summary>
    /// Cart line in the data transfer shape, with the same fields as ZENRIVEXCarritoModel.
    /// </summary>
    public class CarritoDTO
    {
        public string CodArt { get; set; }
        public string Descripcion { get; set; }
        public DateTime Fecha { get; set; }
        public int Cantidad { get; set; }
        public decimal Costo { get; set; }
        public decimal Subtotal { get; set; }
    }
    /// <summary>
    /// Cart response; it inherits the common response fields, and Carrito may be null when nothing
    /// is set.
    /// </summary>
    public class ObtenerCarritoResponseDTO : NetStandard.Comunes.Models.ResponseModelDTO
    {
        public List<CarritoDTO> Carrito { get; set; }
    }
}
