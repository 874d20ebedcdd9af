/*
 * Holds the Desposte part of HaciendaResultadosDTO: ingreso and output kilos, merma, FleteEntrega,
 * MoTotal, ProrrateoCuarteo, Total and the nested Insumos breakdown.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosDesposteDTO
{
    public decimal FleteEntrega { get; set; }
    public bool IncluyeCare { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public HaciendaResultadosInsumosDTO Insumos { get; set; }
    public decimal KgCare { get; set; }
    public decimal KgGondola { get; set; }
    public decimal KgIngreso { get; set; }
    public decimal KgNobles { get; set; }
    public decimal KgPiernaCortito { get; set; }
    public decimal KgSinFlete { get; set; }
    public decimal MermaKg { get; set; }
    public decimal MermaPct { get; set; }
    public decimal MoTotal { get; set; }
    public decimal ProrrateoCuarteo { get; set; }
    public decimal Total { get; set; }
}
