/*
 * Holds the subset of view columns that ConsultarAsync loads and the helpers read in memory. Most
 * dimensions appear as an id and name pair. The measures are nullable doubles except Monto, which
 * is a nullable decimal.
 */
namespace SabioAPI.Services;

public partial class EstadisticasMovService
{
    /// <summary>
    /// Private and sealed, so only EstadisticasMovService creates and reads it.
    /// </summary>
    private sealed class MovProjection
    {
        public int? Numcta { get; set; }
        /// <summary>
        /// The name properties are declared non-nullable, but the helpers still read them with
        /// null-conditional access and fall back to "Sin datos".
        /// </summary>
        public string Nomcta { get; set; } = default!;
        public int? Numcat { get; set; }
        public string Nomcat { get; set; } = default!;
        public int? Numloc { get; set; }
        public string Nomloc { get; set; } = default!;
        /// <summary>
        /// Non-nullable, so ClaveDimension converts it to text without a null check.
        /// </summary>
        public int Numpro { get; set; }
        public string Nompro { get; set; } = default!;
        public int? Numzon { get; set; }
        public string Nomzon { get; set; } = default!;
        public int? Numact { get; set; }
        public string Nomact { get; set; } = default!;
        public int? Numfor { get; set; }
        public string Nomfor { get; set; } = default!;
        public int Nummon { get; set; }
        public string Nommon { get; set; } = default!;
        public int? Numven { get; set; }
        public string Nomven { get; set; } = default!;
        public int? Numvpe { get; set; }
        public string Nomvpe { get; set; } = default!;
        public string Codart { get; set; } = default!;
        public string Desart { get; set; } = default!;
        public short? Numrub { get; set; }
        public string Nomrub { get; set; } = default!;
        public short? Numsub { get; set; }
        public string Nomsub { get; set; } = default!;
        public short? Numtim { get; set; }
        public string Nomtim { get; set; } = default!;
        public short? Numres { get; set; }
        public string Nomres { get; set; } = default!;
        public string Codcom { get; set; } = default!;
        public string Descom { get; set; } = default!;
        /// <summary>
        /// Printed with four digits in the document header and used in the distinct-document count.
        /// </summary>
        public short Numsuc { get; set; }
        public string Nomsuc { get; set; } = default!;
        public short? Numdep { get; set; }
        public string Nomdep { get; set; } = default!;
        public int? Nummar { get; set; }
        public string Nommar { get; set; } = default!;
        public int? Nummod { get; set; }
        public string Nommod { get; set; } = default!;
        /// <summary>
        /// Printed with eight digits in the document header.
        /// </summary>
        public int Asient { get; set; }
        /// <summary>
        /// A null quantity is treated as zero by ValorCantidad.
        /// </summary>
        public double? Cantid { get; set; }
        public double? Neto { get; set; }
        public double? Total { get; set; }
        /// <summary>
        /// The only decimal measure, read directly by the Movimientos metric.
        /// </summary>
        public decimal? Monto { get; set; }
        public double? Totcos { get; set; }
        /// <summary>
        /// Non-nullable, so the date filters, header and detail lines always have a value.
        /// </summary>
        public DateTime Fecha { get; set; }
    }
}
