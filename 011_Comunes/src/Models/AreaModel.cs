/*
 * Pairs an area's short Numero with its Nombre; only Numero carries the Finder marker.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    public class AreaModel
    {
        [Display(Name = "Numero")]
        [Finder]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        public string Nombre { get; set; }
    }
}
