/*
 * Contract over a database context and alias with three calls: request a CAE for an asiento, check
 * whether point of sale, type, number, document and total match an authorized voucher, and read
 * the last number. Each call takes a testing flag.
 */
using QuataTia.DTOs.Afip;

namespace SabioAPI.Services.Afip;

public interface ICaeWsfeService
{
    Task<SolicitarCaeResponseDTO> SolicitarCaeAsync(SabioDbContext.SabioDbContext db, string alias, int asiento, bool testing, CancellationToken ct = default);

    Task<bool> EsMismoComprobanteAutorizadoAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, long numero, long docNro, decimal impTotal, bool testing, CancellationToken ct = default);

    Task<int> ObtenerUltimoNumeroAfipAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, bool testing, CancellationToken ct = default);
}
