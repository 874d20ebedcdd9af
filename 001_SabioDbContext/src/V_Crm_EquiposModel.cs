/*
 * Describes the rows of V_CRM_EQUIPOS as a read-only EF Core entity whose properties are filled by
 * queries. Column binds each property to its column name, Display gives the label a UI shows for
 * it, and MaxLength feeds validation and any schema EF Core generates, without cutting longer
 * strings read from the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Keyless lets EF Core query the object without a primary key, so its rows are never
    /// change-tracked, SaveChanges cannot insert or update them, and two identical rows come back
    /// as two separate instances.
    /// </summary>
    [Table("V_CRM_EQUIPOS")]
    [Keyless]
    public class V_Crm_EquiposModel
    {
        /// <summary>
        /// Numint and Nroser are the only non-nullable value columns here, so a NULL in either
        /// makes reading the row throw, while all other properties take NULL as null.
        /// </summary>
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [MaxLength(100)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [MaxLength(13)]
        [Display(Name = "Cuit")]
        [Column("CUIT")]
        public string? Cuit { get; set; }

        [Display(Name = "Nrosuc")]
        [Column("NROSUC")]
        public int? Nrosuc { get; set; }

        [MaxLength(100)]
        [Display(Name = "Sucursal")]
        [Column("SUCURSAL")]
        public string? Sucursal { get; set; }

        [Display(Name = "Test")]
        [Column("TEST")]
        public short? Test { get; set; }

        [MaxLength(32)]
        [Display(Name = "Id_Equipo")]
        [Column("ID_EQUIPO")]
        public string? Id_Equipo { get; set; }

        [MaxLength(512)]
        [Display(Name = "Descri_Equipo")]
        [Column("DESCRI_EQUIPO")]
        public string? Descri_Equipo { get; set; }

        [Display(Name = "Estado_Equipo")]
        [Column("ESTADO_EQUIPO")]
        public short? Estado_Equipo { get; set; }

        [Display(Name = "Interno")]
        [Column("INTERNO")]
        public short? Interno { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre_Equipo")]
        [Column("NOMBRE_EQUIPO")]
        public string? Nombre_Equipo { get; set; }

        [Display(Name = "Nroser")]
        [Column("NROSER")]
        public int Nroser { get; set; }

        [MaxLength(100)]
        [Display(Name = "Servicio")]
        [Column("SERVICIO")]
        public string? Servicio { get; set; }

        [Display(Name = "Ultver")]
        [Column("ULTVER")]
        public int? Ultver { get; set; }

        /// <summary>
        /// Cant7 and Cant30 are long, wide enough for 64-bit column values that an int property
        /// could not hold.
        /// </summary>
        [Display(Name = "Cant7")]
        [Column("CANT7")]
        public long? Cant7 { get; set; }

        [Display(Name = "Cant30")]
        [Column("CANT30")]
        public long? Cant30 { get; set; }

        [Display(Name = "Nro_Estado")]
        [Column("NRO_ESTADO")]
        public int? Nro_Estado { get; set; }

        [MaxLength(40)]
        [Display(Name = "Estado_Comercial")]
        [Column("ESTADO_COMERCIAL")]
        public string? Estado_Comercial { get; set; }
    }
}
