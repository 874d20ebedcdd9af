namespace RalbeTia.Sdk.Providers;

/// <summary>Falla del proveedor de modelos: red, modelo no disponible, o cuota agotada.</summary>
public class ModelProviderException : Exception
{
    /// <summary>
    /// Carries network, unavailable-model and exhausted-quota failures; the inner exception keeps
    /// the transport cause.
    /// </summary>
    public ModelProviderException(string message) : base(message) { }
    /// <summary>
    /// Refusals subclass this so callers can catch every provider failure in one place.
    /// </summary>
    public ModelProviderException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// El modelo se negó a contestar (cada proveedor dice esto de su lado). Es, en el cliente, una
/// decisión: el decorador de resiliencia NO lo reintenta —la negativa es del modelo, no del servicio—
/// y es la falla que abre la puerta del modelo de respaldo, porque reintentar es pedir la misma negativa.
/// </summary>
public sealed class ModelRefusalException(string message) : ModelProviderException(message);
