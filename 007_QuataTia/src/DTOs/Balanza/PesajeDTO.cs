/*
 * One weighing record that holds both the tare and the gross reading, each with its own date and
 * time.
 */
namespace QuataTia.DTOs.Balanza;

public class PesajeDTO
{
    public bool Anulad { get; set; }
    public decimal Bruto { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string Compro { get; set; } = string.Empty;
    public int? Ctacte { get; set; }
    public DateTime? Fecbru { get; set; }
    public DateTime? Fectar { get; set; }
    /// <summary>
    /// Dates and times are separate nullable fields, so a record can carry the tare stamps while
    /// the gross stamps are still null.
    /// </summary>
    public TimeSpan? Horbru { get; set; }
    public TimeSpan? Hortar { get; set; }
    public int? Lugcar { get; set; }
    public short? Numcho { get; set; }
    public int Numint { get; set; }
    public int Numobr { get; set; }
    public int Numrem { get; set; }
    public int? Numtra { get; set; }
    public short? Numveh { get; set; }
    public string Observ { get; set; } = string.Empty;
    public decimal Tara { get; set; }
}
