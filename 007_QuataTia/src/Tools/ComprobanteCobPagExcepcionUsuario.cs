/*
 * Exception carrying a message meant for the user; a null message is replaced by the generic save
 * error text.
 */
namespace QuataTia.Tools;

/// <summary>
/// Excepción con un mensaje apto para mostrar al usuario al grabar cobros / pagos.
/// </summary>
public sealed class ComprobanteCobPagExcepcionUsuario : Exception
{
    public string MensajeUsuario { get; }

    public ComprobanteCobPagExcepcionUsuario(string mensajeUsuario)
    {
        MensajeUsuario = mensajeUsuario ?? ComprobanteCobPagMensajes.ErrorGenericoGrabacion;
    }
}
