/*
 * Holds the fields submitted to save a faena header. Frigorifico, KgVivo and Proveedor are
 * nullable and may be left null, while the rest always carry a value.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaCabeceraGuardarRequestDTO
{
    public int Cabezas { get; set; }
    public DateTime Fecha { get; set; }
    public int? Frigorifico { get; set; }
    public decimal? KgVivo { get; set; }
    public string ModoCompra { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string NumeroFaena { get; set; } = string.Empty;
    public string Obsolmedornes { get; set; } = string.Empty;
    public int PlanFaena { get; set; }
    public int? Proveedor { get; set; }
}
