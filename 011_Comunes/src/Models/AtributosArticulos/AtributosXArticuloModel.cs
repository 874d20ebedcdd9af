/*
 * Holds one attribute of one article, as a number, a name and a value; only the name and value
 * carry a Display label.
 */
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.AtributosArticulos
{
    public class AtributosXArticuloModel
    {
        public int NUMERO_ATRIBUTO { get; set; }
        public string CODART { get; set; }
        [Display(Name = "Atributo")]
        public string NOMBRE_ATRIBUTO { get; set; }
        [Display(Name = "Valor")]
        public string VALOR_ATRIBUTO { get; set; }
    }
}
