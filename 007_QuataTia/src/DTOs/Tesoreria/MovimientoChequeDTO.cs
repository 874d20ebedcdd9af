/*
 * Carries check movement rows, with nullable date and text fields, and wraps them in a response
 * whose Items list starts empty.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class MovimientoChequeDTO
    {
        public int Asient { get; set; }
        public short Reglon { get; set; }
        public System.DateTime? Fecha { get; set; }
        public string? Estado { get; set; }
        public string? Compro { get; set; }
        public string? Nrocom { get; set; }
        public string? Titula { get; set; }
        public string? Nomcaj { get; set; }
        public short Numest { get; set; }
        public int Numint { get; set; }
        public short Destin { get; set; }
        public string? Detail { get; set; }
        public System.DateTime? Fii { get; set; }
    }

    public class MovimientosChequeResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        /// <summary>
        /// Initialized empty, so a response without movements still returns a list instead of null.
        /// </summary>
        public System.Collections.Generic.List<MovimientoChequeDTO> Items { get; set; } = new System.Collections.Generic.List<MovimientoChequeDTO>();
    }
}
