using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Usuarios con acceso a cada grupo (GRUPO, NUMERO del usuario), como lo lee
/// GestionUsuariosService.ObtenerUsuariosConAccesoAGrupoAsync.
/// </summary>
[Table("GRUPOSUSUARIOS")]
[ClavePrimaria("PK_GRUPOSUSUARIOS")]
public class GruposusuariosModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Grupo")]
    [Column("GRUPO")]
    public short Grupo { get; set; }

    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }
}
