/*
 * A totals summary with Excento, Gravado, IVA and Total as decimals. Saldo is a string, so any
 * arithmetic on it first needs parsing.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.ZENRIVEX
{
    public class CatalogoResumen
    {
        [Display(Name = "Excento")]
        public decimal Excento { get; set; }

        [Display(Name = "Gravado")]
        public decimal Gravado { get; set; }

        [Display(Name = "IVA")]
        public decimal IVA { get; set; }

        [Display(Name = "Total")]
        public decimal Total { get; set; }

        [Display(Name = "Saldo")]
        public string Saldo { get; set; }
    }
}
