/*
 * Maps UNIDADNEGOCIO rows keyed by a short Numero; each row is tied to one EMPRESAS row and one
 * PLANCUENTAS account.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("UNIDADNEGOCIO")]
[Descripcion("Maestro de unidades de negocio. sirve para contabilizar separados uniodades de negocio.")]
[ClavePrimaria("PK_UNIDADNEGOCIO")]
[ClaveForanea("FK_UNIDADNEGOCIO_CTACOS", "CTACOS", "PLANCUENTAS", "CUENTA", AlActualizar = "CASCADE")]
[ClaveForanea("FK_UNIDADNEGOCIO_EMPRES", "EMPRES", "EMPRESAS", "NUMERO")]
public class UnidadnegocioModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    /// <summary>
    /// Required rejects both null and an empty string by default, so despite the string? type a row
    /// needs a non-empty name of at most 40 characters.
    /// </summary>
    [Required]
    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    [Required]
    [Display(Name = "Empresa")]
    [Column("EMPRES")]
    [IsForeignKey(Tabla = "EMPRESAS", Campo = "NUMERO")]
    public short Empres { get; set; }

    /// <summary>
    /// Ctacos must fit in 12 characters. Only its foreign key is declared with AlActualizar =
    /// "CASCADE"; the Empres key has no such setting.
    /// </summary>
    [Required]
    [MaxLength(12)]
    [Display(Name = "Cta.Costo")]
    [Column("CTACOS")]
    [Descripcion("LBL:Cta.Costo")]
    [IsForeignKey(Tabla = "PLANCUENTAS", Campo = "CUENTA")]
    public string? Ctacos { get; set; }
}
