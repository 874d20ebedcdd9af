using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de marcas de tarjetas de credito,debito,etc.
    /// </summary>
    [Table(@"TARJETAS")]
    [Descripcion(@"Maestro de marcas de tarjetas de credito,debito,etc.")]
    [ClavePrimaria("PK_TARJETAS")]
    [ClaveForanea("FK_TARJETAS_CTACON", "CTACON", "PLANCUENTAS", "CUENTA", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_TARJETAS_REFERENCE_CUENTAS", "CUENTA", "CUENTAS", "NUMINT", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_TARJETAS_REFERENCE_TIPO_TAR", "TIPO", "TIPO_TARJETA", "NUMERO")]

    public class TarjetasModel
    {
        /// <summary>
        /// Número
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Descripción
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// Tipo
        /// </summary>
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKey(Tabla = "TIPO_TARJETA", Campo = "NUMERO")]
        public short Tipo { get; set; }

        /// <summary>
        /// Cuenta
        /// </summary>
        [Required]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }

        /// <summary>
        /// Descuento
        /// </summary>
        [Required]
        [Display(Name = "Descuento")]
        [Column("DESCUE")]
        [Firebird("PORCENTAJES")]
        [Descripcion("LBL:Descuento")]
        public decimal Descue { get; set; }

        /// <summary>
        /// Cta.Contable
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cta.Contable")]
        [Column("CTACON")]
        [Descripcion("LBL:Cta.Contable")]
        [IsForeignKey(Tabla = "PLANCUENTAS", Campo = "CUENTA")]
        public string? Ctacon { get; set; }

        /// <summary>
        /// Dto.Proveedor
        /// </summary>
        [Display(Name = "Dto.Proveedor")]
        [Column("DESPRO")]
        [Firebird("PORCENTAJES")]
        [Descripcion("LBL:Dto.Proveedor")]
        public decimal? Despro { get; set; }

        /// <summary>
        /// Dias de plazo
        /// </summary>
        [Display(Name = "Dias de plazo")]
        [Column("DIAPAG")]
        [Descripcion("LBL:Dias de plazo")]
        public short? Diapag { get; set; }

        /// <summary>
        /// Dia de cierre
        /// </summary>
        [Display(Name = "Dia de cierre")]
        [Column("FECCIE")]
        [Descripcion("LBL:Dia de cierre")]
        public short? Feccie { get; set; }

        /// <summary>
        /// Dia de pago
        /// </summary>
        [Display(Name = "Dia de pago")]
        [Column("FECPAG")]
        [Descripcion("LBL:Dia de pago")]
        public short? Fecpag { get; set; }

        /// <summary>
        /// Desactivada
        /// </summary>
        [Display(Name = "Desactivada")]
        [Column("DESACT")]
        [Descripcion("TIP:Boolean\nLBL:Desactivada")]
        public bool? Desact { get; set; }

        /// <summary>
        /// Cod.Comercio
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Cod.Comercio")]
        [Column("CODCOM")]
        [Descripcion("LBL:Cod.Comercio")]
        public string? Codcom { get; set; }

        /// <summary>
        /// Nombre Comercio
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "Nombre Comercio")]
        [Column("NOMCOM")]
        [Descripcion("LBL:Nombre Comercio")]
        public string? Nomcom { get; set; }

        /// <summary>
        /// Cod.Tarjeta
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Cod.Tarjeta")]
        [Column("CODIGO")]
        [Descripcion("LBL:Cod.Tarjeta")]
        public string? Codigo { get; set; }

        /// <summary>
        /// Orden
        /// </summary>
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        [Descripcion("LBL:Orden")]
        public short? Orden { get; set; }

        /// <summary>
        /// No edita cuota
        /// </summary>
        [Display(Name = "No edita cuota")]
        [Column("EDICUO")]
        [Descripcion("TIP:Boolean\nLBL:No edita cuota")]
        public bool? Edicuo { get; set; }

        /// <summary>
        /// Cuotas
        /// </summary>
        [Display(Name = "Cuotas")]
        [Column("CANCUO")]
        [Descripcion("LBL:Cuotas")]
        public short? Cancuo { get; set; }
    }
}
