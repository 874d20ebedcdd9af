/*
 * Maps one row of the CHEQUES3 table, the header record of third-party cheques, as a plain entity
 * with no behaviour. The class attributes declare its primary key, a unique key over BANCO, NUMERO
 * and TITULA, foreign keys to BANCOS and MONEDAS, and a key generator named GEN_CHE.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace SabioDbContext;

/// <summary>
/// Cabecera de cheques de terceros.
/// </summary>
[Table("CHEQUES3")]
[Descripcion("Cabecera de cheques de terceros.")]
[ClavePrimaria("PK_CHEQUES3")]
[ClaveUnica("UN_CHEQUES3_1", "BANCO,NUMERO,TITULA")]
[ClaveForanea("FK_CHEQUES3_BANCO", "BANCO", "BANCOS", "NUMERO")]
[ClaveForanea("FK_CHEQUES3_MONEDA", "MONEDA", "MONEDAS", "NUMERO")]
[SabioPkGenerator("GEN_CHE")]
public class Cheques3Model
{
	/// <summary>
	/// This is the only key column. Bank, number and holder together form only a unique key, so the
	/// same cheque number can repeat under another bank or holder.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Nro.Interno")]
	[Column("NUMINT")]
	public int Numint { get; set; }

	[Required]
	[Column("BANCO")]
	[Display(Name = "Banco")]
	[IsForeignKey(Tabla = "BANCOS", Campo = "NUMERO")]
	public short Banco { get; set; }

	[Required]
	[Column("NUMERO")]
	[Display(Name = "Número")]
	public int Numero { get; set; }

	[Required]
	[Column("FECHA")]
	[Display(Name = "Fecha")] 
	public DateTime Fecha { get; set; }

	[Required]
	[Column("FECVEN")]
	[Display(Name = "Fecven")] 
	public DateTime Fecven { get; set; }

	/// <summary>
	/// Monto is required and non-nullable, while Tasa below may be absent.
	/// </summary>
	[Required]
	[Firebird("MONTOS")]
	[Column("MONTO")]
	[Display(Name = "Monto")]
	public decimal Monto { get; set; }

	[Required]
	[Column("MONEDA")]
	[IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")]
	[Display(Name = "Moneda")]
	public short Moneda { get; set; }

	[Firebird("TASAS")]
	[Column("TASA")]
	[Display(Name = "Tasa")] 
	public decimal? Tasa { get; set; }

	/// <summary>
	/// Titula is part of the unique key but is not Required, so it can be null. It holds at most 50
	/// characters.
	/// </summary>
	[Column("TITULA")]
	[MaxLength(50)]
	[Display(Name = "Titula")] 
	public string Titula { get; set; }

	/// <summary>
	/// These flags are nullable, so null is a third state besides true and false.
	/// </summary>
	[Column("NOALAO")]
	[Display(Name = "Noalao")] 
	[Descripcion("TIP:BOOLEAN")]
	public bool? Noalao { get; set; }

	[Column("TERCER")]
	[Display(Name = "Tercer")]
	[Descripcion("TIP:BOOLEAN")]
	public bool? Tercer { get; set; }

	[Column("TRANDE")]
	[Display(Name = "Trande")] 
	public short? Trande { get; set; }

	[Column("TRANID")]
	[Display(Name = "Tranid")] 
	public int? Tranid { get; set; }

	[Column("DOCUME")]
	[Display(Name = "Docume")]
	[Descripcion("TIP:BOOLEAN")]
	public bool? Docume { get; set; }

	/// <summary>
	/// Its Descripcion carries a label line after the type marker.
	/// </summary>
	[Column("E_CHEQ")]
	[Display(Name = "E-Cheque")] 
	[Descripcion("TIP:Boolean\nLBL:E-Cheque")]
	public bool? E_Cheq { get; set; }
}
