using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Versiones;
using SabioDbContext;
using System.Runtime.ExceptionServices;

namespace SabioAPI.Services.Versiones
{
	public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
	{
		/// <summary>Límite defensivo de ítems devueltos por consulta.</summary>
		private const int TopMax = 500;

		/// <summary>
		/// Depura en segundo plano las versiones vencidas: borra los archivos de las versiones de más de
		/// seis meses y el detalle de las de más de dos años, que quedan marcadas como depuradas.
		/// Los errores se registran y no se propagan.
		/// </summary>
		public Task DepurarVencidas(string alias, DateTime hoy) => Task.Run(async () =>
		{
			// Failures are only logged here and never reach the caller, since the returned task
			// runs on the thread pool and always completes.
			try
			{
				await using var db = _dbFactory.CreateDbContext(alias);
				var corteDetalle = hoy.AddMonths(-24);
				var corteArchivos = hoy.AddMonths(-6);

				var viejas = await db.Versiones.AsNoTracking()
					.Where(v => v.Fecha < corteDetalle && v.Depura == null)
					.Select(v => v.Numero)
					.Take(TopMax)
					.ToListAsync();

				// Any version older than six months with attachments is selected here, whether or
				// not it was already purged.
				var conArchivo = await (from a in db.Versiones_Arc.AsNoTracking()
										join v in db.Versiones.AsNoTracking() on a.Numver equals v.Numero
										where v.Fecha < corteArchivos
										select a.Numver)
					.Distinct()
					.Take(TopMax)
					.ToListAsync();

				// With nothing to purge, no transaction is opened.
				if (viejas.Count == 0 && conArchivo.Count == 0) return;

				// hijos antes que el maestro, todo en una transacción
				var exec = db.Database.CreateExecutionStrategy();
				// The execution strategy may replay this whole block on transient failures, so the
				// transaction must begin inside it.
				await exec.ExecuteAsync(async () =>
				{
					await using var tx = await db.Database.BeginTransactionAsync();
					if (conArchivo.Count > 0)
						await db.Versiones_Arc.Where(a => conArchivo.Contains(a.Numver)).ExecuteDeleteAsync();
					if (viejas.Count > 0)
					{
						// Attachments go before detail and the master update so no child row
						// outlives its purged version.
						await db.Versiones_Arc.Where(a => viejas.Contains(a.Numver)).ExecuteDeleteAsync();
						await db.Versiones_Det.Where(d => viejas.Contains(d.Numver)).ExecuteDeleteAsync();
						// Purged versions are marked with today's date, which keeps the next run
						// from picking them again.
						await db.Versiones.Where(v => viejas.Contains(v.Numero))
							.ExecuteUpdateAsync(s => s.SetProperty(v => v.Depura, hoy));
					}
					await tx.CommitAsync();
				});
			}
			catch (Exception ex)
			{
				MyLogger.logger.Warning(ex, "Versiones de {Alias}: no se pudo depurar el detalle vencido", alias);
			}
		});
	}
}
