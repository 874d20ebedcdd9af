/*
 * Maps MOVCUPONES rows, each recording a state change of a card coupon against a journal line. The
 * key is NUMINT plus ASIENT, so a coupon appears at most once per journal entry. ASIENT together
 * with REGLON must match a DETASIENTOS line.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

#pragma warning disable CS1591

[Table("MOVCUPONES")]
[Descripcion("Movimientos de cambio de estado de cupones de tarjeta.")]

[ClavePrimaria("PK_MOVCUPONES")]
[ClaveForanea("FK_MOVCUPON_REFERENCE_CUPONES", "NUMINT", "CUPONES", "NUMINT")]
[ClaveForanea("FK_MOVCUPON_REFERENCE_DETASIEN", "ASIENT,REGLON", "DETASIENTOS", "NUMERO,REGLON")]
[ClaveForanea("FK_MOVCUPON_REFERENCE_ESTADOS_", "ESTADO", "ESTADOS_TAR", "NUMERO")]

[Indice("IDX_MOVCUPONES_CAJA","CAJA")]

public class MovcuponesModel
	{
        #region Campos

        [IsPrimaryKey][IsForeignKey(Tabla = "CUPONES", Campo = "NUMINT")]
		[Required]
		[Display(Name = "Nro.Interno")]
		[Column("NUMINT")]
		public int Numint { get; set; }

		
		[IsPrimaryKey][IsForeignKey(Tabla = "DETASIENTOS", Campo = "NUMERO")]
		[Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		public int Asient { get; set; }

        /// <summary>
        /// Not part of the key: it only picks which line of that entry the change belongs to,
        /// through the composite foreign key.
        /// </summary>
        [IsForeignKey(Tabla = "DETASIENTOS", Campo = "REGLON")]
		[Required]
		[Display(Name = "Renglón")]
		[Column("REGLON")]
		public short Reglon { get; set; }
	

		[Column("ESTADO")]
		[IsForeignKey(Tabla = "ESTADOS_TAR", Campo = "NUMERO")]
		[Required]
		[Display(Name = "Estado")]
		public short Estado { get; set; }
	

		/// <summary>
		/// Nullable in C#, so a new object holds null. The declared default is the Firebird literal
		/// 'NOW', which stands for the current timestamp.
		/// </summary>
		[Defecto("'NOW'")]
		[Column("FECHA")]
		[Display(Name = "Fecha")]
		public DateTime? Fecha { get; set; }


		/// <summary>
		/// Non-nullable with a declared default of 1, and indexed through IDX_MOVCUPONES_CAJA.
		/// </summary>
		[Defecto("1")]
		[Column("CAJA")]
		[Required]
		[Display(Name = "Caja")]
		public int Caja { get; set; }
		#endregion
	}
