using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
	/// <summary>Arma el Excel del cubo: con todo el detalle y los niveles plegables si entra; si no, con la vista abierta en
	/// pantalla. Con medidas de anio anterior carga ademas el mismo periodo corrido un anio.</summary>
	internal async Task<(CuboArchivoDTO Archivo, PivotResultadoDTO Resumen, ErrorModelDTO Error)> ArmarExcelAsync(string alias, string codigo, CuboDatos datos, CuboEsquema esquema, PivotLayoutDTO layout, DateTime? desde, DateTime? hasta, bool todoAbierto, string titulo, bool esperarCarga, CancellationToken ct, long? maxBytes = null)
	{
		CuboDatos anteriores = null;
		// Referencia del anio pasado: el mismo periodo corrido un anio. Solo se carga si hay periodo completo.
		if (UsaAnioAnterior(layout) && desde.HasValue && hasta.HasValue)
		{
			// Reading with false and esperarCarga: if the prior-year load is still running, the
			// export stops with the loading message rather than comparing against partial data.
			var carga = await DatosAsync(alias, codigo, desde.Value.AddYears(-1), hasta.Value.AddYears(-1), false, ct, esperarCarga);
			if (carga.EnProceso != null)
				return (null, null, CreateParameterError(MsgCargando));
			if (carga.Datos == null)
				return (null, null, carga.Error);
			anteriores = carga.Datos;
		}

		// La vista son los niveles abiertos en pantalla; con todoAbierto no hace falta.
		var vista = todoAbierto ? null : Resumen(codigo, datos, esquema, layout, desde, hasta, anteriores);
		var expFilas = layout.ExpansionFilas;
		var expCols = layout.ExpansionColumnas;
		PivotResultadoDTO resumen;
		try
		{
			var nf = layout.Filas.Sum(id => esquema.NivelesDe(id).Count);
			var nc = layout.Columnas.Sum(id => esquema.NivelesDe(id).Count);
			// Opening every level (0 to nf-1) makes the next Resumen produce the full detail, so
			// the Excel can carry collapsible levels. With two row fields of path depth 2 and 1,
			// nf is 3 and NivelesTodos is [0, 1, 2].
			layout.ExpansionFilas = new PivotExpansionDTO { NivelesTodos = Enumerable.Range(0, nf).ToList() };
			layout.ExpansionColumnas = new PivotExpansionDTO { NivelesTodos = Enumerable.Range(0, nc).ToList() };
			resumen = Resumen(codigo, datos, esquema, layout, desde, hasta, anteriores);
		}
		catch (PivotDemasiadoGrandeException) when (vista != null)
		{
			// Todo el detalle abierto no entra: el Excel sale de la vista abierta.
			resumen = null;
		}
		finally
		{
			// The caller's expansion has to come back even if Resumen throws, because the same
			// layout object is reused after this method.
			layout.ExpansionFilas = expFilas;
			layout.ExpansionColumnas = expCols;
		}

		var resumenVista = vista ?? resumen;

		var cubos = await CubosAsync(alias);
		var descripcion = cubos.FirstOrDefault(c => c.Codigo == codigo)?.Descripcion ?? codigo;
		var tituloFinal = string.IsNullOrWhiteSpace(titulo) ? descripcion : titulo.Trim();
		var resumenLineas = new List<string>
		{
			"Cubo: " + descripcion,
			$"Período: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}",
			"Medidas: " + string.Join(", ", resumenVista.Medidas.Select(x => x.Nombre)),
		};
		if (anteriores != null)
			resumenLineas.Add($"Comparado con: {desde!.Value.AddYears(-1):dd/MM/yyyy} al {hasta!.Value.AddYears(-1):dd/MM/yyyy}");
		foreach (var f in layout.Filtros)
		{
			var vals = string.Join(", ", f.Valores.Take(12)) + (f.Valores.Count > 12 ? $" (+{f.Valores.Count - 12})" : string.Empty);
			resumenLineas.Add(esquema.NombreNivel(f.Campo) + ": " + (f.Excluir ? "sin " : "sólo ") + vals);
		}
		resumenLineas.Add($"Generado el {DateTime.Now:dd/MM/yyyy HH:mm}");
		// Si todo el detalle no entro, el Excel sale de la vista abierta y los niveles cerrados quedan afuera.
		var notaCerrados = "Los niveles cerrados no van en este Excel: con todo el detalle es demasiado grande. Abrí en pantalla los que necesites antes de exportar.";
		// A null resumen means the full detail did not fit, so the Excel is built from the view
		// and carries the note about closed levels. Otherwise the full grid is built and the view
		// goes along with it.
		var excel = resumen == null
			? CuboExcel.Generar(vista, tituloFinal, [.. resumenLineas, notaCerrados])
			: CuboExcel.Generar(resumen, tituloFinal, [.. resumenLineas, "Abrí y cerrá niveles con + y − (a la izquierda las filas, arriba las columnas) o con los números 1, 2, 3 de la esquina."], vista);
		// Si el Excel con todo el detalle pasa el tope de bytes y hay vista abierta, sale el de la vista.
		if (resumen != null && maxBytes is long tope && excel.Length > tope && vista != null)
			excel = CuboExcel.Generar(vista, tituloFinal, [.. resumenLineas, notaCerrados]);
		// Nombre del archivo: el titulo sin caracteres invalidos y la fecha.
		var nombreBase = string.Concat(tituloFinal.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
		return (new CuboArchivoDTO
		{
			NombreArchivo = $"{nombreBase} {DateTime.Now:yyyyMMdd-HHmm}.xlsx",
			ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
			ContenidoBase64 = Convert.ToBase64String(excel),
		}, resumenVista, null);
	}

	// ==================== Motor: referencia contra el mismo periodo del anio anterior ====================
	// El cubo del anio anterior se calcula con el mismo pedido sobre los datos corridos un anio; las filas se cruzan por su
	// ruta y las columnas por ruta y tipo.

	/// <summary>El pivote del pedido (con la referencia del año anterior si la lleva).</summary>
	private static PivotResultadoDTO Resumen(string codigo, CuboDatos datos, CuboEsquema esquema, PivotLayoutDTO layout, DateTime? desde, DateTime? hasta, CuboDatos anteriores) =>
		new CalculoPivot { codigo = codigo, datos = datos, esquema = esquema, layout = layout, desde = desde, hasta = hasta, anteriores = anteriores }.Calcular();

	/// <summary>La clave de una fila o columna por su ruta, para cruzarla con la del año anterior.</summary>
	private static string Ruta(List<string> ruta) => string.Join(CuboEsquema.Separador, ruta ?? []);

	private static bool UsaAnioAnterior(PivotLayoutDTO layout) =>
		layout.Medidas.Any(m => PivotMostrarComoTextos.EsAnioAnterior(m.MostrarComo));

	/// <summary>Reemplaza los valores de las medidas de anio anterior por el valor del anio anterior, la diferencia absoluta o
	/// la variacion porcentual, y recalcula el maximo de cada una de esas medidas.</summary>
	private static void CompararConAnioAnterior(PivotResultadoDTO r, CuboDatos anteriores, PivotLayoutDTO layout, DateOnly? desde, DateOnly? hasta, int maxFilas, int maxCeldas, IReadOnlyList<CuboColumnaConfigDTO> config)
	{
		int n = r.Medidas.Count;
		var idx = Enumerable.Range(0, n).Where(m => PivotMostrarComoTextos.EsAnioAnterior(r.Medidas[m].MostrarComo)).ToList();
		if (idx.Count == 0)
			return;

		// La grilla del anio anterior: el mismo pedido con valores simples, sin top, formatos ni orden.
		PivotResultadoDTO previo = null;
		if (anteriores != null)
		{
			// The prior data is shifted forward one year so its dates fall inside the current
			// desde..hasta window and the same filters apply.
			var c = anteriores.CorrerAnios(1);
			// The JSON round trip is a deep copy, so plain values, no TopN, no formats and a
			// default order never touch the caller's layout.
			var pedido = JsonSerializer.Deserialize<PivotLayoutDTO>(JsonSerializer.Serialize(layout))!;
			foreach (var m in pedido.Medidas)
				m.MostrarComo = PivotMostrarComo.Valor;
			pedido.TopN = [];
			pedido.Formatos = [];
			pedido.Orden = new PivotOrdenDTO();
			previo = new PivotMotor(c, CuboEsquema.Desde(c, config), pedido, maxFilas, maxCeldas, desde, hasta).Calcular();
		}

		var posFila = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var colsPrevias = new Dictionary<(string Ruta, PivotTipoColumna Tipo), int>();
		if (previo != null)
		{
			for (int i = 0; i < previo.Filas.Count; i++)
				if (!previo.Filas[i].EsResto)
					posFila.TryAdd(Ruta(previo.Filas[i].Ruta), i);
			for (int j = 0; j < previo.Columnas.Count; j++)
				colsPrevias.TryAdd((Ruta(previo.Columnas[j].Ruta).ToUpperInvariant(), previo.Columnas[j].Tipo), j);
		}
		// -1 marks a current column with no counterpart in the prior grid, and its reference
		// becomes null.
		var colRef = r.Columnas.Select(c => colsPrevias.TryGetValue((Ruta(c.Ruta).ToUpperInvariant(), c.Tipo), out var j) ? j : -1).ToArray();

		foreach (var m in idx)
		{
			var como = r.Medidas[m].MostrarComo;
			var maxAbs = 0d;
			for (int i = 0; i < r.Filas.Count; i++)
			{
				var fila = r.Filas[i];
				var fp = fila.EsResto || previo == null || !posFila.TryGetValue(Ruta(fila.Ruta), out var p2) ? -1 : p2;
				// El maximo solo cuenta filas cerradas y columnas de dimension.
				var cerrado = fila.Nivel >= 0 && !fila.Expandida && !fila.EsResto;
				for (int j = 0; j < r.Columnas.Count; j++)
				{
					// Values are stored column-major by measure: cell (column j, measure m) is at
					// j*n+m. With n=3 measures, column 2 measure 1 is at index 7.
					var actual = r.Valores[i][j * n + m];
					var ref2 = fp < 0 || colRef[j] < 0 ? (double?)null : previo.Valores[fp][colRef[j] * n + m];
					double? v = fila.EsResto || previo == null ? null : como switch
					{
						PivotMostrarComo.AnioAnteriorValor => ref2,
						PivotMostrarComo.AnioAnteriorDiferencia => actual is null && ref2 is null ? null : (actual ?? 0) - (ref2 ?? 0),
						_ => ref2 is null or 0 ? null : ((actual ?? 0) - ref2.Value) / Math.Abs(ref2.Value),
					};
					// NaN or infinity becomes null so that neither the grid nor the maximum gets a
					// non-finite number.
					if (v is double d && !double.IsFinite(d))
						v = null;
					r.Valores[i][j * n + m] = v;
					if (v is not null && cerrado && r.Columnas[j].Tipo == PivotTipoColumna.Dimension)
						maxAbs = Math.Max(maxAbs, Math.Abs(v.Value));
				}
			}
			// The maximum is reset to the largest absolute compared value, because the original
			// maximum was on another scale.
			if (m < r.MaximosPorMedida.Count)
				r.MaximosPorMedida[m] = maxAbs;
		}
	}

	private static string HashEstable(string texto)
	{
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(texto));
		// Only the first 8 bytes of the SHA-256 are kept, which gives 16 uppercase hex characters.
		return Convert.ToHexString(hash, 0, 8);
	}

	// ==================== Validacion del layout ====================

	private static void Normalizar(PivotLayoutDTO layout, CuboEsquema esquema, List<string> avisos)
	{
		var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// usados is shared across rows, columns and filter fields, so a field keeps only its first
		// placement, in that order.
		List<string> Limpiar(IEnumerable<string> ids) => (ids ?? [])
			.Select(esquema.Canonico)
			.Where(id => id != null && usados.Add(id) && esquema.EsCampoAgrupador(id))
			.ToList();
		layout.Filas = Limpiar(layout.Filas);
		layout.Columnas = Limpiar(layout.Columnas);
		layout.CamposFiltro = Limpiar(layout.CamposFiltro);

		var medidasBase = new List<PivotMedidaDTO>();
		var indiceMedida = new Dictionary<(string, PivotAgregado, PivotMostrarComo, string, string), int>();
		// Mapa de posicion vieja -> nueva para reencadenar TopN, Formatos y el orden. Medidas duplicadas (misma variable con
		// el mismo agregado, "como mostrar", formula y titulo) colapsan a una sola.
		var posicion = new int?[(layout.Medidas ?? []).Count];
		for (int k2 = 0; k2 < (layout.Medidas ?? []).Count; k2++)
		{
			var original = (layout.Medidas ?? [])[k2];
			if (original == null)
				continue;
			var base2 = esquema.Resolver(original, out var aviso);
			if (base2 == null)
			{
				// La medida que no se puede resolver se descarta; si el esquema explica por que, queda el aviso.
				if (aviso != null)
					avisos.Add("Medida calculada " + aviso);
			}
			else
			{
				var clave = (base2.Campo.ToUpperInvariant(), base2.Agregado, base2.MostrarComo, base2.Formula ?? string.Empty, (base2.Titulo ?? string.Empty));
				if (indiceMedida.TryGetValue(clave, out var yaExiste))
					posicion[k2] = yaExiste;
				else
				{
					posicion[k2] = indiceMedida[clave] = medidasBase.Count;
					medidasBase.Add(new PivotMedidaDTO { Campo = base2.Campo, Agregado = base2.Agregado, MostrarComo = base2.MostrarComo, Formula = base2.Formula, Titulo = base2.Titulo, FormatoValor = base2.FormatoValor });
				}
			}
		}
		layout.Medidas = medidasBase;
		if (layout.Medidas.Count == 0)
		{
			layout.Medidas = esquema.LayoutInicial().Medidas;
			// When falling back to the initial measures, old indices mean nothing, so every TopN,
			// format and order reference is dropped.
			posicion = [];
		}

		var nivelesFilas = layout.Filas.Sum(id => esquema.NivelesDe(id).Count);
		layout.TopN = (layout.TopN ?? [])
			.Where(t => t.Medida >= 0 && t.Medida < posicion.Length && t.Medida < esquema.Medidas.Count && posicion[t.Medida] != null)
			.GroupBy(t => t.Nivel) // si mandan dos reglas del mismo nivel, gana la ultima (como en medidas duplicadas)
			.Select(g => g.Last())
			.Select(t => t with
			{
				Medida = posicion[t.Medida]!.Value, // posicion viene de medidasBase (la dedup arriba)
				Nivel = nivelesFilas <= 0
					? -1                                                                           // sin filas (grafico serie: lo fija el motor)
					: t.Nivel is >= -1 and < 0 ? nivelesFilas - 1                                   // -1 (los demas niveles): el ultimo
					: nivelesFilas == 1 ? 0                                                         // solo hay nivel 0: significa ese nivel
					: Math.Clamp(t.Nivel < 0 ? nivelesFilas + t.Nivel : t.Nivel, 0, nivelesFilas - 2),
			})
			.OrderBy(t => t.Nivel)
			.ToList();

		// Solo quedan los formatos de medidas que siguen en el layout y que pintan un fondo.
		bool LlevaFondo(PivotFormatoCondicionalDTO f) => (f.Color ?? string.Empty).Trim() is not "" or "none";
		layout.Formatos = (layout.Formatos ?? [])
			.Where(f => f.Medida >= 0 && f.Medida < posicion.Length && posicion[f.Medida] != null && LlevaFondo(f))
			.Select(f => f with { Medida = posicion[f.Medida]!.Value })
			.GroupBy(f => f.Medida) // si mandan dos reglas de una misma medida, gana la ultima (como en TopN)
			.Select(g => g.Last())
			.ToList();

		layout.Filtros = (layout.Filtros ?? [])
			.Where(f => f != null && esquema.Canonico(f.Campo) != null)
			.Select(f => f with { Campo = esquema.Canonico(f.Campo), Valores = f.Valores.Distinct(StringComparer.OrdinalIgnoreCase).ToList() })
			.Where(f => f.Valores.Count > 0 || !f.Excluir)
			.ToList();
		foreach (var f in layout.Filtros)
		{
			// A filtered field must be in the layout, so any field not placed anywhere is added to
			// the filter fields.
			var usado = layout.Filas.Concat(layout.Columnas).Concat(layout.CamposFiltro).Contains(f.Campo, StringComparer.OrdinalIgnoreCase);
			if (!usado)
				layout.CamposFiltro.Add(f.Campo);
		}

		// Indice nuevo de la medida original, o null si no se pudo resolver.
		int? AListaNueva(int original) => original >= 0 && original < posicion.Length ? posicion[original] : null;

		layout.ExpansionFilas ??= new PivotExpansionDTO();
		layout.ExpansionColumnas ??= new PivotExpansionDTO();
		layout.Orden ??= new PivotOrdenDTO();
		// An order measure that was dropped or out of range falls back to measure 0.
		layout.Orden.Medida = AListaNueva(layout.Orden.Medida).GetValueOrDefault();
		layout.Orden.CamposDescendentes = (layout.Orden.CamposDescendentes ?? [])
			.Select(esquema.Canonico)
			.Where(id => id != null)
			.Select(id => id!)
			.ToList();

		// The hint is shown only when there are no other warnings, so a measure warning is not
		// hidden behind it.
		if (layout.Filas.Count + layout.Columnas.Count == 0 && avisos.Count == 0)
			avisos.Add("Arrastrá campos a Filas o Columnas para abrir el cubo.");
	}

	private static DateOnly? Dia(DateTime? fecha) => fecha.HasValue ? DateOnly.FromDateTime(fecha.Value) : null;
}
