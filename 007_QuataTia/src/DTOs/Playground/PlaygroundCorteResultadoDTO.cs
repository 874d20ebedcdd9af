using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// El resultado de un corte: las dos bases que salen, sus tamaños y el cuadre de totales.
    /// </summary>
    public class PlaygroundCorteResultadoDTO
    {
        /// <summary>
        /// Each alias is null when that base does not come out.
        /// </summary>
        public string? AliasHistorica { get; set; }
        public string? AliasProduccion { get; set; }

        /// <summary>
        /// Cuadra sums up the overall balance check; each check is detailed in Cuadre.
        /// </summary>
        public bool Cuadra { get; set; }
        public List<PlaygroundCuadreDTO> Cuadre { get; set; } = new();

        public long TamanoOrigenMb { get; set; }

        /// <summary>
        /// Si el origen es la base en uso y no un respaldo.
        /// </summary>
        public bool OrigenEsProduccion { get; set; }

        public long TamanoHistoricaMb { get; set; }
        public long TamanoProduccionMb { get; set; }
        public long HistoricaAsientos { get; set; }
        public DateTime? HistoricaDesde { get; set; }
        public DateTime? HistoricaHasta { get; set; }
        public long ProduccionAsientos { get; set; }
        public DateTime? ProduccionDesde { get; set; }
        public DateTime? ProduccionHasta { get; set; }

        // Contadores directos del corte.
        public int ComprobantesDeSaldo { get; set; }
        public int SaldosCuentas { get; set; }
        public int SaldosBancos { get; set; }
        public int AjustesDeStock { get; set; }
        public int RenglonesDeStock { get; set; }

        /// <summary>
        /// Starts empty.
        /// </summary>
        public List<string> TablasSinRegla { get; set; } = new();

        public List<string> Avisos { get; set; } = new();
    }
}
