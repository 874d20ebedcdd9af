namespace SabioAPI.Services
{
    /// <summary>
    /// Bits de la columna ESTADO de los comprobantes, como los compara CobrosPagosService
    /// ((estado &amp; bit) = bit). Baja y Cancelados son los bits 4 y 8 que la misma consulta
    /// excluye en las aplicaciones (PROSALAES); los demás toman los bits libres.
    /// </summary>
    [Flags]
    public enum EstadoComprobanteValidacionDb
    {
        Validado = 1,
        Facturado = 2,
        Baja = 4,
        Cancelados = 8,
        Agendado = 16
    }
}
