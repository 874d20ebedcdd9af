/*
 * Contract over a database context and alias with three calls: request a CAE for an asiento, read
 * the last number for a point of sale and type, and check whether a number, date, comision and
 * observ match an authorized liquidación. Each call takes a testing flag.
 */
using QuataTia.DTOs.Afip;

namespace SabioAPI.Services.Afip
{
	public interface ICaeWslspService
	{
		Task<SolicitarCaeResponseDTO> SolicitarCaeAsync(SabioDbContext.SabioDbContext db, string alias, int asiento, bool testing, CancellationToken ct = default);

		Task<int> ObtenerUltimoNumeroAfipAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, bool testing, CancellationToken ct = default);

		Task<bool> EsMismaLiquidacionAutorizadaAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, long numero, DateTime fecha, decimal comision, string observ, bool testing, CancellationToken ct = default);
	}
}
