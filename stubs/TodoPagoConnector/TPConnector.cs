// Stand-in for TodoPagoConnector.TPConnector (the TodoPago card-payment gateway client; the gateway is an outside server that cannot be reached here): no payment is ever authorised.
using System.Collections.Generic;

namespace TodoPagoConnector;

/// <summary>
/// Cliente del gateway de pagos TodoPago. Esta versión no llega al gateway: las credenciales vuelven
/// vacías y cada pedido de autorización se contesta como rechazado (StatusCode distinto de -1).
/// </summary>
public class TPConnector
{
    /// <summary>Código con que se contesta un pedido que no se autoriza: el gateway no está disponible.</summary>
    public const int StatusRechazado = 99999;

    public string Mode { get; }

    public Dictionary<string, string> Headers { get; }

    public string Authorization { get; private set; }

    public TPConnector(string mode, Dictionary<string, string> httpHeader)
    {
        Mode = mode;
        Headers = httpHeader ?? new Dictionary<string, string>();
    }

    /// <summary>Devuelve el usuario con su clave de API y comercio: sin gateway, quedan vacíos.</summary>
    public Model.User getCredentials(Model.User user)
    {
        if (user == null || string.IsNullOrEmpty(user.getUser()) || string.IsNullOrEmpty(user.getPassword()))
        {
            throw new Exceptions.EmptyFieldException("Usuario o clave vacios");
        }
        return new Model.User(user.getUser(), user.getPassword());
    }

    public void setAuthorize(string apiKey)
    {
        Authorization = apiKey;
        Headers["Authorization"] = apiKey;
    }

    public Dictionary<string, object> SendAuthorizeRequest(Dictionary<string, string> comercio, Dictionary<string, string> operacion)
    {
        return Rechazo();
    }

    public object GetAuthorizeAnswer(Dictionary<string, string> opciones)
    {
        return Rechazo();
    }

    private static Dictionary<string, object> Rechazo()
    {
        return new Dictionary<string, object>
        {
            { "StatusCode", StatusRechazado },
            { "StatusMessage", "Pago rechazado: el gateway de pagos no esta disponible" },
            { "RequestKey", string.Empty },
            { "URL_Request", string.Empty }
        };
    }
}
