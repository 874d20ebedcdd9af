using Microsoft.AspNetCore.Http;

namespace SabioAPI.Services.TiendaActividad
{
    /// <summary>
    /// Registro de lo que pasa en la tienda web. Es la entrada que llaman las tiendas al visitarla
    /// y los flujos que casi nada más arrancan. Las lecturas van en
    /// <see cref="ITiendaActividadService"/>.
    /// </summary>
    public interface ITiendaActividadRegistro
    {
        /// <summary>
        /// Si lleva el cookie de sesión del origen. Sirve para decidir si se muestra el banner de
        /// cookies antes de tocar nada más.
        /// </summary>
        bool Registra(HttpContext http);

        /// <summary>
        /// Anota un evento. Nunca tira error: si no puede grabar sigue, porque lo que se pierde no
        /// vale que se caiga la página del visitante.
        /// </summary>
        void Registrar(HttpContext http, TiendaEventoNuevo evento);

        /// <summary>El ingreso exitoso de un cliente o un vendedor de la tienda web.</summary>
        void RegistrarIngreso(HttpContext http, string alias, short tipoUsuario, int usuario);

        /// <summary>
        /// El ingreso que falló. El motivo queda entre las alertas, porque un cliente que intenta y
        /// no entra es la señal que más rápido salta y la que menos se ve.
        /// </summary>
        void RegistrarFallido(HttpContext http, string alias, short tipoUsuario, string usuario,
            string motivo);

        /// <summary>Un aviso con texto y datos propios, con el mismo nivel de esfuerzo que el resto.</summary>
        void RegistrarAviso(string alias, int cuenta, string texto, string datos);

        /// <summary>
        /// Anota en lote lo que trajo una visita ya vencida. Va por el mismo lugar que suma el
        /// resumen y llena la visita con el desglose. Nunca tira error; devuelve cuántos grabó.
        /// </summary>
        int RegistrarDelPortal(HttpContext http, QuataTia.DTOs.TiendaActividad.TiendaEventosPortalRequestDTO pedido);
    }
}
