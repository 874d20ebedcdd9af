/*
 * Maps AFIP_CORTES_REMITOS, the meat-cut codes for meat delivery notes, keyed by a code of up to
 * 20 characters, twice the 10 that AFIP_CORTES allows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("AFIP_CORTES_REMITOS")]
[Descripcion(@"Son los codigos de cortes de carne que usa la agencia de recaudacion de impuestos ARCA (ex AFIP),
para remitos carnicos.")]
[ClavePrimaria("PK_AFIP_CORTES_REMITOS")]
public class Afip_Cortes_RemitosModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string Codigo { get; set; }

    /// <summary>
    /// Optional description, capped at 250 characters.
    /// </summary>
    [MaxLength(250)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string Descri { get; set; }

}
