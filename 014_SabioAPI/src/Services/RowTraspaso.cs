using System.ComponentModel.DataAnnotations.Schema;

namespace SabioAPI.Services
{
    /// <summary>
    /// Fila de la consulta de comprobantes pendientes de aplicar de CobrosPagosService
    /// (Comprobantes_A_Traspasar con su total y su moneda), con los nombres de columna que
    /// devuelve el SELECT. Lo que la consulta no trae queda sin mapear y en nulo: el saldo se toma
    /// entonces del total.
    /// </summary>
    public class RowTraspaso
    {
        [Column("asient")] public int Asient { get; set; }
        [Column("fecha")] public DateTime Fecha { get; set; }
        [Column("fecven")] public DateTime? Fecven { get; set; }
        [Column("compro")] public string? Compro { get; set; }
        [Column("signo")] public string? Signo { get; set; }
        [Column("total")] public decimal Total { get; set; }
        [Column("numcom")] public string? Nrocom { get; set; }
        [Column("tipcom")] public short? Tipcom { get; set; }
        [Column("alicu1")] public decimal? Alicu1 { get; set; }
        [Column("neto1")] public decimal? Neto1 { get; set; }
        [Column("tasa")] public decimal? Tasa { get; set; }
        [Column("neto2")] public decimal? Neto2 { get; set; }
        [Column("nograb")] public decimal? Nograb { get; set; }
        [Column("retiva")] public decimal? Retiva { get; set; }
        [Column("observ")] public string? Observ { get; set; }
        [Column("moneda")] public short? Moneda { get; set; }
        [Column("nommon")] public string? NomMon { get; set; }
        [Column("nrodes")] public string? Nrodes { get; set; }

        [NotMapped] public decimal? MontoVista { get; set; }
        [NotMapped] public int? Contra { get; set; }
        [NotMapped] public decimal? Tracbu { get; set; }
        [NotMapped] public string? Compor { get; set; }
        [NotMapped] public decimal? Iva1 { get; set; }
        [NotMapped] public decimal? Iva2 { get; set; }
    }
}
