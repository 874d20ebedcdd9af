/*
 * A row of dates, strings and amounts where EsVisible marks seven fields: Fecha, Compro, NroCom,
 * Nombre, NomEst, Monto and Observ.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.Stock
{
	public class Pedido
	{
		/// <summary>
		/// FecVen is a non-nullable DateTime, so an unset value is DateTime.MinValue rather than
		/// null.
		/// </summary>
		public DateTime FecVen { get; set; }

		[EsVisible]
		public DateTime Fecha { get; set; }

		[EsVisible]
		[Display(Name = "Comprobante")]
		public string Compro { get; set; }

		[EsVisible]
		[Display(Name = "Nro. Comprobante")]
		public string NroCom { get; set; }
		/// <summary>
		/// comprobantePDF, Contra, Signo, NomDep, Saldo and Asient carry no EsVisible, unlike their
		/// marked neighbours.
		/// </summary>
		public string comprobantePDF { get; set; }

		[EsVisible]
		public string Nombre { get; set; }

		public string Contra { get; set; }

		[EsVisible]
		[Display(Name = "Estado")]
		public string NomEst { get; set; }
		public string Signo { get; set; }
		public string NomDep { get; set; }

		[EsVisible]
		public decimal Monto { get; set; }

		public decimal Saldo { get; set; }

		[EsVisible]
		public string Observ { get; set; }

		public string Asient { get; set; }

	}
}
