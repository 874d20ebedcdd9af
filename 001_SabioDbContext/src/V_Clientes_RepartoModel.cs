/*
 * Maps rows of V_CLIENTES_REPARTO onto V_Clientes_RepartoModel for read-only EF Core queries, and
 * attributes bind each property to its column. As a keyless type, its rows are never tracked or
 * saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    [Keyless]
    [Table("V_CLIENTES_REPARTO")]
    public class V_Clientes_RepartoModel
    {

        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Required adds no check on a non-nullable int, which always holds a value (0 by default);
        /// a NULL in IDCLIENTE makes the read throw.
        /// </summary>
        [Required]
        [Display(Name = "Idcliente")]
        [Column("IDCLIENTE")]
        public int Idcliente { get; set; }

        [MaxLength(100)]
        [Display(Name = "Razonsocial")]
        [Column("RAZONSOCIAL")]
        public string Razonsocial { get; set; }

        /// <summary>
        /// Validation accepts at most 13 characters here, so a 14-character value fails.
        /// </summary>
        [MaxLength(13)]
        [Display(Name = "Cuit")]
        [Column("CUIT")]
        public string Cuit { get; set; }

        [MaxLength(100)]
        [Display(Name = "Direccion")]
        [Column("DIRECCION")]
        public string Direccion { get; set; }

        [MaxLength(40)]
        [Display(Name = "Localidad")]
        [Column("LOCALIDAD")]
        public string Localidad { get; set; }

        [MaxLength(40)]
        [Display(Name = "Telefono")]
        [Column("TELEFONO")]
        public string Telefono { get; set; }

        [MaxLength(40)]
        [Display(Name = "Telefonocontacto")]
        [Column("TELEFONOCONTACTO")]
        public string Telefonocontacto { get; set; }

        [MaxLength(250)]
        [Display(Name = "Mail")]
        [Column("MAIL")]
        public string Mail { get; set; }

        [MaxLength(40)]
        [Display(Name = "Responsable")]
        [Column("RESPONSABLE")]
        public string Responsable { get; set; }

        /// <summary>
        /// Activo is a nullable int, so a NULL in ACTIVO comes back as null rather than 0.
        /// </summary>
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        public int? Activo { get; set; }
    }
}
