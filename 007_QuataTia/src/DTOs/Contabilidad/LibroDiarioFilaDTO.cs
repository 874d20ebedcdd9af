/*
 * Describes one Libro Diario line. Header values such as Asiento, Numero, Fecha, Concepto, Compro
 * and Nrocom repeat on each line next to Reglon, Cuenta, Cencos, Debe and Haber. It also carries
 * Oculta and Presupuesto flags, Origen, Subtipo and Titular, and most texts may be null.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroDiarioFilaDTO
{
    public int Asiento { get; set; }
    public short Cencos { get; set; }
    public string? Compro { get; set; }
    public string? Concepto { get; set; }
    public string? Cuenta { get; set; }
    public decimal Debe { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Haber { get; set; }
    public string? Nombre { get; set; }
    public string? NombreCentro { get; set; }
    public string? Nrocom { get; set; }
    public int Numero { get; set; }
    public bool Oculta { get; set; }
    public short Origen { get; set; }
    public bool Presupuesto { get; set; }
    public short Reglon { get; set; }
    public int Subtipo { get; set; }
    public string? Titular { get; set; }
}
