using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.OBJ;
using SabioDbContext;
using System.Reflection;

namespace SabioAPI.Services
{
	/// <summary>
	/// Permisos sobre los objetos (ALTA_/MODI_/ELIM_) que se registran en <c>PERFILES</c>.
	/// La API es la única que conoce las cadenas de códigos: nada más arma "MODI" + código.
	/// </summary>
	public static class ObjAbmPermisos
	{
		public const string PrefijoAlta = "ALTA";
		public const string PrefijoModificacion = "MODI";
		public const string PrefijoEliminacion = "ELIM";

		/// <summary>
		/// El código es el prefijo seguido del código del caso de uso sin sus tres primeros
		/// caracteres, recortado a 10 caracteres.
		/// </summary>
		public static string DerivarCodigo(string prefijo, string codigoUseCase)
		{
			// A blank code gives empty permission codes, not a bare prefix.
			if (string.IsNullOrWhiteSpace(codigoUseCase)) return string.Empty;
			string codigo = codigoUseCase.Trim();
			// Codes of three characters or fewer yield only the prefix, such as ALTA.
			string resto = codigo.Length > 3 ? codigo[3..] : string.Empty;
			string objeto = prefijo + resto;
			// Example: MODI with UC_CLIENTES gives MODICLIENTES (12 characters), cut to
			// MODICLIENT. The trim removes a space left at the cut.
			return (objeto.Length <= 10 ? objeto : objeto[..10]).Trim();
		}

		/// <summary>
		/// The use case code is stored trimmed, or null when blank, and the three codes are empty
		/// in that case.
		/// </summary>
		public static OBJPermisosDTO DerivarCodigos(string codigoUseCase) => new()
		{
			CodigoUseCase = string.IsNullOrWhiteSpace(codigoUseCase) ? null : codigoUseCase.Trim(),
			CodigoAlta = DerivarCodigo(PrefijoAlta, codigoUseCase),
			CodigoModificacion = DerivarCodigo(PrefijoModificacion, codigoUseCase),
			CodigoEliminacion = DerivarCodigo(PrefijoEliminacion, codigoUseCase)
		};
	}

	/// <summary>
	/// Alcance de lectura y escritura de los endpoints que reciben una entidad por su nombre
	/// (<c>tabla/leer/{entidad}</c> y <c>tabla/guardar/{entidad}</c>), para que un caso de uso solo
	/// los habilite con respecto a las entidades registradas en <c>USECASE.PARAME</c>.
	///
	/// <para>Escritura: se mira <c>Clase</c> y <c>RelacionTabla</c>, no el resto.</para>
	///
	/// <para>Lectura: se deriva de las entidades de la pantalla, de las tablas a las que apuntan
	/// sus claves foráneas y de las tablas que pide el formulario.</para>
	///
	/// <para>Entidades con pantalla propia (<c>perusuarios</c>, <c>pergrupo</c>, <c>usuxgru</c>,
	/// <c>usuarios</c>, <c>usecase</c>, <c>arbol</c>) no se guardan desde un ABM genérico.</para>
	/// </summary>
	public static class ObjAlcanceAbm
	{
		/// <summary>
		/// Parámetros de escritura de <c>USECASE.PARAME</c>.
		/// </summary>
		private static readonly string[] ClavesEscritura = ["Clase", "RelacionTabla"];
		/// <summary>
		/// These keys widen reading but not writing.
		/// </summary>
		private static readonly string[] ClavesSoloLectura = ["RelacionEntidadExterna"];

		/// <summary>
		/// Tablas que se administran desde su propia pantalla y no desde un ABM genérico.
		/// </summary>
		private static readonly Dictionary<string, string> TablasConPantallaPropia = new(StringComparer.Ordinal)
		{
			["PERUSUARIOS"] = "Gestión de usuarios › Seguridad",
			["PERGRUPO"]    = "Gestión de usuarios › Seguridad",
			["USUXGRU"]     = "Gestión de usuarios › Grupos",
			["USUARIOS"]    = "Gestión de usuarios",
			["USECASE"]     = "Casos de uso y menú",
			["ARBOL"]       = "Casos de uso y menú"
		};

		/// <summary>
		/// Maestros que la pantalla de un comprobante lee sin declararlos en su configuración.
		/// </summary>
		private static readonly string[] MaestrosDeComprobante =
		[
			"CENTROS_COSTO", "UBICACIONES_ART", "TARJETAS", "TIPO_PAGO", "CUEBANCOS",
			"PLANCUENTAS", "BANCOS", "MONEDAS", "VENDEDORES", "DEPOSITOS", "TRANSPORTES",
			"CHOFERES", "VEHICULOS", "OBRAS", "LISTAPRECIOS", "FORPAGOS", "SUCURSALES", "ZONAS"
		];

		/// <summary>
		/// Entidades leídas por cada formulario sin que ninguna columna o relación las nombre.
		/// </summary>
		private static readonly Dictionary<string, string[]> TablasDelFormulario = new(StringComparer.OrdinalIgnoreCase)
		{
			["frmVenCom"] = MaestrosDeComprobante,
			["frmNoCon"] = MaestrosDeComprobante,

			["frmTransportes"] = ["VEHICULOS", "CHOFERES"],

			["frmConsultaCom"] =
			[
				"COMPROBANTES", "TIPOCOM", "VENDEDORES", "SUCURSALES", "FORPAGOS", "UNIDADNEGOCIO",
				"MONEDAS", "CATEGORIAS", "PROVINCIAS", "ACTIVIDADES", "ESTADOSNOCON",
				"CENTROS_COSTO", "DESPACHOS", "TRANSPORTES", "DEPOSITOS", "CHOFERES", "VEHICULOS"
			]
		};

		/// <summary>
		/// Las tablas que piden los asistentes del formulario de cuentas (<c>Asiste1</c> y
		/// <c>Asiste2</c>): la que sigue a <c>object</c>, o <c>PAISES</c> si no se indica.
		/// </summary>
		private static IEnumerable<string> TablasDeAsistentes(string? parame)
		{
			foreach (string valor in Valores(parame, ["Asiste1", "Asiste2"]))
			{
				if (string.IsNullOrWhiteSpace(valor)) continue;
				string tabla = "PAISES";
				// Only the first part that mentions object decides the table. With no such part,
				// PAISES stays.
				foreach (string parte in valor.Split(';'))
				{
					if (parte.IndexOf("object", StringComparison.OrdinalIgnoreCase) < 0) continue;
					int corte = parte.IndexOfAny([':', '=']);
					// A part with no ':' or '=' yields SI.
					tabla = corte < 0 ? "SI" : parte[(corte + 1)..].Trim();
					break;
				}
				yield return tabla;
			}
		}

		/// <summary>Prefijos de módulo: en <c>USECASE.PARAME</c> la clase puede escribirse <c>E.Facturacion_Operaciones</c>.</summary>
		private static readonly string[] Prefijos = ["EG.", "ES.", "ED.", "EC.", "E."];

		/// <summary>
		/// Entidades del contexto indexadas por su nombre normalizado.
		/// </summary>
		private static readonly Lazy<Dictionary<string, Type>> Entidades = new(() =>
			typeof(SabioDbContext.SabioDbContext).Assembly.GetTypes()
				.Where(t => t.Namespace == "SabioDbContext" && t.IsClass && t.Name.EndsWith("Model", StringComparison.Ordinal))
				.GroupBy(t => Normalizar(t.Name))
				.ToDictionary(g => g.Key, g => g.First()));

		/// <summary>
		/// Nombre de entidad sin prefijo de módulo, sin el sufijo <c>Model</c>, sin guiones bajos
		/// y en mayúsculas.
		/// </summary>
		public static string Normalizar(string nombre)
		{
			string limpio = (nombre ?? string.Empty).Trim();
			// Only one module prefix is removed. For example, E.Facturacion_Operaciones normalizes
			// to FACTURACIONOPERACIONES.
			foreach (string prefijo in Prefijos)
				if (limpio.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
					{ limpio = limpio[prefijo.Length..]; break; }
			if (limpio.EndsWith("Model", StringComparison.OrdinalIgnoreCase)) limpio = limpio[..^5];
			// With underscores removed, CENTROS_COSTO and CentrosCostoModel meet as CENTROSCOSTO.
			return limpio.Replace("_", string.Empty).ToUpperInvariant();
		}

		/// <summary>
		/// Indica si la pantalla administra la entidad: la nombra en <c>Clase</c> o
		/// <c>RelacionTabla</c> y no tiene pantalla propia.
		/// </summary>
		public static bool Administra(string parame, string entidad)
		{
			string tabla = Normalizar(entidad);
			// Tables with their own screen are refused even if PARAME names them.
			if (TablasConPantallaPropia.ContainsKey(tabla)) return false;
			return Valores(parame, ClavesEscritura)
				.Any(v => Normalizar(v) == tabla);
		}

		/// <summary>
		/// Las entidades que graba la pantalla, sin el prefijo de módulo y sin duplicados.
		/// </summary>
		public static IReadOnlyList<string> TablasQueGraba(string parame) =>
			Valores(parame, ClavesEscritura).Select(Normalizar).Where(t => !TablasConPantallaPropia.ContainsKey(t))
				.Select(t => Entidades.Value.TryGetValue(t, out Type? tipo) ? tipo.Name : null)
				.OfType<string>().Distinct().ToList();

		/// <summary>
		/// Para el mensaje del rechazo: dónde se administra la entidad con pantalla propia.
		/// </summary>
		public static string? PantallaPropia(string entidad) =>
			TablasConPantallaPropia.GetValueOrDefault(Normalizar(entidad));

		/// <summary>
		/// Returns null when writing is allowed, otherwise the rejection message. Tables with their
		/// own screen are rejected before any query, so no code can open them. An unknown code has
		/// a null PARAME, so writing is rejected.
		/// </summary>
		public static async Task<string?> VerificarEscrituraAsync(SabioDbContext.SabioDbContext db,
			string codigoUseCase, string entidad, CancellationToken ct = default)
		{
			string tabla = Normalizar(entidad);
			if (TablasConPantallaPropia.TryGetValue(tabla, out string? pantalla))
				return $"{entidad} se modifica desde {pantalla}, no desde un ABM genérico.";
			string? parame = await ParameAsync(db, codigoUseCase, ct);

			return Valores(parame, ClavesEscritura).Any(v => Normalizar(v) == tabla)
				? null : $"La pantalla {codigoUseCase} no administra {entidad}.";
		}

		/// <summary>
		/// Lo que la pantalla muestra: sus entidades, las tablas a las que apuntan sus claves
		/// foráneas, las tablas de su formulario y, en el formulario de cuentas, las de sus asistentes.
		/// </summary>
		public static async Task<string?> VerificarLecturaAsync(SabioDbContext.SabioDbContext db,
			string codigoUseCase, string entidad, CancellationToken ct = default)
		{
			// Parame and Formul are read in one query. An unknown code leaves both null, so
			// nothing is in scope and reading is rejected.
			var u = await db.Usecase.AsNoTracking()
				.Where(x => x.Codigo == codigoUseCase)
				.Select(x => new { x.Parame, x.Formul })
				.FirstOrDefaultAsync(ct);
			string? parame = u?.Parame;

			// RelacionEntidadExterna widens reading only, never writing. Blank values are dropped
			// so they cannot match.
			HashSet<string> propias = Valores(parame, [.. ClavesEscritura, .. ClavesSoloLectura])
				.Select(Normalizar)
				.Where(t => t.Length > 0)
				.ToHashSet(StringComparer.Ordinal);
			// The copy lets foreign keys be added while the loop still walks only the declared
			// entities. Foreign keys are followed one level, not through the tables they reach.
			var alcance = new HashSet<string>(propias, StringComparer.Ordinal);

			foreach (string tabla in propias)
			{
				// Names with no model class still grant reading by name but contribute no foreign
				// keys.
				if (!Entidades.Value.TryGetValue(tabla, out Type? tipo)) continue;
				foreach (IsForeignKeyAttribute? fk in tipo.GetProperties(BindingFlags.Instance | BindingFlags.Public)
					.Select(p => p.GetCustomAttribute<IsForeignKeyAttribute>())
					.Where(a => a != null && !string.IsNullOrWhiteSpace(a.Tabla)))
					alcance.Add(Normalizar(fk!.Tabla));
			}

			string formulario = (u?.Formul ?? "").Trim();
			if (TablasDelFormulario.TryGetValue(formulario, out string[]? delFormulario))
				foreach (string tabla in delFormulario)
					alcance.Add(Normalizar(tabla));

			// The assistant tables are added only for this form. Elsewhere Asiste1 and Asiste2 are
			// ignored.
			if (string.Equals(formulario, "frmABMCtas", StringComparison.OrdinalIgnoreCase))
				foreach (string tabla in TablasDeAsistentes(parame))
					alcance.Add(Normalizar(tabla));

			return alcance.Contains(Normalizar(entidad))
				? null : $"La pantalla {codigoUseCase} no muestra {entidad}.";
		}

		/// <summary>
		/// La columna por la que el caso le pide a la pantalla solo sus registros
		/// (<c>PARAME="Clase=T;FiltroCampo=ControlUsuario"</c>), siempre que la pantalla nombre
		/// la entidad en su <c>Clase</c>.
		/// </summary>
		public static async Task<string?> FiltroCampoAsync(SabioDbContext.SabioDbContext db,
			string codigoUseCase, string entidad, CancellationToken ct = default)
		{
			string? parame = await ParameAsync(db, codigoUseCase, ct);
			string tabla = Normalizar(entidad);
			// Only Clase enables the filter, not RelacionTabla. The first non-empty FiltroCampo
			// wins.
			if (!Valores(parame, ["Clase"]).Any(v => Normalizar(v) == tabla)) return null;
			return Valores(parame, ["FiltroCampo"]).FirstOrDefault(v => v.Length > 0);
		}

		private static async Task<string?> ParameAsync(SabioDbContext.SabioDbContext db,
			string codigoUseCase, CancellationToken ct) =>
			await db.Usecase.AsNoTracking()
				.Where(u => u.Codigo == codigoUseCase)
				.Select(u => u.Parame)
				.FirstOrDefaultAsync(ct);

		/// <summary>
		/// Valor de cada clave pedida: el que sigue al primer <c>=</c>, con la clave sin el
		/// calificador <c>ENTIDAD.</c>.
		///
		/// <para>Coma y barra vertical separan indistintamente las claves de <c>PARAME</c>.</para>
		/// </summary>
		private static IEnumerable<string> Valores(string? parame, string[] claves)
		{
			if (string.IsNullOrWhiteSpace(parame)) yield break;
			// Valores splits on commas and bars, so a value can hold neither. This is why the
			// assistants use ';' inside their value.
			foreach (string segmento in parame.Split([',', '|'], StringSplitOptions.RemoveEmptyEntries))
			{
				// The split keeps any later '=' inside the value. A segment without '=' is
				// ignored.
				string[] par = segmento.Split('=', 2);
				if (par.Length != 2) continue;
				string clave = par[0].Trim();
				// A qualified key such as ENT.RelacionTabla matches RelacionTabla. The last dot is
				// used, so only the final part counts.
				int punto = clave.LastIndexOf('.');
				if (punto >= 0) clave = clave[(punto + 1)..];
				if (claves.Any(c => string.Equals(c, clave, StringComparison.OrdinalIgnoreCase)))
					yield return par[1].Trim();
			}
		}
	}
}
