namespace SabioAPI.Services
{
    public class FiltroCtaCtesModel
    {
        /// <summary>
        /// TIPCTA defaults to 1. Every other field starts at its type default: 0,
        /// DateTime.MinValue, or false.
        /// </summary>
        public FiltroCtaCtesModel() { TIPCTA = 1; }
        public int CUENTA { get; set; }
        public DateTime FECDSD { get; set; }
        public DateTime FECHST { get; set; }
        public bool COMPEN { get; set; }
        public bool REALES { get; set; }
        public bool PRESUP { get; set; }
        public short TIPCTA { get; set; }
        /// <summary>Centro de costo (CuentasCorrientesService).</summary>
        public short NroCtr { get; set; }
        /// <summary>Si FECDSD/FECHST filtran los movimientos: los que llaman siempre pasan el período.</summary>
        public bool FEstado { get; set; } = true;
        /// <summary>Solo comprobantes vencidos con saldo pendiente.</summary>
        public bool FVencidos { get; set; }
    }
}
