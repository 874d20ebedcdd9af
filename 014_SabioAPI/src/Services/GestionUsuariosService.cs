/*
 * Serves the user and permission screen against the database chosen by alias, and every method
 * opens and disposes its own context from the factory. Reads are untracked queries projected into
 * DTOs, with area, deposit and business-unit names resolved by number. Writes first trim and check
 * the input, then change USUARIOS and USUXGRU (and PERUSUARIOS when copying); inserts run in a
 * transaction under the execution strategy. After saving, a write syncs the MFA exemption list in
 * the appsettings file, appends an audit event and then invalidates the permission cache, and
 * failures in the first two are only logged. Results carry an HTTP-like StatusCode.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Configuration;
using SabioAPI.Interfaces;
using SabioDbContext;
using Serilog;
using QuataTia.DTOs.GestionUsuarios;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace SabioAPI.Services;

/// <summary>
/// Pantalla 5.1 — Gestión de usuarios y permisos.
///
/// Lee del core, con <c>AsNoTracking</c>, los usuarios, los catálogos
/// (áreas, depósitos, unidades de negocio y grupos) y la membresía por grupo
/// (operación “Usuarios de un grupo”).
///
/// Gobierna las escrituras: alta, modificación, copia, baja lógica y
/// reinicio del doble factor, con auditoría de cada operación.
/// </summary>
public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
	// Comodín de la columna CLAVE cuando la clave está encriptada en URL.
	internal const string ClaveEnmascarada = "*";

	/// <summary>
	/// Creates a fresh context per alias; each public method disposes the one it opens, so no
	/// context is shared across calls.
	/// </summary>
	private readonly ISabioDbContextFactory _dbFactory;
	private readonly ISistemaConfigService _sistemaConfig;
	private readonly SabioAPI.Services.Search.ICoreSearchService _coreSearch;
	/// <summary>
	/// Supplies the path of the appsettings file that SincronizarExentoMfa reads and rewrites.
	/// </summary>
	private readonly IAppSettingsService _appSettings;
	private readonly IConfiguration _configuration;
	/// <summary>
	/// Read only by AuditarAsync to take the caller's "UserId" claim.
	/// </summary>
	private readonly IHttpContextAccessor _contextAccessor;
	private readonly IUseCaseEventLogService _useCaseEventLog;

	public GestionUsuariosService(
		ISabioDbContextFactory sabioDbContextFactory,
		ISistemaConfigService sistemaConfigService,
		SabioAPI.Services.Search.ICoreSearchService coreSearchService,
		IAppSettingsService appSettingsService,
		IConfiguration configuration,
		IHttpContextAccessor httpContextAccessor,
		IUseCaseEventLogService useCaseEventLogService)
	{
		_dbFactory = sabioDbContextFactory;
		_sistemaConfig = sistemaConfigService;
		_coreSearch = coreSearchService;
		_appSettings = appSettingsService;
		_configuration = configuration;
		_contextAccessor = httpContextAccessor;
		_useCaseEventLog = useCaseEventLogService;
	}

	/// <summary>
	/// Registra el evento de auditoría del caso de uso. Un fallo de auditoría
	/// nunca tumba una operación ya confirmada.
	/// </summary>
	private async Task AuditarAsync(SabioDbContext.SabioDbContext db, string useCase, string obsolmedorn,
		int? pkNumero = null, string? pkTexto = null, CancellationToken ct = default)
	{
		try
		{
			var claim = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
			// A missing, non-numeric or out-of-range claim audits as user 0; for example "12"
			// gives 12, while "abc" or "40000" give 0.
			var nume = short.TryParse(claim, out var n) ? n : (short)0;
			// Receives the caller's context, so the event is written to the same database as the
			// operation it describes.
			await _useCaseEventLog.AppendLogWithUseCaseCodeAsync(db, nume, useCase, obsolmedorn, pkNumero, pkTexto, ct);
		}
		catch (Exception ex)
		{
			// Swallowing here lets callers audit after a commit without turning a saved change
			// into an error.
			MyLogger.logger.Warning(ex, "No se pudo auditar {UseCase}", useCase);
		}
	}

	#region lectura (core)

	public async Task<IReadOnlyList<UsuarioListadoDTO>> ListarUsuariosAsync(string? alias, CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);
		// The name lookups are correlated subqueries inside the projection, translated into the
		// same SQL query; an unknown area, deposit or unit gives "" instead of dropping the user.
		return await db.Usuarios
			.AsNoTracking()
			.OrderBy(u => u.Login)
			.Select(u => new UsuarioListadoDTO
			{
				Numero = u.Numero,
				Login = u.Login ?? "",
				Nombre = u.Nombre ?? "",
				Area = u.Area ?? 0,
				Deposi = u.Deposi,
				Esroot = u.Esroot ?? false,
				Habili = u.Habili ?? false,
				Email = u.Email ?? "",
				AreaNombre = db.Areas.Where(a => a.Numero == u.Area).Select(a => a.Nombre).FirstOrDefault() ?? "",
				DepositoNombre = db.Depositos.Where(d => d.Numero == u.Deposi).Select(d => d.Nombre).FirstOrDefault() ?? "",
				UnidadNegocioNombre = db.Unidadnegocio.Where(x => x.Numero == u.Unineg).Select(x => x.Nombre).FirstOrDefault() ?? "",
			})
			.ToListAsync(ct);
	}

	/// <summary>
	/// Returns null when no row has that number, which the caller can treat as not found.
	/// </summary>
	public async Task<UsuarioDetalleDTO?> ObtenerUsuarioAsync(string? alias, short numero, CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);

		var usuario = await db.Usuarios.AsNoTracking()
			.FirstOrDefaultAsync(u => u.Numero == numero, ct);
		if (usuario is null) return null;

		// El login del usuario está en las tres columnas de lookup porque la
		// clave de búsqueda del XBase es por login (como Find() en temporal).
		var valores = await db.Valorsdef.AsNoTracking()
			.FirstOrDefaultAsync(v =>
				v.Loguse == usuario.Login || v.Loguser == usuario.Login || v.Loguser2 == usuario.Login,
			ct);

		// When CLAVE holds only the "*" wildcard, the detail is flagged as masked and ClavePlano
		// stays null; otherwise a non-blank URL is decrypted into ClavePlano.
		var clave = usuario.Clave;
		var enmascarada = (clave ?? "").Trim() == ClaveEnmascarada;
		string? claveClara = null;
		if (!enmascarada && !string.IsNullOrWhiteSpace(usuario.Url))
		{
			// If decryption throws, the URL text is returned as it stands instead of failing the
			// read.
			try { claveClara = EncriptadorWS.DesEncriptarCadena(usuario.Url); }
			catch { claveClara = usuario.Url; } // compat con registros viejos sin encriptar
		}

		// ACTIVO is a validity date; it doubles as the soft-delete marker when it equals
		// FechaBajaLogica.
		var habilitadoHasta = usuario.Activo;

		// The three name lookups and the system-code call are awaited one after another because a
		// single DbContext does not allow concurrent operations.
		return new UsuarioDetalleDTO
		{
			Numero = usuario.Numero,
			Login = usuario.Login ?? "",
			Nombre = usuario.Nombre ?? "",
			Area = usuario.Area ?? 0,
			Deposi = usuario.Deposi,
			Esroot = usuario.Esroot ?? false,
			Habili = usuario.Habili ?? false,
			Email = usuario.Email ?? "",
			ExentoMfa = valores?.Valor1 == GestionUsuariosConstantes.ValorExentoDoblefactorNo,
			ClaveEnmascarada = enmascarada,
			ClavePlano = claveClara,
			Path = usuario.Path ?? "",
			Unineg = usuario.Unineg ?? 0,
			Ptovta = usuario.Ptovta ?? 0,
			EditarDatosPersonales = usuario.Edadi,
			Sesionmul = usuario.Sesionmul,
			Alitici = usuario.Alitici ?? 0,
			Activo = habilitadoHasta,
			BajaLogica = habilitadoHasta == GestionUsuariosConstantes.FechaBajaLogica,
			AreaNombre = await db.Areas.AsNoTracking().Where(a => a.Numero == usuario.Area).Select(a => a.Nombre).FirstOrDefaultAsync(ct) ?? "",
			DepositoNombre = await db.Depositos.AsNoTracking().Where(d => d.Numero == usuario.Deposi).Select(d => d.Nombre).FirstOrDefaultAsync(ct) ?? "",
			UnidadNegocioNombre = await db.Unidadnegocio.AsNoTracking().Where(x => x.Numero == usuario.Unineg).Select(x => x.Nombre).FirstOrDefaultAsync(ct) ?? "",
			PuedeAltaPorlegajo = WsalkodService.EsKodigoPrgale(await _sistemaConfig.GetSistemaKodigoAsync(alias, ct)),
		};
	}

	/// <summary>
	/// All four catalogs are read in sequence on one context and sorted by name; MfaObligatorio
	/// comes from configuration, not the database.
	/// </summary>
	public async Task<UsuarioCatalogosDTO> ObtenerCatalogosUsuarioAsync(string? alias, CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);

		var areas = await db.Areas.AsNoTracking().OrderBy(a => a.Nombre)
			.Select(a => new UsuarioMaestroItemDTO { Numero = a.Numero, Nombre = a.Nombre ?? "" })
			.ToListAsync(ct);

		var depositos = await db.Depositos.AsNoTracking().OrderBy(d => d.Nombre)
			.Select(d => new UsuarioMaestroItemDTO { Numero = d.Numero, Nombre = d.Nombre ?? "" })
			.ToListAsync(ct);

		var unes = await db.Unidadnegocio.AsNoTracking().OrderBy(x => x.Nombre)
			.Select(x => new UsuarioMaestroItemDTO { Numero = x.Numero, Nombre = x.Nombre ?? "" })
			.ToListAsync(ct);

		var grupos = await db.Grupos.AsNoTracking().OrderBy(g => g.Nombre)
			.Select(g => new GrupoDTO { Numero = g.Numero, Nombre = g.Nombre ?? "" })
			.ToListAsync(ct);

		return new UsuarioCatalogosDTO
		{
			Areas = areas,
			Depositos = depositos,
			UnidadesNegocio = unes,
			Grupos = grupos,
			MfaObligatorio = Edicion.DobleFactorObligatorio(this._configuration),
		};
	}

	public async Task<IReadOnlyList<GrupoDTO>> ListarGruposAsync(string? alias, CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);
		return await db.Grupos.AsNoTracking().OrderBy(g => g.Nombre)
			.Select(g => new GrupoDTO { Numero = g.Numero, Nombre = g.Nombre ?? "" })
			.ToListAsync(ct);
	}

	/// <summary>
	/// Operación “Usuarios de un grupo”: lista de usuarios con un CHECK según
	/// pertenezcan al grupo (USUXGRU.USUARI → USUARIOS.NUMERO).
	/// </summary>
	public async Task<IReadOnlyList<UsuarioGrupoCheckDTO>> ConsultarUsuariosGrupoAsync(string? alias, short numGrupo,
		bool conTodos, CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);

		var usuarios = await db.Usuarios.AsNoTracking()
			.OrderBy(u => u.Login)
			.Select(u => new { u.Numero, u.Login, u.Nombre, u.Esroot })
			.ToListAsync(ct);

		// Member numbers go into a HashSet so each user's membership check below is a
		// constant-time lookup.
		var miembros = (await db.Usuxgru.AsNoTracking()
				.Where(g => g.Grupo == numGrupo)
				.Select(g => g.Usuari)
				.ToListAsync(ct))
			.ToHashSet();

		var salida = new List<UsuarioGrupoCheckDTO>();
		foreach (var u in usuarios)
		{
			var pertenece = miembros.Contains(u.Numero);
			// With conTodos false only members come back; for users 1, 2, 3 and a group holding 2,
			// false yields [2] and true yields three rows with only 2 checked.
			if (!conTodos && !pertenece) continue;
			salida.Add(new UsuarioGrupoCheckDTO
			{
				Numero = u.Numero,
				Login = u.Login ?? "",
				Nombre = u.Nombre ?? "",
				Esroot = u.Esroot ?? false,
				Pertenece = pertenece,
			});
		}
		return salida;
	}

	#endregion

	#region escritura

	public async Task<UsuarioOperacionResultDTO> CrearUsuarioAsync(string? alias, UsuarioGuardarDTO dto,
		CancellationToken ct = default)
	{
		// Cutting to 10 characters happens before trimming, so leading spaces use up length: "
		// abcdefghij" becomes "abcdefgh".
		var login = Left(dto.Login, 10).Trim();
		var nombre = Left(dto.Nombre, 40).Trim();
		var email = (dto.Email ?? "").Trim();

		// These checks run before any database work and all map to status 400.
		if (login.Length == 0) return FalloUsuario("El login es obligatorio.");
		if (nombre.Length == 0) return FalloUsuario("El nombre es obligatorio.");
		if (email.Length > 0 && !EmailValido(email)) return FalloUsuario("El e-mail no es válido.");

		await using var db = _dbFactory.CreateDbContext(alias);

		// Login uniqueness is an equality test on the stored login across all users; a match
		// returns 409.
		if (await LoginExisteAsync(db, login, ct: ct))
			return FalloUsuario($"Ya existe un usuario con el login «{login}».", esConflicto: true);

		// Deposit 0 means none and is accepted; any other number must exist in DEPOSITOS.
		var errorDeposito = await ErrorDepositoAsync(db, dto.Deposi, ct);
		if (errorDeposito is not null) return FalloUsuario(errorDeposito);

		// La clave se guarda encriptada en URL y la columna CLAVE queda con el
		// comodín.
		var clavePlano = (dto.ClavePlano ?? "").Trim();
		// An empty password leaves URL null and CLAVE empty; otherwise CLAVE gets the wildcard and
		// URL the encrypted text.
		string? enc = clavePlano.Length == 0 ? null : EncriptadorWS.EncriptarCadena(clavePlano);

		short nuevo = 0;
		// The strategy may re-run the whole lambda on a transient failure, so everything that must
		// be redone on retry lives inside it.
		var strategy = db.Database.CreateExecutionStrategy();
		await strategy.ExecuteAsync(async () =>
		{
			// Clearing the tracker discards entities added by a failed attempt so a retry does not
			// insert them twice.
			db.ChangeTracker.Clear();
			var tx = await db.Database.BeginTransactionAsync(ct);
			try
			{
				// The number is max + 1, computed inside the transaction and again on each retry.
				nuevo = await ProximoNumeroUsuarioAsync(db, ct);
				// When ActualizarActivo is false, ACTIVO starts at the current UTC time instead of
				// the submitted date.
				db.Usuarios.Add(new UsuariosModel
				{
					Numero = nuevo,
					Login = login,
					Nombre = nombre,
					Clave = enc is null ? "" : ClaveEnmascarada,
					Area = dto.Area,
					Habili = dto.Habili,
					Unineg = dto.Unineg,
					Esroot = dto.Esroot,
					Path = Left(dto.Path, 200),
					Url = enc,
					Deposi = dto.Deposi,
					Email = email.Length == 0 ? null : Left(email, 250),
					Ptovta = dto.Ptovta,
					Activo = dto.ActualizarActivo ? dto.Activo : DateTime.UtcNow,
				});

				// The user row is saved first, then membership rows are added and saved in a
				// second pass, and both are committed together.
				await db.SaveChangesAsync(ct);
				await SincronizarMembresiaGruposAsync(db, nuevo, dto.Grupos, ct);
				await db.SaveChangesAsync(ct);
				await tx.CommitAsync(ct);
			}
			finally
			{
				// Disposing without a commit rolls the transaction back, so an exception between
				// the saves leaves neither the user nor its groups.
				await tx.DisposeAsync();
			}
		});

		// El doble factor por usuario se sincroniza fuera de la transacción
		// confirmada.
		SincronizarExentoMfa(null, login, dto.ExentoMfa);

		// The description appends " COMO SUPERVISOR" when the new user is root, so supervisor
		// creation stands out in the log.
		await AuditarAsync(db, "ALTAUSUARI",
			$"Alta de usuario {login} ({nombre})" + (dto.Esroot ? " COMO SUPERVISOR" : ""), nuevo, login, ct);
		// The cache is cleared last so later permission reads see the new user and groups.
		await InvalidateCachesAsync(alias);

		return OkUsuario(nuevo);
	}

	public async Task<UsuarioOperacionResultDTO> ModificarUsuarioAsync(string? alias, short numero,
		UsuarioGuardarDTO dto, CancellationToken ct = default)
	{
		var login = Left(dto.Login, 10).Trim();
		var nombre = Left(dto.Nombre, 40).Trim();
		var email = (dto.Email ?? "").Trim();

		if (login.Length == 0) return FalloUsuario("El login es obligatorio.");
		if (nombre.Length == 0) return FalloUsuario("El nombre es obligatorio.");
		if (email.Length > 0 && !EmailValido(email)) return FalloUsuario("El e-mail no es válido.");

		await using var db = _dbFactory.CreateDbContext(alias);

		// Loaded with tracking, so the assignments below are written by the SaveChanges after the
		// membership sync.
		var u = await db.Usuarios.FirstOrDefaultAsync(x => x.Numero == numero, ct);
		if (u is null) return FalloUsuario("No se encontró el usuario.", esNoEncontrado: true);

		// Passing the user's own number excludes it, so keeping the same login is not a conflict.
		if (await LoginExisteAsync(db, login, numero, ct))
			return FalloUsuario($"Ya existe un usuario con el login «{login}».", esConflicto: true);

		string? errorDeposito;
		// The deposit is checked only when it changes, so a user whose current deposit no longer
		// exists can still be saved unchanged.
		if (dto.Deposi != u.Deposi && (errorDeposito = await ErrorDepositoAsync(db, dto.Deposi, ct)) is not null)
			return FalloUsuario(errorDeposito);

		// Previous login, root flag and password intent are captured before mutation for the MFA
		// sync and the audit text.
		var loginAnterior = u.Login;
		var eraRoot = u.Esroot ?? false;
		var cambiaClave = !string.IsNullOrEmpty(dto.ClavePlano);

		u.Login = login;
		u.Nombre = nombre;
		u.Area = dto.Area;
		u.Habili = dto.Habili;
		u.Unineg = dto.Unineg;
		u.Esroot = dto.Esroot;
		u.Deposi = dto.Deposi;
		u.Email = email.Length == 0 ? null : Left(email, 250);
		u.Ptovta = dto.Ptovta;
		// A null Path leaves the stored one untouched, while an empty string clears it.
		if (dto.Path is not null)
			u.Path = Left(dto.Path, 200);

		// Clave: el formulario la manda vacía cuando no se cambia.
		if (!string.IsNullOrEmpty(dto.ClavePlano))
		{
			u.Clave = ClaveEnmascarada;
			u.Url = EncriptadorWS.EncriptarCadena(dto.ClavePlano);
			// Al cambiar la clave, la vigencia pasa a 2100-01-01 salvo que la
			// edición traiga una fecha en ACTIVO.
			if (!dto.ActualizarActivo)
				u.Activo = new DateTime(2100, 1, 1);
		}
		// A submitted date always wins: with a new password and ActualizarActivo false ACTIVO
		// becomes 2100-01-01, and with it true ACTIVO takes dto.Activo.
		if (dto.ActualizarActivo) u.Activo = dto.Activo;

		// No explicit transaction is opened here; the user changes and the membership rows go out
		// in this one SaveChanges.
		await SincronizarMembresiaGruposAsync(db, numero, dto.Grupos, ct);
		await db.SaveChangesAsync(ct);

		// Passing the previous login lets an existing exemption follow a renamed user.
		SincronizarExentoMfa(loginAnterior, u.Login, dto.ExentoMfa);

		var cambios = new List<string>();
		// The comparison is ordinal, so a case-only rename such as "abc" to "Abc" is logged as a
		// login change.
		if (!string.Equals(loginAnterior, login, StringComparison.Ordinal)) cambios.Add($"login {loginAnterior} -> {login}");
		if (cambiaClave) cambios.Add("cambio de clave");
		if (eraRoot != dto.Esroot) cambios.Add(dto.Esroot ? "PASA A SUPERVISOR" : "deja de ser supervisor");
		await AuditarAsync(db, "MODIUSUARI",
			$"Modificación de usuario {login}" + (cambios.Count > 0 ? $": {string.Join(", ", cambios)}" : ""),
			numero, login, ct);
		await InvalidateCachesAsync(alias);

		return OkUsuario(numero);
	}

	public async Task<UsuarioOperacionResultDTO> ReiniciarMfaAsync(string? alias, short numero,
		CancellationToken ct = default)
	{
		await using var db = _dbFactory.CreateDbContext(alias);

		// Read untracked only to confirm the user exists and get the login for the audit text.
		var u = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == numero, ct);
		if (u is null) return FalloUsuario("No se encontró el usuario.", esNoEncontrado: true);

		// The columns are reset through a separate context by a direct UPDATE, independent of this
		// context's tracker.
		ReiniciarMfaUsuario(alias, u);

		await AuditarAsync(db, GestionUsuariosConstantes.OperacionReiniciarMfa,
			$"Se reinició la configuración de doble factor (MFA) del usuario {u.Login}.",
			numero, u.Login, ct);
		return OkUsuario(numero);
	}

	public async Task<UsuarioOperacionResultDTO> CopiarUsuarioAsync(string? alias, short origen,
		UsuarioCopiarDTO dto, CancellationToken ct = default)
	{
		// Same 10-character cut and trim as creation; the origin user's login plays no part.
		var loginNuevo = Left(dto.LoginNuevo, 10).Trim();
		if (loginNuevo.Length == 0) return FalloUsuario("Ingresá un login para el usuario copiado.");

		await using var db = _dbFactory.CreateDbContext(alias);

		var ori = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == origen, ct);
		if (ori is null) return FalloUsuario("No se encontró el usuario origen.", esNoEncontrado: true);

		// La duplicidad se verifica antes de generar el número nuevo; sin clave
		// explícita, la copia usa el login como clave.
		if (await LoginExisteAsync(db, loginNuevo, ct: ct))
			return FalloUsuario($"Ya existe un usuario con el login «{loginNuevo}».", esConflicto: true);

		// Without an explicit password the login becomes the password: copying to "nuevo01" gives
		// password "nuevo01".
		var claveEnc = string.IsNullOrEmpty(dto.ClavePlano) ? loginNuevo : dto.ClavePlano;

		// Origin groups and personal permissions are loaded before the transaction, so a retry
		// reuses the same lists.
		var gruposOri = await db.Usuxgru.AsNoTracking()
			.Where(x => x.Usuari == origen).Select(x => x.Grupo).ToListAsync(ct);
		var pers = await db.Perusuarios.AsNoTracking().Where(p => p.Usuari == origen).ToListAsync(ct);

		short nuevo = 0;
		var strategy = db.Database.CreateExecutionStrategy();
		await strategy.ExecuteAsync(async () =>
		{
			db.ChangeTracker.Clear();
			var tx = await db.Database.BeginTransactionAsync(ct);
			try
			{
				// The new number is taken inside the transaction, as in creation.
				nuevo = await ProximoNumeroUsuarioAsync(db, ct);
				db.Usuarios.Add(new UsuariosModel
				{
					Numero = nuevo,
					Login = loginNuevo,
					// NOMBRE usa ORIGEN->NOMBRE cuando el campo está lleno.
					Nombre = Left(string.IsNullOrWhiteSpace(ori.Nombre) ? loginNuevo : ori.Nombre, 40),
					Clave = ClaveEnmascarada,
					Area = ori.Area,
					Habili = ori.Habili,
					Unineg = ori.Unineg,
					Esroot = ori.Esroot,
					Path = "",
					Url = EncriptadorWS.EncriptarCadena(claveEnc),
					Deposi = ori.Deposi,
					Email = ori.Email,
					Ptovta = ori.Ptovta,
					Activo = DateTime.UtcNow,
				});
				// Saving the user first makes it exist before its membership and permission rows.
				await db.SaveChangesAsync(ct);

				// The new user starts with no groups, so the sync only adds the origin's groups.
				await SincronizarMembresiaGruposAsync(db, nuevo, gruposOri, ct);

				// Each PERUSUARIOS row of the origin is duplicated with the same CASOUS and HABILI
				// under the new number.
				foreach (var p in pers)
				{
					db.Perusuarios.Add(new PerusuariosModel { Usuari = nuevo, Casous = p.Casous, Habili = p.Habili });
				}
				await db.SaveChangesAsync(ct);
				await tx.CommitAsync(ct);
			}
			finally
			{
				await tx.DisposeAsync();
			}
		});

		// Uses the same use-case code as a plain creation, with text naming the origin number.
		await AuditarAsync(db, "ALTAUSUARI",
			$"Alta de usuario {loginNuevo} copiando permisos del usuario #{origen}", nuevo, loginNuevo, ct);
		await InvalidateCachesAsync(alias);

		return OkUsuario(nuevo);
	}

	#endregion

	#region ayudas

	private static string Left(string? texto, int largo) => FuncionesComunes.Left(texto, largo);

	private static bool EmailValido(string email) => FuncionesComunes.SonMailsValidos(email);

	/// <summary>
	/// Success always reports status 200 and the affected user number.
	/// </summary>
	private static UsuarioOperacionResultDTO OkUsuario(short numero) =>
		new() { Success = true, StatusCode = 200, Numero = numero };

	/// <summary>
	/// When several flags are set, not found wins over conflict, which wins over forbidden; with
	/// none set the status is 400.
	/// </summary>
	private static UsuarioOperacionResultDTO FalloUsuario(string mensaje, bool esNoEncontrado = false,
		bool esConflicto = false, bool esProhibido = false) =>
		new()
		{
			Success = false,
			StatusCode = esNoEncontrado ? 404 : esConflicto ? 409 : esProhibido ? 403 : 400,
			Mensaje = mensaje,
		};

	// Los permisos se leen por usuario y grupo: tras un cambio se descarta lo cacheado.
	private Task InvalidateCachesAsync(string? alias) => _sistemaConfig.InvalidatePermisosCacheAsync(alias);

	/// <summary>
	/// With excluir null every user is checked; with a number, that user is skipped.
	/// </summary>
	private static Task<bool> LoginExisteAsync(SabioDbContext.SabioDbContext db, string login, short? excluir = null,
		CancellationToken ct = default) =>
		db.Usuarios.AsNoTracking().AnyAsync(u => u.Login == login && (excluir == null || u.Numero != excluir), ct);

	// El reinicio de MFA que aplica UsuariosIAService: sin secreto, deshabilitado y con
	// re-enrolamiento forzado (el usuario vuelve a escanear el QR al entrar).
	private void ReiniciarMfaUsuario(string? alias, UsuariosModel usuario)
	{
		// Runs synchronously on its own context; ExecuteUpdate issues one UPDATE that clears the
		// secret, disables MFA and forces re-enrolment.
		using var db = _dbFactory.CreateDbContext(alias);
		db.Usuarios.Where(x => x.Numero == usuario.Numero).ExecuteUpdate(s => s
			.SetProperty(x => x.Mfa_Secret, (string)null)
			.SetProperty(x => x.Mfa_Habilitado, false)
			.SetProperty(x => x.Mfa_Forzar_Reenrol, true));
	}

	/// <summary>
	/// Deja la exención del doble factor en Settings:Mfa:UsuariosExentos del appsettings, la lista que
	/// honra el login (LoginService.EstaExentoDeMfa). Sin valor (null) la exención que había sigue al
	/// login nuevo. Un fallo acá no deshace la operación ya confirmada.
	/// </summary>
	private void SincronizarExentoMfa(string? loginAnterior, string login, bool? exento)
	{
		try
		{
			var ruta = _appSettings.FilePath;
			// A missing file starts from an empty object; comments and trailing commas are
			// tolerated when parsing.
			var raiz = File.Exists(ruta)
				? JsonNode.Parse(File.ReadAllText(ruta), documentOptions: new JsonDocumentOptions
					{ CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
				: new JsonObject();
			// A root that is not a JSON object leaves the file untouched.
			if (raiz is null) return;
			// Matching trims and ignores case; a null login never matches.
			bool Es(string x, string? l) => l is not null && string.Equals(x, l.Trim(), StringComparison.OrdinalIgnoreCase);
			var actuales = (raiz["Settings"]?["Mfa"]?["UsuariosExentos"] as JsonArray)?
				.Select(x => x?.GetValue<string>()?.Trim() ?? "").Where(x => x.Length > 0).ToList() ?? [];
			// With exento null the exemption is kept when the previous login (or the current one,
			// if there was none) was listed.
			var queda = exento ?? actuales.Any(x => Es(x, loginAnterior ?? login));
			// Both the old and the new login are removed before re-adding; for ["U1","ops"],
			// previous "u1", new "u2" and exento null, the result is ["ops","u2"].
			var nuevos = actuales.Where(x => !Es(x, loginAnterior) && !Es(x, login)).ToList();
			if (queda && login.Trim().Length > 0) nuevos.Add(login.Trim());
			// Same count and no new entry, ignoring case, means nothing changed and the file is
			// not rewritten; re-saving exempt "u1" against ["U1"] writes nothing.
			if (nuevos.Count == actuales.Count && !nuevos.Except(actuales, StringComparer.OrdinalIgnoreCase).Any()) return;

			// Missing or non-object Settings and Mfa sections are created so the list always has a
			// place to live.
			if (raiz["Settings"] is not JsonObject settings) raiz["Settings"] = settings = new JsonObject();
			if (settings["Mfa"] is not JsonObject mfa) settings["Mfa"] = mfa = new JsonObject();
			mfa["UsuariosExentos"] = new JsonArray(nuevos.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
			// The whole root is serialized indented and written through
			// AtomicConfigWriter.Escribir.
			Configuration.AtomicConfigWriter.Escribir(ruta, raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception ex)
		{
			// Logged only; the user change already saved stays in place.
			MyLogger.logger.Warning(ex, "No se pudo sincronizar la exención de doble factor de {Login}", login);
		}
	}

	private static async Task<short> ProximoNumeroUsuarioAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
	{
		// An empty table gives max 0, so the first user is number 1.
		var max = await db.Usuarios.Select(u => (short?)u.Numero).MaxAsync(ct) ?? 0;
		// In an unchecked context a maximum of 32767 would make this cast yield -32768.
		return (short)(max + 1);
	}

	private static async Task<string?> ErrorDepositoAsync(SabioDbContext.SabioDbContext db, short deposi, CancellationToken ct)
	{
		// Zero means no deposit and needs no lookup.
		if (deposi == 0) return null;
		return await db.Depositos.AsNoTracking().AnyAsync(d => d.Numero == deposi, ct)
			? null
			: $"No existe el depósito {deposi}.";
	}

	/// <summary>
	/// Deja en USUXGRU exactamente los grupos pedidos; <c>null</c> no toca la membresía.
	/// No graba: el que llama hace SaveChanges.
	/// </summary>
	private static async Task SincronizarMembresiaGruposAsync(SabioDbContext.SabioDbContext db, short numero,
		IEnumerable<short>? grupos, CancellationToken ct)
	{
		// Null leaves membership as is, while an empty list removes every group.
		if (grupos is null) return;
		// Duplicate group numbers collapse here; with current {1,2} and requested {2,3}, group 1
		// is removed and 3 is added.
		var pedidos = grupos.ToHashSet();
		var actuales = await db.Usuxgru.Where(x => x.Usuari == numero).ToListAsync(ct);
		foreach (var fila in actuales.Where(x => !pedidos.Contains(x.Grupo)))
			db.Usuxgru.Remove(fila);
		foreach (var g in pedidos.Except(actuales.Select(x => x.Grupo)))
			db.Usuxgru.Add(new UsuxgruModel { Usuari = numero, Grupo = g });
	}

	/// <summary>
	/// Permiso efectivo (1 sí, 0 no) de un código para un usuario: el supervisor tiene todo;
	/// un código de bloque solo el supervisor; si no, manda la fila propia del usuario y,
	/// sin ella, los permisos de sus grupos (el mismo orden que SistemaConfigService.CalcularPermiso).
	/// </summary>
	private static int EvaluarPermisoUsuario(bool esRoot, bool? bloque, string codigo,
		IReadOnlyDictionary<string, bool>? propios, ISet<string>? deGrupos)
	{
		// Root returns 1 before anything else, so a block code is still granted to root.
		if (esRoot) return 1;
		if (bloque == true) return 0;
		// A personal row decides even when it denies; a HABILI false row gives 0 even if a group
		// grants the code.
		if (propios is not null && propios.TryGetValue(codigo, out var habili)) return habili ? 1 : 0;
		// Without a personal row, the code is granted only when one of the user's groups holds it.
		return deGrupos is not null && deGrupos.Contains(codigo) ? 1 : 0;
	}

	/// <summary>
	/// Arma la matriz: una rama por entrada del árbol, sus nodos (casos de uso con ESNODO)
	/// y, bajo cada nodo, los casos de uso que lo nombran en NODO.
	/// </summary>
	private static MatrizSeguridadDTO BuildMatriz(List<ArbolModel> arbol, List<UsecaseModel> usecases, bool esGrupo,
		ISet<string>? seleccionados, bool? esRoot, IReadOnlyDictionary<string, bool>? propios, ISet<string>? deGrupos,
		short numero)
	{
		// In group mode a use case is enabled only if its trimmed code is in the selected set; in
		// user mode the effective-permission rules decide.
		bool Habili(UsecaseModel uc)
		{
			var codigo = (uc.Codigo ?? "").Trim();
			return esGrupo
				? seleccionados is not null && seleccionados.Contains(codigo)
				: EvaluarPermisoUsuario(esRoot ?? false, uc.Bloque, codigo, propios, deGrupos) == 1;
		}

		var matriz = new MatrizSeguridadDTO { Numero = numero, Tipo = esGrupo ? "GRUPO" : "USUARIO" };
		// Hidden branches are skipped and the rest follow their Orden value.
		foreach (var rama in arbol.Where(a => a.Oculta != true).OrderBy(a => a.Orden))
		{
			var codRam = (rama.Codigo ?? "").Trim();
			// Nodes belong to a branch when their trimmed RAMA equals the branch code ignoring
			// case; children belong to a node when their NODO equals the node's code.
			var nodos = usecases
				.Where(uc => uc.Esnodo == true && uc.Oculta != true
					&& string.Equals((uc.Rama ?? "").Trim(), codRam, StringComparison.OrdinalIgnoreCase))
				.Select(uc => new NodoMatrizDTO
				{
					Habili = Habili(uc),
					Label = uc.Label ?? "",
					Nodo = (uc.Nodo ?? "").Trim(),
					Codigo = (uc.Codigo ?? "").Trim(),
					Descri = uc.Descri ?? "",
					CodRam = codRam,
					Hijos = usecases
						.Where(h => h.Esnodo != true && h.Oculta != true
							&& string.Equals((h.Nodo ?? "").Trim(), (uc.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
						.Select(h => new PermisoMatrizDTO
						{
							Habili = Habili(h),
							Codigo = (h.Codigo ?? "").Trim(),
							Descri = h.Descri ?? "",
							CodRam = codRam,
						})
						.ToList(),
				})
				.ToList();
			// Branches without visible nodes are left out, and a branch with no label shows its
			// code.
			if (nodos.Count > 0)
				matriz.Ramas.Add(new RamaMatrizDTO { Padre = rama.Label ?? codRam, Nodos = nodos });
		}
		return matriz;
	}

	#endregion
}
