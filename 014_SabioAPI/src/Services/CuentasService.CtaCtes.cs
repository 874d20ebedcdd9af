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
    }
}
