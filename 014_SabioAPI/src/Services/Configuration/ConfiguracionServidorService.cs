using System.Globalization;
using Comunes;
using Newtonsoft.Json.Linq;
using SabioAPI.Extensions;
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// Lo que la pantalla de configuración le pide a este servidor: qué hay, cómo se llama cada cosa, dar de alta y de baja empresas, grabar y deshacer.
/// </summary>
public sealed class ConfiguracionServidorService : ServiceErrorBase
{
	/// <summary>
	/// This caps both the returned history and the length passed to CreateGenericError.
	/// </summary>
	private const int MaxHistorial = 500;

	private const int MaxResultados = 300;

	public ConfiguracionServidorService(System.Net.Http.IHttpClientFactory http)
	{
		_http = http;
	}
	private readonly System.Net.Http.IHttpClientFactory _http;

	/// <summary>La configuración viva del servidor, en la carpeta pública.</summary>
	private static ConfiguracionViva Teoria()
		=> new ConfiguracionViva(FuncionesComunes.PUBLIC_PATH);

	/// <summary>Qué hay en cada sección, sin uno solo de los valores: lo que necesita para pararse.</summary>
	public ConfiguracionServidorDTO Resumen()
	{
		try
		{
			ConfiguracionViva teoria = Teoria();
			List<ConfigValor> datos = teoria.Datos();
			Dictionary<string, string> nombres = NombresDeEmpresas(datos);
			HashSet<string> demos = AliasDeDemos(datos.Select(d => (d.Clave, d.Valor)));
			List<ConfiguracionSeccionDTO> secciones = Ordenar(datos.GroupBy(d => SeccionDe(d.Clave), StringComparer.OrdinalIgnoreCase)
				.Select(g => Seccion(g.Key, g.Count(), nombres, demos)), s => s)
				.ToList();
			return new ConfiguracionServidorDTO
			{
				Version = teoria.Version(),
				ConLlave = teoria.ConLlave,
				Sistema = VersionDelSistema.Texto,
				Canal = VersionDelSistema.Canal,
				Rol = RolDelProceso.Actual.Rol.ToString().ToLowerInvariant(),
				Secciones = secciones
			};
		}
		catch (Exception ex)
		{
			// A permissions problem with the file gets its own message. Any other failure falls
			// back to the generic text.
			return new ConfiguracionServidorDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo leer la configuración del servidor.", ex, MaxHistorial)
			};
		}
	}

	/// <summary>Los campos de una sección, ordenados por grupo: lo que venía en el archivo y lo que falta, juntos.</summary>
	public ConfiguracionSeccionDetalleDTO Detalle(string seccion)
	{
		try
		{
			ConfiguracionViva teoria = Teoria();
			Dictionary<string, string> legibles = teoria.Leer(false);
			List<ConfigValor> datos = teoria.Datos();
			Dictionary<string, string> nombres = NombresDeEmpresas(datos);
			HashSet<string> demos = AliasDeDemos(datos.Select(d => (d.Clave, d.Valor)));

			List<ConfigValor> deLaSeccion = datos.Where(d => string.Equals(SeccionDe(d.Clave), seccion, StringComparison.OrdinalIgnoreCase)).ToList();
			// Missing company fields are merged in before sorting, so they land in their own group
			// next to the existing ones.
			List<ConfiguracionCampoDTO> campos = deLaSeccion.Concat(QueLeFalta(deLaSeccion))
				.Select(d => Campo(d, seccion, legibles))
				.OrderBy(c => c.Item1.Grupo, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Item2).ThenBy(c => c.Item1.Clave, StringComparer.OrdinalIgnoreCase)
				.Select(c => c.Item1)
				.ToList();

			// No fields means the section key matched nothing in the data.
			if (campos.Count == 0)
				return new ConfiguracionSeccionDetalleDTO { Success = false, Error = CreateNotFoundError("Esa sección no está en la configuración del servidor.") };

			return new ConfiguracionSeccionDetalleDTO
			{
				Seccion = Seccion(seccion, campos.Count, nombres, demos),
				Version = teoria.Version(),
				Campos = campos
			};
		}
		catch (Exception ex)
		{
			return new ConfiguracionSeccionDetalleDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo leer la sección.", ex, MaxHistorial)
			};
		}
	}

	/// <summary>Busca en el archivo entero: en el nombre, la descripción, la etiqueta y el valor de cada campo que no es secreto.</summary>
	public ConfiguracionSeccionDetalleDTO Buscar(string? texto)
	{
		string buscado = (texto ?? string.Empty).Trim();
		// Fewer than two characters, after trimming, would match almost everything.
		if (buscado.Length < 2)
			return new ConfiguracionSeccionDetalleDTO { Success = false, Error = CreateParameterError("Escribí al menos dos letras para buscar.") };

		try
		{
			ConfiguracionViva teoria = Teoria();
			Dictionary<string, string> legibles = teoria.Leer(false);
			List<ConfigValor> datos = teoria.Datos();
			Dictionary<string, string> nombres = NombresDeEmpresas(datos);
			HashSet<string> demos = AliasDeDemos(datos.Select(d => (d.Clave, d.Valor)));

			Dictionary<string, ConfiguracionSeccionDTO> secciones = new(StringComparer.OrdinalIgnoreCase);
			var encontrados = datos.Select(d =>
			{
				string seccion = SeccionDe(d.Clave);
				// Each section is described once and reused for all its fields. The count is left
				// at 0 because search results do not need it.
				if (!secciones.TryGetValue(seccion, out ConfiguracionSeccionDTO? de))
					secciones[seccion] = de = Seccion(seccion, 0, nombres, demos);
				var (campo, orden) = Campo(d, seccion, legibles);
				return (campo, orden, de);
			}).Where(x => Contiene(x.campo.Etiqueta, buscado) || Contiene(x.campo.Descripcion, buscado) || Contiene(x.campo.Clave, buscado)
				|| Contiene(x.de.Etiqueta, buscado) || Contiene(x.de.Alias, buscado) || (!x.campo.Secreto && Contiene(x.campo.Valor, buscado)));

			// The sort and the 300-result cap use the raw group. The section label is added to the
			// group only afterwards, on the results that are kept.
			List<ConfiguracionCampoDTO> resultados = Ordenar(encontrados, x => x.de)
				.ThenBy(x => x.campo.Grupo, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.orden).ThenBy(x => x.campo.Clave, StringComparer.OrdinalIgnoreCase)
				.Take(MaxResultados)
				.Select(x =>
				{
					// This changes the field objects themselves. For example, group "Base" in
					// section "Acme (acme)" becomes "Acme (acme) › Base".
					x.campo.Grupo = x.campo.Grupo.Length == 0 ? x.de.Etiqueta : x.de.Etiqueta + " › " + x.campo.Grupo;
					return x.campo;
				})
				.ToList();

			return new ConfiguracionSeccionDetalleDTO
			{
				Seccion = new ConfiguracionSeccionDTO { Clave = "@buscar", Etiqueta = "Resultados", Cantidad = resultados.Count },
				Version = teoria.Version(),
				Campos = resultados
			};
		}
		catch (Exception ex)
		{
			return new ConfiguracionSeccionDetalleDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo buscar en la configuración.", ex, MaxHistorial)
			};
		}
	}

	/// <summary>Graba los cambios. Con <paramref name="grabar"/> en false devuelve además si cada clave de Anthropic acepta su valor, para que la pantalla avise antes de tocar nada.</summary>
	public async Task<ConfiguracionGrabadoDTO> GrabarAsync(ConfiguracionGrabarDTO pedido, bool grabar, string? usuario, CancellationToken ct, bool probarClaves = true)
	{
		// Blank keys are dropped and keys are trimmed. A change marked Borrar carries null, which
		// stands for deleting the key, and every other value goes through Normalizar first.
		List<CambioConfig> cambios = pedido.Cambios
			.Where(c => !string.IsNullOrWhiteSpace(c.Clave))
			.Select(c => new CambioConfig(c.Clave.Trim(),
				c.Borrar ? null : ConfiguracionEsquema.Normalizar(c.Clave.Trim(), c.Valor ?? string.Empty)))
			.ToList();
		// If nothing is left after dropping blank keys, the request is refused.
		if (cambios.Count == 0)
			return new ConfiguracionGrabadoDTO { Success = false, Error = CreateParameterError("No hay cambios para grabar.") };

		Dictionary<string, string> actuales = Teoria().Leer(false);
		List<ConfiguracionPruebaDTO> pruebas = new();
		foreach (CambioConfig cambio in cambios)
		{
			actuales.TryGetValue(cambio.Clave, out string? actual);
			// A key that is neither in the file nor described by the schema is refused here.
			// Validar is never asked about it.
			if (!actuales.ContainsKey(cambio.Clave) && !ConfiguracionEsquema.Describir(cambio.Clave).EnEsquema)
			{
				pruebas.Add(new ConfiguracionPruebaDTO { Clave = cambio.Clave, Ok = false, Texto = "Ese dato no existe en la configuración del servidor." });
				continue;
			}
			string? problema = ConfiguracionEsquema.Validar(cambio.Clave, cambio.Valor, actual);
			if (problema != null)
				pruebas.Add(new ConfiguracionPruebaDTO { Clave = cambio.Clave, Ok = false, Texto = problema });
			else if (probarClaves && EsClaveAnthropic(cambio.Clave) && cambio.Valor is { Length: > 0 } valor)
				pruebas.Add(await ProbarAnthropicAsync(cambio.Clave, valor, ct));
		}
		ConfiguracionGrabadoDTO respuesta = new() { Pruebas = pruebas };
		// A failing check on any key blocks the whole save, and with grabar false nothing is ever
		// written. In that case the caller only gets the list of checks, so the screen can warn
		// before anything changes.
		if (!grabar || pruebas.Any(p => !p.Ok))
			return respuesta;

		try
		{
			ConfiguracionViva teoria = Teoria();
			respuesta.Version = teoria.Grabar(cambios, pedido.Version, OrigenPantalla, usuario);
			// The mirror is rewritten right after the save succeeds. Grabado is set before the
			// demo step, so a failure on the demo side is reported in EnDemos but the local save
			// stands.
			ConfiguracionEspejo.Escribir(teoria, false);
			respuesta.Grabado = true;
			(int llego, string? porElSaco) = PlaygroundService.ReflejarEnLaApiDeDemos(cambios, AliasDeDemos(teoria.Datos().Select(d => (d.Clave, d.Valor))));
			if (porElSaco != null)
				respuesta.EnDemos = "Se grabó acá, pero no llegó a la API de demos: " + porElSaco;
			else if (llego > 0)
			{
				respuesta.EnDemos = "También quedó en la API de demos, que lo toma sola.";
				respuesta.EnDemosOk = true;
			}
			return respuesta;
		}
		catch (ConflictoConfiguracionException ex)
		{
			respuesta.Success = false;
			respuesta.Error = CreateErrorModel(ex.Message, 409);
			return respuesta;
		}
		catch (Exception ex)
		{
			respuesta.Success = false;
			respuesta.Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo grabar la configuración.", ex, MaxHistorial);
			return respuesta;
		}
	}

	/// <summary>
	/// Da de alta una empresa con los campos de fábrica y el alias como nombre, si no hay ya una con ese alias.
	/// </summary>
	public ConfiguracionGrabadoDTO AltaEmpresa(string? alias, long? version, string? usuario)
	{
		alias = (alias ?? string.Empty).Trim();
		// An empty alias, or one with any character besides letters, digits, '_' or '-', is
		// refused before anything is read.
		if (alias.Length == 0 || alias.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-'))
			return new ConfiguracionGrabadoDTO { Success = false, Error = CreateParameterError("El alias va con letras, números, guion o guion bajo.") };

		string prefijo = SeccionEmpresas + ":" + alias + ":";
		ConfiguracionViva teoria = Teoria();
		// Any existing key under the prefix, in any letter case, counts as the company already
		// being there.
		if (teoria.Datos().Any(d => d.Clave.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)))
			return new ConfiguracionGrabadoDTO { Success = false, Error = CreateParameterError("La empresa " + alias + " ya está en este servidor.") };

		List<CambioConfig> cambios = DeFabrica(alias).Select(kv => new CambioConfig(kv.Key, kv.Value)).ToList();
		return Grabar(teoria, cambios, version, usuario);
	}

	/// <summary>
	/// Los campos que la empresa de fábrica trae y la de la sección no, sin valor, para que la pantalla muestre también lo que falta.
	/// </summary>
	private static IEnumerable<ConfigValor> QueLeFalta(List<ConfigValor> deLaEmpresa)
	{
		// The alias is taken from the first Settings:Empresas key in the section. A section
		// holding only AI overrides has none, so nothing is filled in for it.
		string? alias = deLaEmpresa.Select(d => d.Clave.Split(':')).FirstOrDefault(t => t.Length > 3 && Igual(t[0], SeccionGeneral) && Igual(t[1], "Empresas"))?[2];
		if (alias == null)
			return Array.Empty<ConfigValor>();
		HashSet<string> tiene = deLaEmpresa.Select(d => d.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
		return DeFabrica(alias).Where(kv => !tiene.Contains(kv.Key)).Select(kv => new ConfigValor { Clave = kv.Key });
	}

	/// <summary>
	/// Todos los campos de una empresa nueva como claves del archivo: el alias como nombre y el resto vacío o como viene de fábrica.
	/// </summary>
	private static IEnumerable<KeyValuePair<string, string>> DeFabrica(string alias)
	{
		Comunes.Models.Empresa desdeCero = new Comunes.Models.Empresa
		{
			Nombre = alias,
			Server = string.Empty,
			Database = string.Empty,
			Port = string.Empty,
			User = string.Empty,
			Pass = string.Empty,
			Funciones = new Comunes.Models.FuncionesEmpresa()
		};
		// Nested names and list indexes become ':'-joined segments, so Funciones.Lista[0] becomes
		// Funciones:Lista:0.
		return Aplanar(JObject.FromObject(desdeCero))
			.Select(kv => KeyValuePair.Create($"{SeccionEmpresas}:{alias}:{kv.Key}", kv.Value));
	}

	/// <summary>Da de baja una empresa: borra cada clave que estaba en su sección.</summary>
	public ConfiguracionGrabadoDTO BajaEmpresa(string? alias, long? version, string? usuario)
	{
		// The alias is lowercased and compared ordinally because SeccionDe always builds company
		// sections from the lowercased alias.
		string seccion = PrefijoEmpresa + (alias ?? string.Empty).Trim().ToLowerInvariant();
		ConfiguracionViva teoria = Teoria();
		List<CambioConfig> cambios = teoria.Datos()
			.Where(d => string.Equals(SeccionDe(d.Clave), seccion, StringComparison.Ordinal))
			.Select(d => new CambioConfig(d.Clave, null))
			.ToList();
		if (cambios.Count == 0)
			return new ConfiguracionGrabadoDTO { Success = false, Error = CreateNotFoundError("La empresa " + alias + " no está en este servidor.") };
		return Grabar(teoria, cambios, version, usuario);
	}

	/// <summary>Los últimos cambios grabados, sin los de las empresas de demos y con los secretos tapados.</summary>
	public ConfiguracionHistorialDTO Historial(string? prefijo)
	{
		try
		{
			ConfiguracionViva teoria = Teoria();
			// Ten times the limit is read because demo-company entries are dropped afterwards. The
			// final Take then still has enough rows to reach MaxHistorial.
			List<ConfigCambio> cambios = teoria.Historial(MaxHistorial * 10, prefijo);
			// Demo aliases also come from the before and after values in the history. This way
			// changes to a demo company that has since been removed or renamed are still filtered
			// out.
			HashSet<string> demos = AliasDeDemos(teoria.Datos().Select(d => (d.Clave, d.Valor))
				.Concat(cambios.Select(f => (f.Clave, f.Antes)))
				.Concat(cambios.Select(f => (f.Clave, f.Despues))));
			// Take runs after the demo filter, so up to MaxHistorial own changes are returned.
			List<ConfigCambio> propios = cambios.Where(f => !EsDe(f.Clave, demos)).Take(MaxHistorial).ToList();
			return new ConfiguracionHistorialDTO
			{
				Cambios = propios.Select(f =>
				{
					// History values of secret keys are masked the same way as live values.
					bool secreto = ConfiguracionViva.EsSecreto(f.Clave);
					return new ConfiguracionHistorialItemDTO
					{
						Version = f.Version,
						Clave = f.Clave,
						Etiqueta = ConfiguracionEsquema.Describir(f.Clave).Etiqueta,
						Antes = secreto ? Tapado(f.Antes) : f.Antes,
						Despues = secreto ? Tapado(f.Despues) : f.Despues,
						Origen = f.Origen,
						Usuario = f.Usuario,
						Fecha = DateTime.SpecifyKind(f.Fecha, DateTimeKind.Utc)
					};
				}).ToList()
			};
		}
		catch (Exception ex)
		{
			return new ConfiguracionHistorialDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo leer el historial.", ex, MaxHistorial)
			};
		}
	}

	public ConfiguracionGrabadoDTO Deshacer(long version, string? usuario)
	{
		try
		{
			ConfiguracionViva teoria = Teoria();
			DeshacerConfig deshecho = teoria.Deshacer(version, usuario);
			ConfiguracionEspejo.Escribir(teoria, false);
			// Grabado is true only if at least one change was actually undone. Keys whose old
			// value cannot be decrypted are listed as failed checks instead.
			return new ConfiguracionGrabadoDTO
			{
				Grabado = deshecho.Deshechos > 0,
				Version = deshecho.Version,
				Pruebas = deshecho.SinDeshacer.Select(c => new ConfiguracionPruebaDTO
				{
					Clave = c,
					Ok = false,
					Texto = "Su valor anterior está cifrado con otra llave maestra: quedó como está."
				}).ToList()
			};
		}
		catch (Exception ex)
		{
			return new ConfiguracionGrabadoDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo deshacer el cambio.", ex, MaxHistorial)
			};
		}
	}

	/// <summary>
	/// Atiende un pedido remoto según su operación y devuelve lo que la pantalla tiene que mostrar. Devuelve un <see cref="ResponseModelDTO"/>
	/// para que una operación que el servidor no conoce vuelva como error y no como una respuesta vacía.
	/// </summary>
	public async Task<ResponseModelDTO> HacerAsync(PedidoRemotoDTO pedido, string? usuario, CancellationToken ct)
	{
		// An unknown operation comes back as an explicit error. Because every branch returns
		// ResponseModelDTO, the switch has a single type.
		return pedido.Operacion switch
		{
			"resumen" => Resumen(),
			"seccion" => Detalle(pedido.Clave ?? string.Empty),
			"buscar" => Buscar(pedido.Texto),
			"probar" => await GrabarAsync(pedido.Cambios ?? new ConfiguracionGrabarDTO(), false, usuario, ct),
			"grabar" => await GrabarAsync(pedido.Cambios ?? new ConfiguracionGrabarDTO(), true, usuario, ct),
			"alta" => AltaEmpresa(pedido.Alias, pedido.Version, usuario),
			"baja" => BajaEmpresa(pedido.Alias, pedido.Version, usuario),
			"historial" => Historial(null),
			"deshacer" => Deshacer(pedido.Version ?? 0, usuario),
			_ => new ResponseModelDTO { Success = false, Error = CreateParameterError("Este servidor no conoce esa operación: actualizalo.") }
		};
	}

	public const string SeccionEmpresas = "Settings:Empresas";
	public const string PrefijoEmpresa = "@empresa:";
	public const string OrigenPantalla = "pantalla";
	private const string SeccionGeneral = "Settings";

	/// <summary>
	/// La pantalla de configuración es solo de un <c>InternoRoot</c> con alias <c>seldetia</c>.
	/// </summary>
	public static bool Puede(System.Security.Claims.ClaimsPrincipal usuario)
	{
		return usuario.IsInRole("InternoRoot") && string.Equals(usuario.GetAlias()?.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase);
	}

	private static ConfiguracionGrabadoDTO Grabar(ConfiguracionViva viva, IReadOnlyCollection<CambioConfig> cambios, long? version, string? usuario)
	{
		try
		{
			long nueva = viva.Grabar(cambios, version, OrigenPantalla, usuario);
			ConfiguracionEspejo.Escribir(viva, false);
			return new ConfiguracionGrabadoDTO { Grabado = true, Version = nueva };
		}
		catch (ConflictoConfiguracionException ex)
		{
			return new ConfiguracionGrabadoDTO { Success = false, Error = CreateErrorModel(ex.Message, 409) };
		}
		catch (Exception ex)
		{
			return new ConfiguracionGrabadoDTO
			{
				Success = false,
				Error = CreateGenericError(ConfiguracionViva.MotivoDePermisos(ex) ?? "No se pudo grabar la configuración.", ex, MaxHistorial)
			};
		}
	}

	/// <summary>En qué sección cae una clave del archivo: cada empresa, la IA aparte y todo el resto en General.</summary>
	private static string SeccionDe(string clave)
	{
		// For example, Settings:Empresas:acme:Server goes to "@empresa:acme", Settings:Correo:Host
		// goes to Settings:Correo, Settings:Host goes to Settings, and Otro:Dato goes to Otro. AI
		// keys keep up to three segments.
		if (AliasDe(clave) is { } alias)
			return PrefijoEmpresa + alias;
		string[] partes = clave.Split(':');
		if (ConfiguracionEsquema.EsDeIa(clave))
			return partes.Length <= 3 ? $"{SeccionGeneral}:SabioIA" : string.Join(':', partes[..3]);
		if (string.Equals(partes[0], SeccionGeneral, StringComparison.OrdinalIgnoreCase))
			return partes.Length <= 2 ? SeccionGeneral : string.Join(':', partes[..2]);
		return partes.Length <= 1 ? SeccionGeneral : partes[0];
	}

	/// <summary>El alias de la empresa de una clave de empresa, o null si no es de ninguna.</summary>
	private static string? AliasDe(string clave)
	{
		string[] partes = clave.Split(':');
		// At least four segments are required, so a bare Settings:Empresas:acme with no field does
		// not count as a company key. The alias comes back lowercased to match PrefijoEmpresa
		// sections.
		if (partes.Length > 3 && Igual(partes[0], SeccionGeneral) && Igual(partes[1], "Empresas"))
			return partes[2].ToLowerInvariant();
		if (partes.Length > 4 && Igual(partes[0], SeccionGeneral) && Igual(partes[1], "SabioIA") && Igual(partes[2], "Empresas"))
			return partes[3].ToLowerInvariant();
		return null;
	}

	private static bool Igual(string a, string b)
		=> string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Alias → nombre de cada empresa, sacado de sus claves <c>Settings:Empresas:&lt;alias&gt;:Nombre</c>, sin importar mayúsculas y minúsculas.
	/// </summary>
	private static Dictionary<string, string> NombresDeEmpresas(IEnumerable<ConfigValor> datos)
		=> datos.Select(d => (d, t: d.Clave.Split(':')))
			.Where(x => x.t.Length == 4 && Igual(x.t[0], SeccionGeneral) && Igual(x.t[1], "Empresas") && Igual(x.t[3], "Nombre")
				&& !string.IsNullOrWhiteSpace(x.d.Valor))
			.GroupBy(x => x.t[2].ToLowerInvariant())
			.ToDictionary(g => g.Key, g => g.First().d.Valor.Trim());

	/// <summary>
	/// Sections sort as plain sections, then companies, then demo companies, then AI. Inside each
	/// band, General and "IA · general" come first, then sections by label in es-AR order, ignoring
	/// case.
	/// </summary>
	private static IOrderedEnumerable<T> Ordenar<T>(IEnumerable<T> items, Func<T, ConfiguracionSeccionDTO> seccion)
		=> items.OrderBy(x => seccion(x).EsDeIa ? 3 : seccion(x).EsPlayground ? 2 : seccion(x).EsEmpresa ? 1 : 0)
			.ThenBy(x => seccion(x).Clave is SeccionGeneral or "Settings:SabioIA" ? 0 : 1)
			.ThenBy(x => seccion(x).Etiqueta, StringComparer.Create(CultureInfo.GetCultureInfo("es-AR"), true));

	/// <summary>Comparar sin acentos ni mayúsculas, así "mercado" encuentra "Mercado Libre" y a la inversa.</summary>
	private static bool Contiene(string? texto, string buscado)
		=> !string.IsNullOrEmpty(texto) && Comparar.IndexOf(texto, buscado,
			CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

	private static ConfiguracionSeccionDTO Seccion(string clave, int cantidad, IReadOnlyDictionary<string, string> nombres, HashSet<string> demos)
	{
		if (clave.StartsWith(PrefijoEmpresa, StringComparison.Ordinal))
		{
			string alias = clave[PrefijoEmpresa.Length..];
			string? nombre = nombres.GetValueOrDefault(alias);
			return new ConfiguracionSeccionDTO
			{
				Clave = clave,
				Etiqueta = nombre == null || string.Equals(nombre, alias, StringComparison.OrdinalIgnoreCase) ? alias : nombre + " (" + alias + ")",
				Descripcion = "Alias " + alias + ": su base, sus funciones y lo que pisa de la IA.",
				EsEmpresa = true,
				EsPlayground = demos.Contains(alias),
				Alias = alias,
				Cantidad = cantidad
			};
		}
		CampoConfig nombre_ = ConfiguracionEsquema.Describir(clave);
		string etiqueta = clave == SeccionGeneral ? "General" : clave == "Settings:SabioIA" ? "IA · general" : nombre_.Etiqueta;
		return new ConfiguracionSeccionDTO
		{
			Clave = clave,
			Etiqueta = ConfiguracionEsquema.EsDeIa(clave) && clave != "Settings:SabioIA" ? "IA · " + etiqueta : etiqueta,
			Descripcion = nombre_.Descripcion,
			EsDeIa = ConfiguracionEsquema.EsDeIa(clave),
			Cantidad = cantidad
		};
	}

	/// <summary>Arma la fila con todo lo que sabe el campo, y devuelve junto el puesto que le toca dentro de su esquema.</summary>
	private static (ConfiguracionCampoDTO campo, int orden) Campo(ConfigValor dato, string seccion, IReadOnlyDictionary<string, string> legibles)
	{
		CampoConfig campo = ConfiguracionEsquema.Describir(dato.Clave);
		string[] resto = RestoDe(dato.Clave, seccion);
		// Version 0 marks a row that QueLeFalta made up for a field the company lacks. Such a row
		// has no date or origin to show.
		bool hueco = dato.Version == 0; // no estaba en el archivo
		// A filled-in gap counts as having a value, so a missing secret is not labelled as
		// encrypted with another key. A secret present in the data but absent from the readable
		// values gets that label.
		bool conValor = legibles.TryGetValue(dato.Clave, out string? leido) || hueco;
		// Fields are ordered by the metadata token of the member Resolver finds. Keys that resolve
		// to nothing sort last through int.MaxValue.
		int orden = ConfiguracionEsquema.Resolver(dato.Clave).Item1?.MetadataToken ?? int.MaxValue;
		return (new ConfiguracionCampoDTO
		{
			Clave = dato.Clave,
			Grupo = string.Join(" › ", resto[..^1]),
			Etiqueta = campo.Etiqueta,
			Descripcion = campo.Descripcion,
			Tipo = campo.Tipo,
			Opciones = campo.Opciones?.ToList(),
			Secreto = campo.Secreto,
			Valor = !campo.Secreto ? leido
				: conValor ? Tapado(leido)
				: "(cifrado con otra llave)",
			TieneValor = dato.Valor is { Length: > 0 },
			EnEsquema = campo.EnEsquema,
			Fecha = hueco ? null : DateTime.SpecifyKind(dato.Fecha, DateTimeKind.Utc),
			Usuario = dato.Usuario,
			Origen = hueco ? null : dato.Origen
		}, orden);
	}

	/// <summary>Un secreto sin su valor: a lo sumo sus últimos cuatro caracteres, si es largo y no está cifrado.</summary>
	private static string? Tapado(string? valor)
	{
		if (valor == null)
			return null;
		if (valor.Length == 0)
			return string.Empty;
		// A plain secret of 12 or more characters keeps its last four, so "abcdefgh1234" shows as
		// "••••1234". Shorter values, or values starting with "v1:" or "enc:", show only the dots.
		if (!valor.StartsWith("v1:", StringComparison.Ordinal) && !valor.StartsWith("enc:", StringComparison.Ordinal) && valor.Length >= 12)
			return "••••" + valor[^4..];
		return "••••";
	}

	/// <summary>Lo que le sobra a la clave respecto de la sección por la que se la está mirando, como lista para ir sumando grupos.</summary>
	private static string[] RestoDe(string clave, string seccion)
	{
		if (seccion.StartsWith(PrefijoEmpresa, StringComparison.Ordinal))
		{
			string[] t = clave.Split(':');
			// For a company section the group is what follows the alias. For example,
			// Settings:Empresas:acme:Base:Server gives ["Base","Server"], and
			// Settings:SabioIA:Empresas:acme:Prompt gives ["IA","Prompt"].
			return Igual(t[1], "SabioIA") ? ["IA", .. t[4..]] : t[3..];
		}
		// When the key does not hang below the section, only its last segment is kept. The group
		// built from resto[..^1] is then empty.
		return clave.Length > seccion.Length && clave.StartsWith(seccion + ":", StringComparison.OrdinalIgnoreCase)
			? clave[(seccion.Length + 1)..].Split(':')
			: clave.Split(':')[^1..];
	}

	/// <summary>
	/// Los alias de las empresas de demos: el tercer segmento de cada <c>Settings:Empresas:&lt;alias&gt;:Database</c> cuya base es de demo.
	/// </summary>
	private static HashSet<string> AliasDeDemos(IEnumerable<(string Clave, string Valor)> valores)
	{
		// The set ignores case, since aliases in keys may differ in case from the lowercased
		// section aliases.
		HashSet<string> alias = new(StringComparer.OrdinalIgnoreCase);
		foreach ((string clave, string valor) in valores)
		{
			string[] partes = clave.Split(':');
			if (partes.Length == 4 && Igual(partes[0], SeccionGeneral) && Igual(partes[1], "Empresas") && Igual(partes[3], "Database")
				&& BasesDemo.EsDemo(valor))
				alias.Add(partes[2]);
		}
		return alias;
	}

	/// <summary>La empresa de una clave (de empresa o de su prompt de IA), o null.</summary>
	private static string? AliasDeEmpresa(string clave)
	{
		string[] partes = clave.Split(':');
		if (partes.Length >= 4 && Igual(partes[0], SeccionGeneral) && Igual(partes[1], "Empresas"))
			return partes[2];
		if (partes.Length >= 5 && Igual(partes[0], SeccionGeneral) && Igual(partes[1], "SabioIA") && Igual(partes[2], "Empresas"))
			return partes[3];
		return null;
	}

	private static bool EsDe(string clave, HashSet<string> alias)
		=> alias.Count > 0 && AliasDeEmpresa(clave) is { } e && alias.Contains(e);

	private static bool EsClaveAnthropic(string clave)
		=> clave.EndsWith(":ClaveAnthropic", StringComparison.OrdinalIgnoreCase)
			|| clave.EndsWith(":AnthropicApiKey", StringComparison.OrdinalIgnoreCase);

	/// <summary>Pregunta si la clave acepta su valor: una llamada barata de GET /v1/models, sin pagar una consulta al agente.</summary>
	private async Task<ConfiguracionPruebaDTO> ProbarAnthropicAsync(string clave, string valor, CancellationToken ct)
	{
		try
		{
			using HttpRequestMessage pedido = new(HttpMethod.Get, "https://api.anthropic.com/v1/models?limit=1");
			pedido.Headers.Add("x-api-key", valor);
			pedido.Headers.Add("anthropic-version", "2023-06-01");
			using HttpClient cliente = _http.CreateClient();
			// The 15-second timeout and a cancelled request both end up as TaskCanceledException.
			// Both are reported as Anthropic being unreachable, not as a rejected key.
			cliente.Timeout = TimeSpan.FromSeconds(15);
			using HttpResponseMessage respuesta = await cliente.SendAsync(pedido, ct);
			// Only 401 and 403 mean the key was refused. Any other status is treated as a passing
			// failure worth retrying.
			return respuesta.StatusCode switch
			{
				System.Net.HttpStatusCode.OK => new ConfiguracionPruebaDTO { Clave = clave, Ok = true, Texto = "Anthropic acepta la clave." },
				System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => new ConfiguracionPruebaDTO
				{
					Clave = clave,
					Ok = false,
					Texto = "Anthropic rechaza la clave: no existe, está apagada o está mal copiada."
				},
				_ => new ConfiguracionPruebaDTO { Clave = clave, Ok = false, Texto = $"Anthropic respondió {(int)respuesta.StatusCode}: probá de nuevo en un rato." }
			};
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new ConfiguracionPruebaDTO { Clave = clave, Ok = false, Texto = "No se pudo llegar a Anthropic para probar la clave." };
		}
	}

	private static readonly CompareInfo Comparar = CultureInfo.GetCultureInfo("es-AR").CompareInfo;

	/// <summary>Los valores de un objeto JSON como claves del archivo, con ':' entre cada nivel y cada índice.</summary>
	private static IEnumerable<KeyValuePair<string, string>> Aplanar(JObject objeto)
		=> objeto.Descendants().OfType<JValue>()
			.Where(v => v.Type != JTokenType.Null)
			.Select(v => KeyValuePair.Create(
				string.Join(':', v.Path.Replace("[", ".").Replace("]", string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries)),
				v.Type switch { JTokenType.Boolean => v.Value<bool>().ToString(), _ => Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? string.Empty }));
}
