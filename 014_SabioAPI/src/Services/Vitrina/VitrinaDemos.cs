using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Playground;
using QuataTia.Piezas;

namespace SabioAPI.Services.Vitrina;

/// <summary>Una demo de la vitrina tal como está en `vitrina.json`: el id corto, cuándo se
/// cargó, el orden en la lista y sus datos.
/// </summary>
public sealed class VitrinaDemoFicha
{
	public string Id { get; set; } = string.Empty;
	public string Nombre { get; set; } = string.Empty;
	public string Bajada { get; set; } = string.Empty;
	public string Rubro { get; set; } = string.Empty;
	public string Base { get; set; } = string.Empty;
	public string Usuario { get; set; } = string.Empty;
	public string Archivo { get; set; } = string.Empty;
	public int Orden { get; set; }
	public DateTime Cargada { get; set; }

	/// <summary>Cuántas pantallas tiene la demo.</summary>
	public int Pantallas { get; set; }
}

/// <summary>Las demos de la vitrina: el prefijo de sus bases (`DEMO_VITRINA_` más el id) y la
/// lectura y escritura de su lista.
/// </summary>
public static class VitrinaDemos
{
	public const string PrefijoBase = "DEMO_VITRINA_";

	/// <summary>Lo ya leído, con la fecha y el largo del fichero de cuando se leyó.</summary>
	private static (DateTime Sello, long Largo, List<VitrinaDemoFicha> Lo)? _leido;

	/// <summary>El fichero con la lista de demos, en la carpeta de archivos del Playground.
	/// </summary>
	public static string Ruta => Path.Combine(PlaygroundRutas.Archivos, "vitrina.json");

	/// <summary>La forma del id: letras minúsculas y números, de 2 a 20.</summary>
	private static readonly Regex Id = new("^[a-z0-9]{2,20}$", RegexOptions.Compiled);

	/// <summary>Si ese id tiene la forma de los que arma <see cref="IdDe"/> y los que se ponen a
	/// mano: letras minúsculas y números, sin ñ ni acentos ni guiones, de 2 a 20.</summary>
	public static bool IdValido(string? id) => id is not null && Id.IsMatch(id);

	/// <summary>Toda la lista, por orden y por fecha de carga; vacía si todavía no se cargó
	/// ninguna. Lo leído se guarda mientras el fichero no cambie.
	/// </summary>
	public static List<VitrinaDemoFicha> Leer()
	{
		FileInfo ficha = new(Ruta);

		if (!ficha.Exists)
		{
			return [];
		}

		// Lo ya leído se devuelve mientras el fichero tenga la misma fecha y el mismo largo;
		// si cambió, se vuelve a leer.
		lock (Candado)
		{
			// The cache key is write time plus length; a rewrite that keeps both unchanged is not
			// noticed until Grabar clears the cache.
			if (_leido is { } visto && visto.Sello == ficha.LastWriteTimeUtc && visto.Largo == ficha.Length)
			{
				// The cached list instance itself is returned, so callers share it and must not
				// modify it.
				return visto.Lo;
			}

			try
			{
				// A null JSON document counts as empty; entries whose id does not match the
				// pattern are dropped silently.
				List<VitrinaDemoFicha> lista = (JsonSerializer.Deserialize<List<VitrinaDemoFicha>>(File.ReadAllText(ficha.FullName)) ?? [])
					.Where(f => IdValido(f.Id))
					.OrderBy(f => f.Orden)
					.ThenBy(f => f.Cargada)
					.ToList();

				_leido = (ficha.LastWriteTimeUtc, ficha.Length, lista);
				return lista;
			}
			catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
			{
				Comunes.MyLogger.logger.Warning(error, "[Vitrina] No se pudieron leer las demos de la vitrina de {Ruta}", ficha.FullName);
				// Unreadable or corrupt files give an empty list and leave the previous cache
				// untouched.
				return [];
			}
		}
	}

	/// <summary>Reemplaza la lista de demos, ordenada por orden y por fecha de carga.</summary>
	public static void Grabar(IEnumerable<VitrinaDemoFicha> fichas)
	{
		lock (Candado)
		{
			// The folder is created first so the very first save also works on a fresh install.
			Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
			// The list is sorted with the same order used by Leer, so the file already holds its
			// display order.
			AtomicConfigWriter.Escribir(Ruta, JsonSerializer.Serialize(fichas.OrderBy(f => f.Orden).ThenBy(f => f.Cargada).ToList(), Json));

			// Se olvida lo leído: se relee en la próxima lectura.
			_leido = null;
		}
	}

	/// <summary>El id corto de un nombre: sus letras y números, en minúsculas y sin acentos,
	/// hasta 20. Null si no da un id válido.
	/// </summary>
	public static string? IdDe(string? nombre)
	{
		StringBuilder id = new();
		// FormD splits "é" into "e" plus a combining mark, which the category check below then
		// skips.
		string sinAcento = (nombre ?? string.Empty).Normalize(NormalizationForm.FormD);

		for (int i = 0; i < sinAcento.Length; i++)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(sinAcento[i]) != UnicodeCategory.NonSpacingMark)
			{
				char letra = char.ToLowerInvariant(sinAcento[i]);

				// Only ASCII letters and digits are kept, so "ñ" reduces to "n" and other scripts
				// vanish.
				if (letra is >= 'a' and <= 'z' or >= '0' and <= '9')
				{
					id.Append(letra);
				}
			}
		}

		// Cut to 20 to fit the pattern; "Café Río 2024" gives "caferio2024", while "A" gives "a",
		// which is too short, so null is returned.
		string final = id.Length > 20 ? id.ToString(0, 20) : id.ToString();
		return IdValido(final) ? final : null;
	}

	/// <summary>El alias de catálogo de la demo con ese id; lo resuelve CatalogoPiezas.
	/// </summary>
	public static string Alias(string id) => CatalogoPiezas.AliasVitrina(id);

	/// <summary>El fichero se escribe con sangría.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>Cierra la lectura y la escritura del fichero, y con ellas lo ya leído.
	/// </summary>
	private static readonly object Candado = new();
}
