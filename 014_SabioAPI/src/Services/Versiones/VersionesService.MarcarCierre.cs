using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{
	/// <summary>
	/// Graba el cierre y el resumen de la versión guardada; va por la estrategia de reintentos de EF.
	/// </summary>
	public async Task<int?> MarcarCierreAsync(
		VersionEnCurso version,
		string alias,
		CancellationToken cancellationToken = default
	)
	{
		// A version with no lines is never written; null here looks the same to callers as not
		// found or failed.
		if (version.Renglones.Count == 0)
		{
			return null;
		}
		try
		{
			SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
			await using (db)
			{
				if (!await DisponibleAsync(db, cancellationToken))
				{
					return null;
				}
				IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
				int? numero = null;
				// On a transient failure the strategy reruns the whole delegate, lookup included,
				// so each attempt reads the row fresh; numero is set only after a save succeeds.
				await estrategia.ExecuteAsync(async () =>
					{
						// A row matches on creator, site and local guid together; the first match
						// found is updated.
						VersionesModel? registro = await db.Versiones.FirstOrDefaultAsync(
							v =>
								v.IdUsuarioCreador == version.IdUsuarioCreador
								&& v.IdSede == version.IdSede
								&& v.GuidLocal == version.GuidLocal,
							cancellationToken
						);
						if (registro is null)
						{
							return;
						}
						registro.FechaCierre = version.FechaCierre;
						registro.Resumen = version.Resumen;
						await db.SaveChangesAsync(cancellationToken);
						numero = registro.IdVersion;
					}
				);
				return numero;
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Cancellation is not caught here and reaches the caller; any other error is logged
			// and returns null.
			MyLogger.logger.Error(
				ex,
				"Versiones de {Alias}: no se pudo grabar la versión de «{Titulo}»",
				alias,
				version.Titulo
			);
			return null;
		}
	}
}
