namespace SabioAPI.Interfaces;

/// <summary>Borrado en cascada del Buscador de Comprobantes (hechos de comprobantes.asp clase 3).</summary>
public interface IComprobantesBorradoCascadaService
{
    /// <returns>"OK" o el texto del aviso que el cliente le pregunta al operador.</returns>
    Task<string> EliminarAsync(string alias, int asient, string tabla, string compro, short tipcom);

    /// <summary>"OK" o texto. <paramref name="anular"/>: true = anular, false = recuperar.</summary>
    Task<string> AnularRecuperarAsync(string alias, int asient, string tabla, string compro, short tipcom, bool anular);
}
