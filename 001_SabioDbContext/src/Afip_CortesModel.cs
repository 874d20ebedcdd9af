/*
 * Maps the AFIP_CORTES table of meat-cut codes used for third-party settlements to a class keyed
 * by a text code of up to 10 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("AFIP_CORTES")]
[Descripcion(@"Son los codigos de cortes de carne que usa la agencia de recaudacion de impuestos ARCA (ex AFIP),
para liquidaciones por cuenta y orden de 3ros.")]
[ClavePrimaria("PK_AFIP_CORTES")]
public class Afip_CortesModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(10)]
    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string Codigo { get; set; }

    /// <summary>
    /// Optional, unlike the code, and capped at 250 characters.
    /// </summary>
    [MaxLength(250)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string Descri { get; set; }

}
