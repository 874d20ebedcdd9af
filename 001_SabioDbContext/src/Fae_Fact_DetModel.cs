#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_FACT_DET;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Sub-items de la factura del frigorifico.
 */

namespace SabioDbContext
{
    /// <summary>
    /// Each row is one cost item of a cold-store invoice, and it is removed when its FAE_FACTURAS
    /// header is deleted. CONCEP is required and is limited to 'F' (freight), 'C' (quartering), 'M'
    /// (labour), 'B' (bags), 'J' (boxes) or 'E' (packaging plan). Several rows may share a concept
    /// on the same invoice. IMPORTE is the amount of the item alone. It defaults to 0 only when the
    /// column is omitted, so an explicit null is kept as null.
    /// </summary>
    [Table("FAE_FACT_DET")]
    [Descripcion("Sub-items de la factura del frigorifico: cuarteo, mano de obra, bolsas, cajas y flete de entrega.\nGEN: GEN_FAE_FACT_DET")]
    [ClavePrimaria("PK_FAE_FACT_DET")]
    [ClaveForanea("FK_FAE_FACT_DET_FACTUR", "FACTUR", "FAE_FACTURAS", "NUMERO", AlBorrar = "CASCADE")]
    [Indice("IDX_FAE_FACT_DET_FACTUR", "FACTUR")]
    [Chequeo("CK_FAE_FACT_DET_CONCEP", "CHECK (CONCEP IN ('F','C','M','B','J','E'))")]
    [SabioPkGenerator("GEN_FAE_FACT_DET")]
    public class Fae_Fact_DetModel
    {

        #region ==== Propiedades ====

        /// <summary>
        /// Descripción: Numero autogenerado
        /// DB: NUMERO PK int NOT NULL
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Descripción: Encabezado de factura padre
        /// DB: FACTUR int NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Factur")]
        [Column("FACTUR")]
        [IsForeignKey(Tabla = "FAE_FACTURAS", Campo = "NUMERO")]
        public int Factur { get; set; }

        /// <summary>
        /// Descripción: F=Flete C=Cuarteo M=Mano obra B=Bolsas J=Cajas E=Plan envasado
        /// DB: CONCEP char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Concep")]
        [Column("CONCEP")]
        [Firebird("CHAR(1)")]
        public string Concep { get; set; }

        /// <summary>
        /// Descripción: Descripcion
        /// DB: DESCRI varchar(60)
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// Descripción: Absoluto de esta operacion
        /// DB: IMPORTE numeric(18,4)
        /// </summary>
        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public decimal? Importe { get; set; }

        #endregion
    }
}
