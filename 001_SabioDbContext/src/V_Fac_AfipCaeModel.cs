using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Vista de los CAE pedidos a AFIP por comprobante (solo lectura, sin clave): talonario/boca, número de CAE,
    /// vencimiento, números fiscal y de AFIP y si el comprobante está anulado. Columnas las que lee
    /// ComprobantesAdminService (ListarTalonariosAsync, EliminarTalonarioAsync).
    /// </summary>
    [Keyless]
    [Table("V_FAC_AFIPCAE")]
    public class V_Fac_AfipCaeModel
    {
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string? Compro { get; set; }

        [Display(Name = "Talonario")]
        [Column("NUMEROTALONARIO")]
        public short Numerotalonario { get; set; }

        [Display(Name = "Nro. CAE")]
        [Column("NROCAE")]
        public string? Nrocae { get; set; }

        [Display(Name = "Vencimiento CAE")]
        [Column("VENCCAE")]
        public DateTime? Venccae { get; set; }

        [Display(Name = "Nro. fiscal")]
        [Column("NROFISCAL")]
        public int? Nrofiscal { get; set; }

        [Display(Name = "Nro. AFIP")]
        [Column("NROAFIP")]
        public int? Nroafip { get; set; }

        [Display(Name = "Anulado")]
        [Column("ANULADO")]
        public bool? Anulado { get; set; }
    }
}
