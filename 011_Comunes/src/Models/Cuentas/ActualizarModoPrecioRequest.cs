/*
 * Request body that carries a single integer price mode.
 */
namespace Comunes.Models.Cuentas
{
    public class ActualizarModoPrecioRequest
    {
        public int ModoPrecio { get; set; }
    }
}
