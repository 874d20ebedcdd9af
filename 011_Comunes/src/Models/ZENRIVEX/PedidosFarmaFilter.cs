/*
 * An order filter whose Cliente and Estado use dropdowns and start at 0. Desde and Hasta each read
 * DateTime.Now on construction, Hasta just after Desde, so the default span is almost zero.
 */
using System;
using System.ComponentModel;

namespace Comunes.Models.ZENRIVEX
{
    public class PedidosFarmaFilter
    {
        [DisplayName("Cliente")]
        [Dropdown]
        public int Cliente { get; set; }

        [DisplayName("Estado")]
        [Dropdown]
        public int Estado { get; set; }

        [DisplayName("Desde")]
        public DateTime Desde { get; set; } = DateTime.Now;

        [DisplayName("hasta")]
        public DateTime Hasta { get; set; } = DateTime.Now;

    }
}
