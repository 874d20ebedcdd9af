/*
 * PedidosFilter holds the criteria for an order list: a client and a state, both marked Finder,
 * and a date range. Pedidos is one row of that list. Its first seven properties carry EsVisible,
 * while Obsolmedorn, Tasa and Neto have only a Display label.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.Cuentas
{
    public class PedidosFilter
    {
        /// <summary>
        /// Cliente and Estado have no initializer, so both start at 0.
        /// </summary>
        [DisplayName("Cliente")]
        [Finder]
        public int Cliente { get; set; }

        [DisplayName("Estado")]
        [Finder]
        public int Estado { get; set; }

        /// <summary>
        /// AddDays(-15) keeps the time of day, so a filter built at 09:30 covers 09:30 fifteen days
        /// earlier through 09:30 now.
        /// </summary>
        [DisplayName("Desde")]
        public DateTime Desde { get; set; } = DateTime.Now.AddDays(-15);

        [DisplayName("hasta")]
        public DateTime Hasta { get; set; } = DateTime.Now;

    }
    public class Pedidos
    {
        [Display(Name = "Asiento")]
        [EsVisible]
        public int Asiento { get; set; }
        [Display(Name = "Fecha")]
        [EsVisible]
        public DateTime Fecha { get; set; }
        [Display(Name = "Concepto")]
        [EsVisible]
        public string Concepto { get; set; }
        [Display(Name = "Días")]
        [EsVisible]
        public int Dias { get; set; }
        [Display(Name = "Debe")]
        [EsVisible]
        public decimal Debe { get; set; }
        [Display(Name = "Haber")]
        [EsVisible]
        public decimal Haber { get; set; }
        [Display(Name = "Saldo")]
        [EsVisible]
        public decimal Saldo { get; set; }
        [Display(Name = "Observación")]
        public string Obsolmedorn { get; set; }
        [Display(Name = "Tasa")]
        public decimal Tasa { get; set; }
        [Display(Name = "Neto")]
        public decimal Neto { get; set; }
    }
}
