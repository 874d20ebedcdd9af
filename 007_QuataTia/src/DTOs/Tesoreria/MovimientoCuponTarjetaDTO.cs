/*
 * One card coupon movement row. Its first ten fields have the same names and types as the check
 * movement row, and it adds nullable fields named Tadoct, Punven, CodCli and NomCli.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class MovimientoCuponTarjetaDTO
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
        public string? Tadoct { get; set; }
        public short? Punven { get; set; }
        public int? CodCli { get; set; }
        public string? NomCli { get; set; }
    }
}
