/*
 * Maps BILLETES. Each row holds the counted quantity for one cash movement and currency type,
 * keyed by the pair Caja and Tipo.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Only the MOVCAJAS key sets AlBorrar to CASCADE. The TIPOMONEDAS key sets neither AlBorrar nor
/// AlActualizar.
/// </summary>
[Table("BILLETES")]
[Descripcion("Es para registrar el arqueo de billetes en el cierre de un turno de caja.")]
[ClavePrimaria("PK_BILLETES")]
[ClaveForanea("FK_BILLETES_CAJA", "CAJA", "MOVCAJAS", "NROMOV", AlBorrar = "CASCADE")]
[ClaveForanea("FK_BILLETES_TIPO", "TIPO", "TIPOMONEDAS", "NUMERO")]
public class BilletesModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Caja")]
    [Column("CAJA")] [IsForeignKey(Tabla = "MOVCAJAS", Campo = "NROMOV")]
    public int Caja { get; set; }

    [IsPrimaryKey, Required]
    [Display(Name = "Tipo")]
    [Column("TIPO")] [IsForeignKey(Tabla = "TIPOMONEDAS", Campo = "NUMERO")]
    public short Tipo { get; set; }

    [Required]
    [Display(Name = "Cantidad")]
    [Column("CANTID")]
    public short Cantid { get; set; }
}
