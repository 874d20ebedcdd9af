/*
 * Maps CONCEPTOS_CASH rows, each tying a code from CODIGOS_CASH to a TIPO_CASH type and a
 * GRUPO_CASH group through three declared foreign keys. Codigo is not the key: only Numint is
 * marked IsPrimaryKey, so several rows may share one code and differ by their internal number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("CONCEPTOS_CASH")]
    [ClavePrimaria("PK_CONCEPTOS_CASH")]
    [ClaveForanea("FK_CONCEPTO_REFERENCE_CODIGOS_", "CODIGO", "CODIGOS_CASH", "CODIGO")]
    [ClaveForanea("FK_CONCEPTO_REFERENCE_GRUPO_CA", "GRUPO", "GRUPO_CASH", "NUMERO")]
    [ClaveForanea("FK_CONCEPTO_REFERENCE_TIPO_CAS", "TIPO", "TIPO_CASH", "NUMERO")]
    public class Conceptos_CashModel
    {
        [Required(AllowEmptyStrings = false)]
        [MaxLength(10)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        [IsForeignKey(Tabla = "CODIGOS_CASH", Campo = "CODIGO")]
        public string Codigo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// Required on the short Tipo and Grupo always passes, so 0 is accepted by validation and
        /// only the foreign key can reject it.
        /// </summary>
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKey(Tabla = "TIPO_CASH", Campo = "NUMERO")]
        public short Tipo { get; set; }

        [Required]
        [Display(Name = "Grupo")]
        [Column("GRUPO")]
        [IsForeignKey(Tabla = "GRUPO_CASH", Campo = "NUMERO")]
        public short Grupo { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Keeps a formula as text of up to 200 characters; nothing here evaluates it.
        /// </summary>
        [MaxLength(200)]
        [Display(Name = "Fórmula")]
        [Column("FORMUL")]
        public string? Formul { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }
    }
}
