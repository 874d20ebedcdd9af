/*
 * Links users to security groups: each row pairs one USUARIOS number with one GRUPOS number, and
 * both are short.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("USUXGRU")]
[Descripcion("Usuarios por cada grupo de seguridad.")]
[ClavePrimaria("PK_USUXGRU")]
[ClaveForanea("FK_USUXGRU_GRUPO", "GRUPO", "GRUPOS", "NUMERO")]
[ClaveForanea("FK_USUXGRU_USUARI", "USUARI", "USUARIOS", "NUMERO")]
public class UsuxgruModel
{
    /// <summary>
    /// Both properties are marked as key, so the pair identifies a row; for example, user 3 in
    /// groups 1 and 2 takes two rows.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Usuari")]
    [Column("USUARI")]
    [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
    public short Usuari { get; set; }

    [IsPrimaryKey]
    [Required]
    [Display(Name = "Grupo")]
    [Column("GRUPO")]
    [IsForeignKey(Tabla = "GRUPOS", Campo = "NUMERO")]
    public short Grupo { get; set; }
}
