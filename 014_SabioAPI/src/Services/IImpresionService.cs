/*
 * Declares printing of comprobantes and reports, each in a synchronous Old form and an async form,
 * and both return the document as bytes; every print call also takes a token.
 */
using Comunes;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="ImpresionService"/>.
/// </summary>
public interface IImpresionService
{
    byte[] ImprimirComprobanteOld(int idComprobante, bool esContable, string token, short idtal = 0);
    Task<byte[]> ImprimirComprobante(int idComprobante, bool esContable, string token, short idtal = 0);
    byte[] ImprimirReporteOld(int nroReporte, string formato, Dictionary<string, object> filtros, string token);
    Task<byte[]> ImprimirReporte(int nroReporte, string formato, Dictionary<string, object> filtros, string token);
    /// <summary>
    /// Tokens come from an account and a seller that both default to zero, and can later be
    /// validated and read back for account, seller and alias.
    /// </summary>
    string GenerarToken(int cuenta = 0, int vendedor = 0);
    bool ValidarToken(string tokenBase64);
    int ExtraerCuenta(string tokenBase64);
    int ExtraerVendedor(string tokenBase64);
    string ExtraerAlias(string tokenBase64);
    Task<byte[]> ImprimirChequesPropiosAsync(string alias, ImprimirChequesPropiosRequestDTO dto);
}
