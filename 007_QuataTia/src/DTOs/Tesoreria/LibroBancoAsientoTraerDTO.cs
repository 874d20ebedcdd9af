/*
 * Shapes an accounting entry for the bank book: a header with number, date and concept, and lines
 * with account, debit, credit, cost center and an optional rate.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class LibroBancoAsientoRenglonDTO
    {
        public short Reglon { get; set; }
        public string Cuenta { get; set; } = string.Empty;
        public string NombreCuenta { get; set; } = string.Empty;
        public decimal Debe { get; set; }
        public decimal Haber { get; set; }
        public string Observ { get; set; }
        public short Cencos { get; set; }
        public decimal? Tasa { get; set; }
    }

    public class LibroBancoAsientoResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        public int Numero { get; set; }
        public System.DateTime Fecha { get; set; }
        public string Concepto { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty rather than null, so an entry with no lines returns an empty list.
        /// </summary>
        public System.Collections.Generic.List<LibroBancoAsientoRenglonDTO> Renglones { get; set; } = new System.Collections.Generic.List<LibroBancoAsientoRenglonDTO>();
    }
}
