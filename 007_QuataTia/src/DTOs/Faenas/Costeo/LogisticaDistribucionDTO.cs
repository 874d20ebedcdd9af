/*
 * Carries the freight distribution plan of a slaughter batch: per product, the kilos available and
 * their assignments to depots, plus the request that saves or confirms those assignments. The
 * response also lists branches, zone tariffs and total freight cost. Each product's balance and
 * over-assignment are derived on read from Disponible and Asignado.
 */
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class LogisticaAsignacionDTO
    {
        public int Numero { get; set; }
        public short Deposito { get; set; }
        public string TipoDespacho { get; set; } = "C";
        public decimal Kilos { get; set; }
        public decimal CostoFlete { get; set; }
    }

    public class LogisticaProductoDTO
    {
        public string Articulo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public decimal Disponible { get; set; }
        public decimal Asignado { get; set; }
        /// <summary>
        /// Rounds to four decimals and goes negative when more is assigned than is available. For
        /// example, Disponible 100 and Asignado 120.5 give -20.5 with Sobreasignado true, while
        /// equal values give 0 and false.
        /// </summary>
        public decimal Saldo { get { return decimal.Round(Disponible - Asignado, 4); } }
        public bool Sobreasignado { get { return Asignado > Disponible; } }
        public List<LogisticaAsignacionDTO> Asignaciones { get; set; } = new();
    }

    public class LogisticaResponseDTO : ResponseModelDTO
    {
        public FaenaCabeceraDTO Faena { get; set; } = null!;
        public int Distribucion { get; set; }
        public System.DateTime? FechaPlan { get; set; }
        public string Estado { get; set; } = "B";
        /// <summary>
        /// Editable only while Estado is exactly "B", the default; the batch header, by contrast,
        /// also counts "P" as editable.
        /// </summary>
        public bool Editable { get { return Estado == "B"; } }
        public List<FaenaSucursalDTO> Sucursales { get; set; } = new();
        public List<LogisticaProductoDTO> Productos { get; set; } = new();
        /// <summary>
        /// The default dictionary compares zone keys ordinally and case-sensitively.
        /// </summary>
        public Dictionary<string, decimal> TarifasZona { get; set; } = new();
        public decimal CostoFleteTotal { get; set; }
        public bool PrecargadoDesdePedidos { get; set; }
    }

    public class LogisticaAsignacionGuardarDTO
    {
        public string Articulo { get; set; } = string.Empty;
        public short Deposito { get; set; }
        public decimal Kilos { get; set; }
    }

    public class LogisticaGuardarRequestDTO
    {
        public int Faena { get; set; }
        public bool Confirmar { get; set; }
        public List<LogisticaAsignacionGuardarDTO> Asignaciones { get; set; } = new();
    }
}
