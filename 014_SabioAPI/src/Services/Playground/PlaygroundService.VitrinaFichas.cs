using SabioAPI.GlobalUsings;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;
using SabioAPI.Services.Vitrina;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using QuataTia.Piezas;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Las bases para probar, sobre el Firebird de las demos, y la vitrina que las muestra: se
/// arman restaurando los backups que mandan.
/// </summary>
public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
{
	/// <summary>
	/// Las palabras que no dicen nada de una empresa: la forma jurídica, los conectores y el
	/// «demo».
	/// </summary>
	private static readonly HashSet<string> Relleno = new(StringComparer.OrdinalIgnoreCase)
	{
		"srl", "sa", "sas", "saic", "sacif", "sh", "de", "del", "la", "las", "el", "los", "y", "e",
		"demo", "cia", "hnos", "s", "r", "l",
	};

	/// <summary>
	/// Los datos de la configuración de una empresa que se le pueden cambiar.
	/// </summary>
	private static readonly HashSet<string> ConfigEditable = new(StringComparer.OrdinalIgnoreCase)
	{
		"Nombre", "ColorMarca", "ExportacionesCron",
	};

	/// <summary>
	/// Las escrituras de a una: el IIS reinicia la app cuando se le pisa appsettings.json, así
	/// que los cambios se guardan de a uno y con copia.
	/// </summary>
	private static readonly SemaphoreSlim Escritura = new(1, 1);

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>Un color por cada empresa que se arma.</summary>
	private static readonly string[] ColoresDeDemo =
	[
		"#2563EB", "#0F766E", "#7C3AED", "#BE123C", "#0369A1", "#15803D",
		"#4F46E5", "#0E7490", "#9333EA", "#B91C1C", "#1D4ED8", "#047857",
	];

	private static readonly object CandadoAplicadoDirecto = new();

	private static readonly Regex SufijoRepetido = new(@"\(\d+\)\s*$", RegexOptions.Compiled);

	private static readonly string[] OpcionesConVendedores = ["Vendedores en la calle", "Vendedores para sus clientes"];

	/// <summary>
	/// Saca a una demo de la vitrina y borra su base (y la copia de la que se le vendió, si había
	/// pasado por el asistente). Si lo de la vitrina es esta misma API, el tenant desaparece sin
	/// esperar a que se reinicie.
	/// </summary>
	public async Task<PlaygroundVitrinaResponseDTO> QuitarVitrinaAsync(string id, CancellationToken ct)
	{
		var fichas = VitrinaDemos.Leer().ToList();
		var ficha = fichas.FirstOrDefault(f => Igual(f.Id, id));
		if (ficha is null)
		{
			return FallaVitrina(ServiceErrorBase.CreateNotFoundError($"No hay una demo «{id}» en la vitrina."));
		}
		// The alias is derived from the id, so the pending-job check and the company removal both
		// target the same tenant key.
		var alias = VitrinaDemos.Alias(ficha.Id);
		// A demo still being loaded cannot be removed: the load would go on to point the company
		// at a database and republish an entry that is no longer wanted.
		if (_trabajos.Pendiente("vitrina", alias))
		{
			return FallaVitrina(ServiceErrorBase.CreateParameterError("Se le está cargando una base: esperá a que termine para quitarla."));
		}

		await Escritura.WaitAsync(ct);
		try
		{
			// Removed by reference, not by id, so only the entry that was found goes and any other
			// entry sharing an equivalent id stays.
			VitrinaDemos.Grabar(fichas.Where(f => !ReferenceEquals(f, ficha)));
			CambiarEmpresas((lista, _) => lista.Remove(alias));
		}
		finally
		{
			Escritura.Release();
		}

		var carpeta = Carpeta(out _);
		// If there is no folder or no demo server configuration, the entry and company are still
		// removed; only the database file is left behind.
		if (carpeta is { } && PlaygroundRutas.Servidor(configuracion, empresas, out _) is { } servidor)
		{
			await BorrarBaseDeVitrinaAsync(servidor, Path.Combine(carpeta, ficha.Base));
		}
		_enVivo.Avisar("vitrina", alias, null);

		return Vitrina();
	}

	/// <summary>
	/// Prende o apaga la vitrina. Lo que se prende es lo que sirve la API: en un stack de demo,
	/// eso es el appsettings de la API de demo.
	/// </summary>
	public PlaygroundVitrinaResponseDTO PrenderVitrina(bool prendida)
	{
		Escritura.Wait();
		try
		{
			CambiarLaQueSirve(
				ajustes => ajustes.Vitrina.Habilitada != prendida,
				ajustes => ajustes.Vitrina.Habilitada = prendida);
		}
		finally
		{
			Escritura.Release();
		}
		_enVivo.Avisar("vitrina", "vitrina_");

		return Vitrina();
	}

	private async Task<string> CargarVitrinaAsync(CargaDeVitrina c, PlaygroundTrabajos.Avance avance, CancellationToken ct)
	{
		/* Con los mismos segundos que el archivo del backup: la base, su respaldo y su nombre
		   son el mismo ladrillo armado tres veces. */
		var cargada = DateTime.Now;
		// The database name and the temporary backup name share the same yyMMddHHmmss stamp, so a
		// load at 25-03-14 09:05:07 gives DEMO_VITRINA_X_250314090507.FDB. Reloading the same id
		// therefore never overwrites the database in use.
		var destino = Path.Combine(c.Carpeta, $"DEMO_VITRINA_{c.Id.ToUpperInvariant()}_{cargada:yyMMddHHmmss}.FDB");
		var fbk = Path.Combine(PlaygroundRutas.Trabajo(c.Carpeta), $"_vitrina_{c.Id}_{cargada:yyMMddHHmmss}.fbk");
		var apuntada = false;
		string? baseAnterior = null;
		try
		{
			avance.Paso("Preparando el backup");
			// For a plain .fbk this returns the upload itself, and the temporary fbk path is never
			// created; cleaning it up in finally is then a no-op.
			var backup = await DescomprimirBackupAsync(c.Subida, fbk, ct);
			avance.Paso("Restaurando la base");
			try
			{
				// Any restore failure is rethrown with a message about gbak and server version;
				// the original exception is kept as the inner one.
				await PlaygroundFabricaService.RestaurarAsync(c.Servidor, backup, destino, false);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"El Firebird de las demos no pudo restaurar ese backup (¿es un .fbk de gbak, hecho con una versión igual o anterior a la del servidor?): "
						+ PlaygroundTrabajos.Motivo(ex), ex);
			}
			avance.Paso("Poniendo la estructura al día");
			var estructura = await _estructura.PonerAlDiaAsync(destino, true, avance, ct, true);
			var estado = estructura.Fallidos.Count == 0
				? "Estructura al día."
				: $"Estructura al día, salvo {estructura.Fallidos.Count} {(estructura.Fallidos.Count == 1 ? "cambio que no se pudo" : "cambios que no se pudieron")} aplicar.";
			avance.Paso("Preparando la demo");
			/* La empresa de vitrina apunta a la base que se va a vender: «Probar» tiene que
			   probar lo mismo que se está vendiendo. */
			await Escritura.WaitAsync(ct);
			try
			{
				// The company is pointed at the new database before seeding because
				// PrepararBaseAsync works on the showcase company. The previous database is
				// remembered so a failure can put it back.
				baseAnterior = ApuntarEmpresaDeVitrina(c.Alias, c.Nombre, destino, c.Servidor);
				// Set only after the switch succeeds, so the catch undoes a switch that really
				// happened and nothing else.
				apuntada = true;
			}
			finally
			{
				Escritura.Release();
			}
			int pantallas;
			using (var scope = _scopes.CreateScope())
			{
				var sembrar = scope.ServiceProvider.GetRequiredService<VitrinaService>().PrepararBaseAsync(c.Id, c.Rubro, c.Nombre, cargada, ct);
				pantallas = await sembrar;
			}
			// Zero screens means the backup matches nothing in the chosen line of business;
			// throwing here sends it through the same rollback as any other failure.
			if (pantallas == 0)
			{
				throw new InvalidOperationException(
					$"Esa base no tiene a la vista ninguna de las pantallas del rubro {c.Rubro.Nombre}: ¿es el backup de otro sistema, o el rubro es otro?");
			}

			avance.Paso("Publicando");
			var primera = false;
			await Escritura.WaitAsync(ct);
			try
			{
				var fichas = VitrinaDemos.Leer();
				// Computed before this id's entry is filtered out, so reloading the only existing
				// demo does not count as the first one.
				primera = fichas.Count == 0;
				// Any earlier entry with the same id is replaced, not duplicated.
				var conLaMisma = fichas.Where(f => !Igual(f.Id, c.Id)).ToList();
				conLaMisma.Add(new VitrinaDemoFicha
				{
					Id = c.Id,
					Nombre = c.Nombre,
					Bajada = c.Bajada,
					Rubro = c.Rubro.Id,
					Orden = c.Orden ?? (conLaMisma.Count == 0 ? 1 : conLaMisma.Max(f => f.Orden) + 1),
					Base = Path.GetFileName(destino),
					Cargada = cargada,
					Usuario = c.Usuario,
					Archivo = c.Archivo,
					Pantallas = pantallas,
				});
				VitrinaDemos.Grabar(conLaMisma);
				/* La primera demo prende sola: si no, hay demos listas y la landing sigue
				   mostrando lo de antes hasta que alguien se acuerde de apretar el botón. */
				CambiarLaQueSirve(
					ajustes => (primera && !ajustes.Vitrina.Habilitada) || FaltaElPortal(ajustes),
					ajustes =>
					{
						if (primera)
						{
							ajustes.Vitrina.Habilitada = true;
						}
						/* Los botones de la vitrina llevan a esta URL: sin ella en un stack de
						   demo no hay portal adónde llevar. */
						if (FaltaElPortal(ajustes))
						{
							ajustes.Vitrina.UrlPortal = Config().Stack?.UrlFront ?? string.Empty;
						}
					});
			}
			finally
			{
				Escritura.Release();
			}
			_enVivo.Avisar("vitrina", c.Alias);
			// The old database is deleted only after the new entry is saved and announced, so the
			// showcase never points at a missing file. A reload that ends up with the same path is
			// not deleted.
			if (baseAnterior is { } && !Igual(baseAnterior, destino))
			{
				await BorrarBaseDeVitrinaAsync(c.Servidor, baseAnterior);
			}
			var prendida = primera || VitrinaPrendida();
			return $"{c.Nombre} quedó en la vitrina con {pantallas} de las {CatalogoPiezas.Pantallas(c.Rubro).Count} pantallas de {c.Rubro.Nombre}. "
				+ (prendida ? "Ya se ve en la landing." : "La vitrina está apagada: prendela para que se vea en la landing.")
				+ " " + estado;
		}
		catch
		{
			/* Una vitrina que no carga no puede quedar prendida a medias: lo que se ve es lo
			   que está sentado, no lo que está cargando. */
			if (apuntada)
			{
				// Undoing runs before the database is deleted, so the company is never left
				// pointing at a file that is about to be removed.
				await DeshacerApuntadoAsync(c.Alias, baseAnterior);
			}
			// The new database is always deleted on failure; BorrarBaseDeVitrinaAsync does nothing
			// for names without the DEMO_VITRINA_ prefix.
			await BorrarBaseDeVitrinaAsync(c.Servidor, destino);
			throw;
		}
		finally
		{
			// Runs on success and failure alike: the temporary backup and the upload are never
			// kept.
			Limpiar(fbk);
			PlaygroundSubidas.Borrar(c.Subida);
		}
	}

	/// <summary>
	/// El backup que se restaura: el mismo archivo, si es un .fbk de gbak; lo que sea dentro de
	/// un .zip si el que vino fue uno; y descomprimido, si es un .fbk.gz.
	/// </summary>
	private static async Task<string> DescomprimirBackupAsync(string subida, string fbk, CancellationToken ct)
	{
		if (subida.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
		{
			// The zip case is handed off entirely to FtpBackups, which decides what gets extracted
			// into fbk.
			return FtpBackups.Descomprimir(subida, fbk);
		}
		if (!subida.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
		{
			return subida;
		}
		await using var entrada = File.OpenRead(subida);
		await using var zip = new System.IO.Compression.GZipStream(entrada, System.IO.Compression.CompressionMode.Decompress);
		await using var salida = File.Create(fbk);
		await zip.CopyToAsync(salida, ct);
		return fbk;
	}

	/// <summary>
	/// La empresa de vitrina pasa a apuntar a la base que se va a vender. Se devuelve la que
	/// estaba antes — la base en uso del tenant, si ya tenía una, o null si era la primera.
	/// </summary>
	private string? ApuntarEmpresaDeVitrina(string alias, string nombre, string destino, EmpresaConfig servidor)
	{
		string? anterior = null;
		CambiarEmpresas((lista, soloConsola) =>
		{
			if (!lista.TryGetValue(alias, out var empresa))
			{
				// A new company is created empty when the alias is missing, which is why the
				// previous database then comes back null.
				empresa = lista[alias] = new Empresa { Funciones = new FuncionesEmpresa() };
			}
			// ??= keeps the first value seen if the delegate runs more than once, so the database
			// returned is the one that was there before any change.
			anterior ??= string.IsNullOrWhiteSpace(empresa.Database) ? null : empresa.Database;
			empresa.Nombre = "Vitrina · " + nombre;
			empresa.Server = servidor.Server;
			empresa.Database = destino;
			empresa.Port = servidor.Port.ToString();
			empresa.User = servidor.User;
			empresa.Pass = servidor.Pass;
			empresa.SoloConsola = soloConsola;
			return true;
		});

		return anterior;
	}

	/// <summary>Deja la empresa de vitrina como estaba antes de lo que se intentó.</summary>
	private async Task DeshacerApuntadoAsync(string alias, string? baseAnterior)
	{
		// Uses no token: rolling back has to finish even when the load was cancelled.
		await Escritura.WaitAsync();
		try
		{
			CambiarEmpresas((lista, _) =>
			{
				if (baseAnterior is null)
				{
					// With no previous database the company did not exist before, so it is removed
					// instead of being left pointing nowhere.
					return lista.Remove(alias);
				}
				if (!lista.TryGetValue(alias, out var empresa))
				{
					return false;
				}
				empresa.Database = baseAnterior;
				return true;
			});
		}
		catch (Exception ex)
		{
			MyLogger.logger.Error(ex, "Playground: no se pudo dejar la empresa {Alias} de la vitrina como estaba", alias);
		}
		finally
		{
			Escritura.Release();
		}
	}

	/// <summary>
	/// Borra el <c>.estructura.json</c> y la base de una vitrina, <b>sólo si es una base de
	/// vitrina</b> (<c>DEMO_VITRINA_</c>): la guarda vive acá, y no sólo en el que la llama.
	/// </summary>
	private static async Task BorrarBaseDeVitrinaAsync(EmpresaConfig servidor, string fdb)
	{
		// This guard protects every caller: a path outside the showcase naming is never deleted,
		// whatever is passed in.
		if (!EsBaseDeVitrina(fdb))
		{
			return;
		}
		Limpiar(Path.ChangeExtension(fdb, ".estructura.json"));
		if (File.Exists(fdb))
		{
			await BorrarBaseAsync(servidor, fdb);
		}
	}

	/// <summary>Borra una base del servidor; antes suelta las conexiones del pool de este proceso, que la tendrían abierta.</summary>
	private static async Task BorrarBaseAsync(EmpresaConfig servidor, string fdb)
	{
		FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
		await FirebirdSql.Data.FirebirdClient.FbConnection.DropDatabaseAsync(PlaygroundFabricaService.Cadena(servidor, fdb));
	}

	private static bool EsBaseDeVitrina(string fdb) =>
		Path.GetFileName(fdb).StartsWith("DEMO_VITRINA_", StringComparison.OrdinalIgnoreCase);

	private static void Limpiar(string archivo)
	{
		try
		{
			if (File.Exists(archivo))
			{
				File.Delete(archivo);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			MyLogger.logger.Warning(ex, "Playground: quedó el archivo de trabajo {Archivo}", archivo);
		}
	}

	/// <summary>
	/// Cambia el ajuste que le manda la vitrina a una demo. Lo cambia sobre la API de demo con
	/// un stack, y en la propia API sin uno.
	/// </summary>
	private void CambiarLaQueSirve(Func<Settings, bool> hayQueCambiar, Action<Settings> cambio)
	{
		var service = PlaygroundRutas.HayStack
			? AppSettingsService.DeArchivo(PlaygroundRutas.AppSettingsDelStack)
			: appSettings;
		var ajustes = service.GetAppSettings();
		// The showcase section can be missing from the file; it is created before the predicates
		// read it.
		ajustes.Settings.Vitrina ??= new VitrinaConfig();
		// If nothing changes, nothing is written, which avoids a needless appsettings.json rewrite
		// and the restart it causes.
		if (!hayQueCambiar(ajustes.Settings))
		{
			return;
		}
		cambio(ajustes.Settings);
		service.SaveAppSettingsConRespaldo(ajustes, service.GetVersion());
		/* Sin el reinicio, la consola y la API seguirían mirando valores distintos hasta que el
		   IIS se despierte solo. */
		if (!PlaygroundRutas.HayStack)
		{
			Recargar();
		}
	}

	/// <summary>
	/// Si la vitrina que sirve esta consola no trae con qué llevar a los botones: en un stack
	/// de demo, al portal de ese stack.
	/// </summary>
	private bool FaltaElPortal(Settings ajustes) =>
		PlaygroundRutas.HayStack
		&& string.IsNullOrWhiteSpace(ajustes.Vitrina.UrlPortal)
		&& !string.IsNullOrWhiteSpace(Config().Stack?.UrlFront);

	private bool VitrinaPrendida()
	{
		if (!PlaygroundRutas.HayStack)
		{
			// Without a stack this reads the live configuration, which is current because
			// CambiarLaQueSirve reloads after every save.
			return configuracion.GetValue("Settings:Vitrina:Habilitada", false);
		}
		try
		{
			return AppSettingsService.DeArchivo(PlaygroundRutas.AppSettingsDelStack)
				.GetAppSettings().Settings.Vitrina?.Habilitada ?? false;
		}
		catch (Exception ex)
		{
			MyLogger.logger.Warning(ex, "Playground: no se pudo leer si la vitrina está prendida en la API de demos");
			// If the stack settings cannot be read, the showcase is reported as off, so the
			// message asks the user to switch it on instead of claiming it is visible.
			return false;
		}
	}

	/// <summary>
	/// Las empresas de vitrina de la API que sirve la vitrina, por alias: su base y si son
	/// sólo de consola.
	/// </summary>
	private Dictionary<string, (string Database, bool SoloConsola)> EmpresasDeLaQueSirve()
	{
		var sirve = new Dictionary<string, (string Database, bool SoloConsola)>(StringComparer.OrdinalIgnoreCase);
		try
		{
			var service = PlaygroundRutas.HayStack
				? AppSettingsService.DeArchivo(PlaygroundRutas.AppSettingsDelStack)
				: appSettings;
			var ajustes = service.GetAppSettings();
			foreach (var (alias, empresa) in ajustes.Settings.Empresas.Where(e => CatalogoPiezas.EsAliasVitrina(e.Key)))
			{
				sirve[alias] = (empresa.Database ?? string.Empty, empresa.SoloConsola);
			}
		}
		catch (Exception ex)
		{
			MyLogger.logger.Warning(ex, "Playground: no se pudieron leer las empresas de la vitrina");
		}
		// When reading fails this comes back empty, so every demo shows up as missing its company
		// instead of the status call failing.
		return sirve;
	}

	/// <summary>
	/// Lo que la consola muestra de una demo de la vitrina: si está lista y, si no, qué le
	/// falta (el rubro, la base o su empresa en la API que sirve la vitrina).
	/// </summary>
	private static PlaygroundVitrinaDemoDTO ADtoDeVitrina(VitrinaDemoFicha f, string? carpeta, Dictionary<string, (string Database, bool SoloConsola)> sirve)
	{
		var archivo = carpeta is null ? null : new FileInfo(Path.Combine(carpeta, f.Base));
		var rubro = CatalogoPiezas.Buscar(f.Rubro);
		string? falta = null;
		if (rubro is null)
		{
			falta = $"El rubro «{f.Rubro}» ya no está en el catálogo de piezas: elegile otro.";
		}
		else if (archivo is null || !archivo.Exists)
		{
			falta = $"No está su base ({f.Base}): cargala de nuevo.";
		}
		else if (!sirve.TryGetValue(VitrinaDemos.Alias(f.Id), out var empresa)
				|| empresa.SoloConsola
				|| !Igual(Path.GetFileName(empresa.Database), f.Base))
		{
			falta = "Su empresa no está en la API que sirve la vitrina: cargala de nuevo.";
		}
		return new PlaygroundVitrinaDemoDTO
		{
			Id = f.Id,
			Nombre = f.Nombre,
			Bajada = f.Bajada,
			Rubro = f.Rubro,
			Orden = f.Orden,
			Base = f.Base,
			Cargada = f.Cargada,
			Usuario = f.Usuario,
			Archivo = f.Archivo,
			TamanoMb = archivo is { Exists: true } ? (int)(archivo.Length / 1024 / 1024) : 0,
			Pantallas = f.Pantallas,
			PantallasDelRubro = rubro is null ? 0 : CatalogoPiezas.Pantallas(rubro).Count,
			Lista = falta is null,
			Falta = falta,
		};
	}

	private static PlaygroundVitrinaResponseDTO FallaVitrina(ErrorModelDTO error) => new() { Success = false, Error = error };

	private static PlaygroundDemoResponseDTO Falla(ErrorModelDTO error) => new() { Success = false, Error = error };

	/// <summary>
	/// El nombre de la cuenta que le toca a la posición <paramref name="i"/>, dando la vuelta a
	/// la lista: desde la segunda vuelta lleva el número de vuelta entre paréntesis. Vacío si
	/// no hay cuentas.
	/// </summary>
	internal static string NombreEnRonda(List<PlaygroundDatos.Cuenta> lista, int i, out PlaygroundDatos.Cuenta? c)
	{
		// i must be non-negative. With 3 accounts, i=4 gives the second account named "B (2)", and
		// i=1 gives "B" with no suffix.
		c = lista.Count == 0 ? null : lista[i % lista.Count];
		if (c is null)
		{
			return "";
		}
		return i >= lista.Count ? $"{c.Nombre} ({i / lista.Count + 1})" : c.Nombre;
	}

	/// <summary>
	/// Le pone a una cuenta el nombre y, si los trae, el mail, el domicilio y el teléfono,
	/// recortados al largo de su columna; el CUIT, sólo si no tenía uno.
	/// </summary>
	private static void PonerDatosDeCuenta(CuentasModel cuenta, string nombre, PlaygroundDatos.Cuenta? c, DbContext db)
	{
		// An empty name leaves the account exactly as it was, including mail, address and phone.
		if (nombre.Length == 0)
		{
			return;
		}
		cuenta.Nombre = Recortar<CuentasModel>(db, "Nombre", nombre);
		// Denomi is only overwritten when it already has a value, so a null column stays null.
		if (cuenta.Denomi is not null)
		{
			cuenta.Denomi = Recortar<CuentasModel>(db, "Denomi", nombre);
		}
		cuenta.Mail = c?.Mail is { Length: > 0 } mail ? Recortar<CuentasModel>(db, "Mail", mail) : cuenta.Mail;
		cuenta.Domici = c?.Domicilio is { Length: > 0 } domicilio ? Recortar<CuentasModel>(db, "Domici", domicilio) : cuenta.Domici;
		cuenta.Telefo = c?.Telefono is { Length: > 0 } telefono ? Recortar<CuentasModel>(db, "Telefo", telefono) : cuenta.Telefo;
		// An existing CUIT is never replaced, only filled in when it is blank.
		if (string.IsNullOrWhiteSpace(cuenta.Cuit) && c?.Cuit is not null)
		{
			cuenta.Cuit = c.Cuit;
		}
	}

	private const string ArchivoFicha = "ficha.json";

	private static readonly JsonSerializerOptions JsonFicha = new() { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate };

	/// <summary>Anota en el registro de la demo lo que una herramienta aplicó en el mismo turno (una línea JSON por vez).</summary>
	public static void AnotarAplicadoDirecto(string alias, PlaygroundAplicadoDirecto anotado)
	{
		try
		{
			var archivo = Path.Combine(DirFicha(alias), ArchivoAplicadoDirecto);
			lock (CandadoAplicadoDirecto)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
				File.AppendAllLines(archivo, [JsonSerializer.Serialize(anotado)]);
			}
		}
		catch (Exception e)
		{
			MyLogger.logger.Warning(e, "Playground: no se pudo anotar lo aplicado en {Alias}", alias);
		}
	}

	/// <summary>La carpeta de una demo entre los archivos del playground: su ficha y sus diarios.</summary>
	private static string DirFicha(string alias) => Path.Combine(PlaygroundRutas.Archivos, alias.Trim().ToLowerInvariant());

	/// <summary>La ficha de la demo, o null si no hay una con ese alias.</summary>
	private static Ficha? LeerFicha(string? alias)
	{
		if (string.IsNullOrWhiteSpace(alias)) return null;
		var ruta = Path.Combine(DirFicha(alias), ArchivoFicha);
		return File.Exists(ruta) ? JsonSerializer.Deserialize<Ficha>(File.ReadAllText(ruta), JsonFicha) : null;
	}

	private static void GrabarFicha(Ficha ficha)
	{
		Directory.CreateDirectory(DirFicha(ficha.Alias));
		File.WriteAllText(Path.Combine(DirFicha(ficha.Alias), ArchivoFicha), JsonSerializer.Serialize(ficha, JsonFicha));
	}

	/// <summary>Anota en la ficha si la tienda de la demo quedó sin vendedores; false si no hay una demo con ese alias.</summary>
	internal static bool MarcarTiendaSinVendedores(string alias, bool sinVendedores)
	{
		if (LeerFicha(alias) is not { } ficha) return false;
		ficha.TiendaSinVendedores = sinVendedores;
		GrabarFicha(ficha);
		return true;
	}

	/// <summary>Si la tienda de la demo quedó sin vendedores a pedido (lo anotado en su ficha).</summary>
	internal static bool TiendaSinVendedores(string alias) => LeerFicha(alias)?.TiendaSinVendedores ?? false;

	/// <summary>Las fichas de todas las demos.</summary>
	private static List<Ficha> Fichas() => !Directory.Exists(PlaygroundRutas.Archivos) ? new()
		: Directory.EnumerateDirectories(PlaygroundRutas.Archivos).Select(d => LeerFicha(Path.GetFileName(d))).OfType<Ficha>().ToList();

	private static string TipoDe(Ficha ficha) => PlaygroundTipos.Normalizar(ficha.Tipo);

	/// <summary>El archivo de la base de una demo en la carpeta de las bases: <c>PLAY_ALIAS.FDB</c>.</summary>
	private static string RutaBase(string carpeta, string alias) => Path.Combine(carpeta, PrefijoBase + alias.ToUpperInvariant() + ".FDB");

	/// <summary>El alias de una base de demo por su archivo (<c>PLAY_ALIAS.FDB</c> da <c>alias</c>); null si no es de demo.</summary>
	private static string? AliasDeBase(string archivo)
	{
		var nombre = Path.GetFileNameWithoutExtension(archivo);
		return nombre.StartsWith(PrefijoBase, StringComparison.OrdinalIgnoreCase) ? nombre[PrefijoBase.Length..].ToLowerInvariant() : null;
	}

	/// <summary>Si el alias ya lo usa una demo, una base de la carpeta o una empresa configurada.</summary>
	private bool Ocupado(string alias, string carpeta) =>
		LeerFicha(alias) != null || File.Exists(RutaBase(carpeta, alias))
		|| empresas.ListarAliases().Contains(alias, StringComparer.OrdinalIgnoreCase);

	/// <summary>Un alias libre sacado del nombre: letras y números sin tildes, en minúsculas, empezando con
	/// letra, de 3 a <see cref="MaxAlias"/>; si está ocupado, se numera.</summary>
	private string AliasLibre(string nombre, string carpeta)
	{
		var raiz = new string(LimpiezaBaseCliente.SinTildes(nombre).ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).SkipWhile(char.IsDigit).ToArray());
		if (raiz.Length < 3) raiz += "demo";
		raiz = raiz[..Math.Min(raiz.Length, MaxAlias)];
		for (int n = 1; ; n++)
		{
			var sufijo = n == 1 ? "" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
			var alias = raiz[..Math.Min(raiz.Length, MaxAlias - sufijo.Length)] + sufijo;
			if (!Ocupado(alias, carpeta)) return alias;
		}
	}

	/// <summary>El nombre, numerado si otra demo ya se llama así («Ferretería 2»).</summary>
	private static string NombreLibre(string nombre)
	{
		var usados = Fichas().Select(f => f.Nombre.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var libre = nombre;
		for (int n = 2; usados.Contains(libre); n++) libre = nombre + " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
		return libre;
	}

	private sealed class Ficha
	{
		public string Alias { get; set; } = "";

		public string Nombre { get; set; } = "";

		public string Modelo { get; set; } = "";
		public string Base { get; set; } = "";

		public string Creador { get; set; } = "";

		public Dictionary<string, string> Respuestas { get; set; } = new(StringComparer.OrdinalIgnoreCase);

		public HashSet<string> DeLaBase { get; set; } = new(StringComparer.OrdinalIgnoreCase);

		public HashSet<string> DeLaFicha { get; set; } = new(StringComparer.OrdinalIgnoreCase);

		public string? Prospecto { get; set; }
		public int? Cuenta { get; set; }
		public bool APedido { get; set; }
		public DateTime Creada { get; set; }
		public DateTime Vence { get; set; }
		public bool PreciosMovidos { get; set; }
		public bool Copia { get; set; }
		public string? Rol { get; set; }
		public string? Trabajo { get; set; }
		public string? Tipo { get; set; }
		public string? Origen { get; set; }
		public string? ResumenOrigen { get; set; }
		public bool TiendaSinVendedores { get; set; }
	}

	/// <summary>
	/// Una carga de vitrina, con todo lo que hace falta para armarla — sin <c>IFormFile</c>, que
	/// no puede entrar en un trabajo de fondo: la subida ya quedó en la carpeta de subidas del
	/// playground.
	/// </summary>
	private sealed partial record CargaDeVitrina(
		string Id,
		string Alias,
		string Nombre,
		string Bajada,
		RubroPiezas Rubro,
		int? Orden,
		string Carpeta,
		EmpresaConfig Servidor,
		string Subida,
		string Archivo,
		string? Usuario);
}
