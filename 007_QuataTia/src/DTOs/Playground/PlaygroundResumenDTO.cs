/*
 * Summarizes one playground base, named by alias. It holds record counts, the Contables and
 * NoContables totals with the latest date and a per-month breakdown, and two store flags.
 */
using System;
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundResumenDTO : ResponseModelDTO
    {
        public string Alias { get; set; } = string.Empty;

        public int Articulos { get; set; }
        public int ConFoto { get; set; }
        public int Clientes { get; set; }
        public int Proveedores { get; set; }
        public int Vendedores { get; set; }
        public int Usuarios { get; set; }
        public int Depositos { get; set; }
        public int Listas { get; set; }

        public int Contables { get; set; }
        public int NoContables { get; set; }
        /// <summary>
        /// Ultimo is nullable, so a base with nothing recorded can report no date.
        /// </summary>
        public DateTime? Ultimo { get; set; }
        /// <summary>
        /// Each PlaygroundMesDTO holds the same two counts for a single month.
        /// </summary>
        public List<PlaygroundMesDTO> PorMes { get; set; } = new();

        public bool TieneTienda { get; set; }
        public bool TiendaActiva { get; set; }
    }
}
