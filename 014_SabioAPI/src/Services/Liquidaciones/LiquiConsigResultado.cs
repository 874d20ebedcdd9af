using System.Collections.Generic;

namespace SabioAPI.Services.Liquidaciones
{
    /// <summary>
    /// El resultado de la liquidación por consignación: totales vendidos y remitidos, el sugerido, el pie y
    /// los avisos.
    /// </summary>
    public sealed class LiquiConsigResultado
    {
        public decimal TotVen { get; init; }
        public decimal TotRem { get; init; }
        public decimal KiloVen { get; init; }
        public decimal KiloRem { get; init; }
        public decimal Sugerido { get; init; }
        /// <summary>¿Alguna fila quedó con el código en cero?</summary>
        public bool HayCodAfiEnCero { get; init; }
        /// <summary>El pie de la liquidación, ya armado.</summary>
        public string Pie { get; init; }
        /// <summary>Avisos para mostrar en pantalla.</summary>
        public List<string> Avisos { get; init; } = new();
    }
}
