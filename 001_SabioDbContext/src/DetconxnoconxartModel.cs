/*
 * Maps DETCONXNOCONXART, which pairs a line of DETMOVCONTABLES with a line of DETMOVNOCONART. This
 * lets applied quantities and balances be traced between accounting and non-accounting documents.
 * Asient, Reglon and Numint together form the primary key.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// ASIENT and REGLON reference DETMOVCONTABLES as one pair, so both must be given together.
    /// Reglon is a 16-bit short while Asient is an int. Oricon is the only optional column and is
    /// outside every key.
    /// </summary>
    [Table("DETCONXNOCONXART")]
    [Descripcion("Esta tabla registra las aplicaciones por reglas entre contables y no contables. Por ejemplo es clave para el workflow de productos Pedidos, Remitados y Facturados para saber el saldo y lo aplicado en cada etapa.")]
    [ClavePrimaria("PK_DETCONXNOCONXART")]
    [ClaveForanea("FK_DETCONXN_ASIENT", "ASIENT,REGLON", "DETMOVCONTABLES", "ASIENT,REGLON")]
    [ClaveForanea("FK_DETCONXN_NUMINT", "NUMINT", "DETMOVNOCONART", "NUMINT")]
    public class DetconxnoconxartModel
    {
        // Asient
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "ASIENT")]
        public int Asient { get; set; }

        // Reglon
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
        public short Reglon { get; set; }

        // Numint
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        [IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
        public int Numint { get; set; }

        // Oricon
        [Display(Name = "Oricon")]
        [Column("ORICON")]
        public short? Oricon { get; set; }
    }
}
