#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

/* Clase Modelo de FAE_DIAS_ENT;
 * Generador: Generador de SpeedyFrame(en python): gen_from_firebird.py & genClaves.py
 * Creado: 2026-05-29 16:05:07;
 * Comentarios: Matriz parametrizable de dia de entrega por presentacion.
 */

namespace SabioDbContext
{
    /// <summary>
    /// This table resolves the delivery day from a slaughter day (DIAFAE) and a half-carcass
    /// presentation (PRESEN). The unique key on (DIAFAE, PRESEN) allows one answer per pair. DIAFAE
    /// only takes 1 to 3 and PRESEN only takes six codes, so the matrix holds at most 3 x 6 = 18
    /// rows. DIAENT is checked to 1..5 (Monday to Friday), so a Saturday or Sunday delivery cannot
    /// be stored without changing CK_FAE_DIASENT_DIAENT. SEMSIG is 'S' or 'N' and defaults to 'N'.
    /// FAMILI must be 'G' or 'J' and has no default, so every insert has to supply it.
    /// </summary>
    [Table("FAE_DIAS_ENT")]
    [Descripcion("Matriz parametrizable dia de faena x presentacion que resuelve el dia de entrega. Nunca cae sabado ni domingo.\nGEN: GEN_FAE_DIAS_ENT")]
    [ClavePrimaria("PK_FAE_DIAS_ENT")]
    [ClaveUnica("UQ_FAE_DIASENT", "DIAFAE,PRESEN")]
    [Chequeo("CK_FAE_DIASENT_DIAENT", "CHECK (DIAENT BETWEEN 1 AND 5)")]
    [Chequeo("CK_FAE_DIASENT_DIAFAE", "CHECK (DIAFAE IN (1,2,3))")]
    [Chequeo("CK_FAE_DIASENT_FAMILI", "CHECK (FAMILI IN ('G','J'))")]
    [Chequeo("CK_FAE_DIASENT_PRESEN", "CHECK (PRESEN IN ('M','Q','C','P','H','S'))")]
    [Chequeo("CK_FAE_DIASENT_SEMSIG", "CHECK (SEMSIG IN ('S','N'))")]
    [SabioPkGenerator("GEN_FAE_DIAS_ENT")]
    public class Fae_Dias_EntModel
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
        /// Descripción: 1=Lunes 2=Martes 3=Miercoles.
        /// DB: DIAFAE short NOT NULL UNIQUE.DIAS_ENT static.UQ_FAE_DIASENT
        /// </summary>
        [Required]
        [Display(Name = "Diafae")]
        [Column("DIAFAE")]
        public short Diafae { get; set; }

        /// <summary>
        /// Descripción: Presentacion de la media res
        /// DB: PRESEN char(1) NOT NULL UNIQUE.DIAS_ENT static.UQ_FAE_DIASENT
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Presen")]
        [Column("PRESEN")]
        [Firebird("CHAR(1)")]
        public string Presen { get; set; }

        /// <summary>
        /// Descripción: Dia de entrega 1..5 (Lun..Vie). Nunca sabado ni domingo.
        /// DB: DIAENT short NOT NULL
        /// </summary>
        [Required]
        [Display(Name = "Diaent")]
        [Column("DIAENT")]
        public short Diaent { get; set; }

        /// <summary>
        /// Descripción: S si el dia cae en semana de sigatoka.
        /// DB: SEMSIG char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Semsig")]
        [Column("SEMSIG")]
        [Firebird("CHAR(1)")]
        [Defecto("'N'")]
        public string Semsig { get; set; }

        /// <summary>
        /// Descripción: Familia con la que se estabiliza la jornada: G=Ganado J=Jabali.
        /// DB: FAMILI char(1) NOT NULL
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Famili")]
        [Column("FAMILI")]
        [Firebird("CHAR(1)")]
        public string Famili { get; set; }

        #endregion
    }
}
