/*
 * Link table assigning USUARIOS entries (USUARI) to a PICKING row (NROPIC); both columns together
 * form the key, so a picking may list several users.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PICKING_USER")]
    [ClavePrimaria("PK_PICKING_USER")]
    [ClaveForanea("FK_PICKING_USER_1", "NROPIC", "PICKING", "NUMINT")]
    [ClaveForanea("FK_PICKING_USER_2", "USUARI", "USUARIOS", "NUMERO")]
    public class Picking_UserModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nropic")]
        [Column("NROPIC")]
        [IsForeignKey(Tabla = "PICKING", Campo = "NUMINT")]
        public int Nropic { get; set; }

        /// <summary>
        /// A short, so the values stored here range from -32768 to 32767, narrower than the int
        /// NROPIC.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short Usuari { get; set; }

    }
}
