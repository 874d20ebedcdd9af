/*
 * Defines the input for a reading: a LecturaDTO header with document, deposit and responsible
 * data, carrying a list of DetalleLecturaDTO lines that each name a serial and a product, with
 * data-annotation attributes supplying the validation messages.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Lecturas;

 public class DetalleLecturaDTO
{
    [Required(ErrorMessage = "El campo 'serialid' es requerido.")]
    public string SERIALID { get; set; } = default!;

    /// <summary>
    /// Range, like the other attributes except Required, treats null as valid, so an omitted
    /// QUANTITY passes.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "El campo 'cantidad' debe ser mayor a 0.")]
    public int? QUANTITY { get; set; }
    public string? CODABR { get; set; }
    public string? CODBAR { get; set; }
    public decimal? WEIGHT { get; set; }

    [Required(ErrorMessage = "El campo 'productid' es requerido.")]
    public string PRODUCTID { get; set; } = default!;
    public string? nropack { get; set; }
    public int? cantxpack { get; set; }
}

public class LecturaDTO
{
    [Required(ErrorMessage = "El campo 'nroint' es requerido")]
    public int NROINT { get; set; } = default!;

    /// <summary>
    /// FECHA is nullable, but Required rejects null, so a request must still send it.
    /// </summary>
    [Required(ErrorMessage = "El campo 'fecha' es requerido")]
    public DateTime? FECHA { get; set; }

    [Required(ErrorMessage = "El campo 'compro' es requerido")]
    public string COMPRO { get; set; } = default!;

    [Required(ErrorMessage = "El campo 'nrocom' es requerido")]
    public string NROCOM { get; set; } = default!;

    [Required(ErrorMessage = "El campo 'deposito' es requerido")]
    public short DEPOSI { get; set; }
    public string? OBSERV { get; set; }

    [Required(ErrorMessage = "El campo 'responsable' es requerido")]
    public short RESPON { get; set; }
    public int? NROCON { get; set; }
    public int? INTDEP { get; set; }
    public short? NRODEP { get; set; }

    /// <summary>
    /// Required only rejects a null list; an empty DetalleLectura still passes.
    /// </summary>
    [Required(ErrorMessage = "El campo 'detallelectura' es requerido.")]
    public List<DetalleLecturaDTO> DetalleLectura { get; set; } = new();
}
