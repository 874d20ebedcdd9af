/*
 * Maps DETCANCELATORIOS, which records which application pairs from DETAPLICACIONES took part in a
 * CANCELATORIOS entry. All three integer properties form the primary key, so a given pair is
 * stored at most once per entry.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// ORIGEN and DESTIN reference DETAPLICACIONES as a single composite key, so together they must
    /// match one row there. Each property's own attribute still names only its own column.
    /// </summary>
    [Table("DETCANCELATORIOS")]
    [Descripcion("Es el detalle de los cancelatorios, donde se apunta las detaplicaciones que participaron.")]
    [ClavePrimaria("PK_DETCANCELATORIOS")]
    [ClaveForanea("FK_DETCANCELATORIOS_APLICA", "ORIGEN,DESTIN", "DETAPLICACIONES", "ORIGEN,DESTIN")]
    [ClaveForanea("FK_DETCANCELATORIOS_NUMINT", "NUMINT", "CANCELATORIOS", "NUMINT")]
    public class DetcancelatoriosModel
    {
        // Numint
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        [IsForeignKey(Tabla = "CANCELATORIOS", Campo = "NUMINT")]
        public int Numint { get; set; }

        // Origen
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [IsForeignKey(Tabla = "DETAPLICACIONES", Campo = "ORIGEN")]
        public int Origen { get; set; }

        // Destin
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Destin")]
        [Column("DESTIN")]
        [IsForeignKey(Tabla = "DETAPLICACIONES", Campo = "DESTIN")]
        public int Destin { get; set; }
    }
}
