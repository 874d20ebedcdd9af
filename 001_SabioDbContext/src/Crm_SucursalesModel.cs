using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Client branches, keyed by NUMERO together with CUENTA, so NUMERO only needs to be unique
    /// within one account. CRM_SERVICIOS_CUENTA references this table through both columns.
    /// </summary>
    [Table("CRM_SUCURSALES")]
    [Descripcion("Modulo CRM. Son las sucursales de los clientes. Se dan de alta automaticamente al validar suscripcion")]
    [ClavePrimaria("PK_CRM_SUCURSALES")]
    [ClaveForanea("FK_CRM_SUCURSALES_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
    public class Crm_SucursalesModel
    {
        /// <summary>
        /// secuencial autoincremental
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// primary key hereda del maestro
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Cuenta"), Column("CUENTA"), Comunes.Models.IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }
        /// <summary>
        /// nombre de la sucursal
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
        /// <summary>
        /// Nullable status. The code defines no values for it here.
        /// </summary>
        [Display(Name = "Estado"), Column("ESTADO")]
        public short? Estado { get; set; }
        /// <summary>
        /// base de datos que le corresponde a la sucursal
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Base"), Column("BASE")]
        public string Base { get; set; }
        /// <summary>
        /// si esta en 1 el modo de trabajo del sistema es en pruebas para los programadores
        /// </summary>
        [Display(Name = "Test"), Column("TEST")]
        public short? Test { get; set; }
        /// <summary>
        /// ultima ip detectada ya sea de api o de pagina web de crm
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Lastip"), Column("LASTIP")]
        public string Lastip { get; set; }
        /// <summary>
        /// coordenadas donde se instalo el equipo
        /// </summary>
        [Display(Name = "Latitud"), Column("LATITUD")]
        public double? Latitud { get; set; }
        /// <summary>
        /// This pairs with Latitud and both come from the install location. Either one can be null
        /// on its own, so callers should check both.
        /// </summary>
        [Display(Name = "Longitud"), Column("LONGITUD")]
        public double? Longitud { get; set; }
        /// <summary>
        /// Free text, up to 250 characters.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Descripcion"), Column("DESCRIPCION")]
        public string Descripcion { get; set; }
    }
}
