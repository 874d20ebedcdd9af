/*
 * Applies a JSON list of edit operations to one sheet of an Excel workbook or of a CSV or TXT text
 * loaded into a one-sheet package, and returns the new bytes. It also returns a sentence per
 * change, the final size and a short preview. Aplicar picks the sheet and measures it again before
 * each change with PlanillaSelrovik.Medir. Uno sends each change to its operation, and those share
 * the helpers for columns, row conditions, value conversion and writing. Formulas are only
 * recalculated once, after every change succeeds, and CSV input is written back with its own
 * separator and encoding.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OfficeOpenXml;

namespace SabioAPI.RalbeTia;

internal static class PlanillaEdicion
{
	/// <summary>
	/// What a successful edit returns: the file bytes, one sentence per change in order, the sheet
	/// name, the data row count and headers as finally measured, and the text built by Muestra.
	/// </summary>
	internal sealed record Resultado(byte[] Datos, IReadOnlyList<string> Hechos, string Hoja, int Filas, List<string> Columnas, string Muestra);

	/// <summary>
	/// Aplica los cambios, en orden, a la hoja elegida (o la primera con datos) del Excel o CSV. O se
	/// aplican todos, o vuelve null con el motivo del primero que falló: nunca queda a medias. Las
	/// fórmulas se calculan una sola vez, al final; un CSV vuelve como CSV, con su separador.
	/// </summary>
	internal static (Resultado? Resultado, string? Motivo) Aplicar(byte[] datos, string nombre, string? hoja, JsonElement cambios)
	{
		// An empty array or a non-array is rejected before any file is opened.
		if (cambios.ValueKind != JsonValueKind.Array || cambios.GetArrayLength() == 0)
			return (null, "`cambios` es una lista con al menos un cambio, cada uno con su `op`.");

		// Both .csv and .txt names go down the CSV path, and the extension check ignores case.
		var esCsv = nombre.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || nombre.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
		// EPPlus needs a license context set before any package is created or read.
		ExcelPackage.LicenseContext = LicenseContext.Commercial;
		var csv = esCsv ? PlanillaSelrovik.LeerLineasCsv(datos) : null;
		using var paquete = csv is not null ? DesdeCsv(csv) : new ExcelPackage(new MemoryStream(datos));

		// A CSV package holds a single sheet, so any requested sheet name is ignored for it.
		// Otherwise the first sheet whose name contains the trimmed request, ignoring case, wins;
		// for example "vent" matches "Ventas 2024". With no request, the first sheet that has a
		// used range is taken.
		var elegida = string.IsNullOrWhiteSpace(hoja) || csv is not null
			? paquete.Workbook.Worksheets.FirstOrDefault(w => w.Dimension is not null)
			: paquete.Workbook.Worksheets.FirstOrDefault(w => w.Name.Contains(hoja.Trim(), StringComparison.OrdinalIgnoreCase));
		// This covers both a missing match and a matched sheet with no used range. The message
		// lists every sheet name so the caller can retry.
		if (elegida?.Dimension is null)
			return (null, string.IsNullOrWhiteSpace(hoja) || csv is not null
				? "la planilla está vacía."
				: $"no hay una hoja «{hoja}» con datos. Hojas: {string.Join(", ", paquete.Workbook.Worksheets.Select(w => w.Name))}.");

		// The list and the formula flag are filled by the operations through Uno; the flag is
		// passed by ref.
		var hechos = new List<string>();
		var conFormulas = false;
		// 1-based counter used only to prefix error messages, for example "cambio 2: ...".
		var numero = 0;
		foreach (var cambio in cambios.EnumerateArray())
		{
			numero++;
			// Cada cambio mide la hoja de nuevo: el anterior pudo quitar o sumar columnas y filas.
			var marco = PlanillaSelrovik.Medir(elegida);
			// An earlier change may have left nothing that Medir recognises as data, so this is
			// checked before each change.
			if (marco is null) return (null, $"cambio {numero}: la hoja quedó sin datos.");
			// On the first error the method returns without bytes and the package is disposed by
			// the using, so none of the edits already made to it leave this method.
			if (Uno(elegida, marco, cambio, hechos, ref conFormulas) is { } error)
				return (null, $"cambio {numero}: {error}");
		}

		// Only reached when some change wrote a formula. A calculation failure also discards every
		// change.
		if (conFormulas && Calcular(elegida) is { } falla) return (null, falla);

		// Measured once more because the final change may have moved the bounds that the result
		// and the CSV writer use.
		var final = PlanillaSelrovik.Medir(elegida);
		if (final is null) return (null, "la hoja quedó sin datos.");
		// A CSV goes back to text from the measured block only, while a workbook is saved whole
		// with all of its sheets.
		var bytes = csv is not null ? ACsv(elegida, final, csv) : paquete.GetAsByteArray();
		return (new Resultado(bytes, hechos, elegida.Name, final.Filas, final.Columnas, Muestra(elegida, final)), null);
	}

	/// <summary>
	/// Argentine culture, used for thousand-separated counts in messages (1234 → "1.234"), for
	/// decimal commas and for accent-aware comparisons.
	/// </summary>
	private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
	/// <summary>
	/// Comparisons with these options treat "Camión", "camion" and "CAMIÓN" as equal.
	/// </summary>
	private const CompareOptions Flojo = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

	private const int FilasDeMuestra = 5;

	/// <summary>
	/// Matches a placeholder in braces with no nested braces, for example {Precio} or {fila}. The
	/// one-second timeout limits how long a match on a long formula can run.
	/// </summary>
	private static readonly Regex Marcador = new(@"\{([^{}]+)\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

	/// <summary>Calcula las fórmulas de la hoja, una única vez.</summary>
	private static string? Calcular(ExcelWorksheet hoja)
	{
		try
		{
			// Calculates the formulas of this sheet only.
			hoja.Calculate();
			return null;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// The engine's own message is kept and followed by a hint about English function names
			// and comma-separated arguments.
			return "la fórmula no se pudo calcular (" + ex.Message + "). Las funciones van en inglés (SUM, IF, ROUND) y los argumentos con coma.";
		}
	}

	/// <summary>
	/// Runs one change against the current measurements. It returns null on success after the
	/// operation has added its sentence to hechos, or returns an error message and leaves hechos
	/// unchanged.
	/// </summary>
	private static string? Uno(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos,
		ref bool conFormulas)
	{
		if (cambio.ValueKind != JsonValueKind.Object) return "cada cambio es un objeto con su `op`.";
		// A missing or non-string op becomes empty text and falls through to the unknown-op
		// message. The op name is trimmed and compared in lowercase, so " Filtrar " also works.
		var op = (Texto(cambio, "op") ?? string.Empty).Trim().ToLowerInvariant();

		return op switch
		{
			"quitar_columnas" or "quitar_columna" => QuitarColumnas(hoja, marco, cambio, hechos),
			"dejar_columnas" => DejarColumnas(hoja, marco, cambio, hechos),
			"renombrar_columna" => RenombrarColumna(hoja, marco, cambio, hechos),
			"agregar_columna" => AgregarColumna(hoja, marco, cambio, hechos, ref conFormulas),
			"filtrar" => QuitarFilas(hoja, marco, cambio, hechos, dejarLasQueCumplen: true),
			"quitar_filas" => QuitarFilas(hoja, marco, cambio, hechos, dejarLasQueCumplen: false),
			"ordenar" => Ordenar(hoja, marco, cambio, hechos),
			"cambiar" => Cambiar(hoja, marco, cambio, hechos, ref conFormulas),
			"reemplazar_texto" => ReemplazarTexto(hoja, marco, cambio, hechos),
			"agregar_filas" => AgregarFilas(hoja, marco, cambio, hechos),
			_ => "no conozco la op «" + op + "». Las que hay: quitar_columnas, dejar_columnas, renombrar_columna, agregar_columna, filtrar, quitar_filas, ordenar, cambiar, reemplazar_texto, agregar_filas.",
		};
	}

	// ------------------------------------------------------------------
	// Columnas.
	// ------------------------------------------------------------------

	private static string? QuitarColumnas(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		// Columns may be given as header names or as whatever IndiceDeColumna accepts. Repeated
		// names count once.
		var (indices, error) = Columnas(marco, cambio);
		if (error is not null) return error;
		// At least one column has to survive, so asking for every column is an error.
		if (indices.Count >= marco.Columnas.Count) return "eso quitaría todas las columnas.";

		// Deleting from right to left keeps the sheet positions of the columns still to delete
		// valid.
		foreach (var indice in indices.OrderByDescending(i => i))
			hoja.DeleteColumn(marco.PrimeraColumna + indice);

		// The message takes the names from marco, which was captured before the deletion.
		hechos.Add(indices.Count == 1
			? "quité la columna «" + marco.Columnas[indices[0]] + "»"
			: "quité las columnas " + Lista(indices.Select(i => marco.Columnas[i])));
		return null;
	}

	private static string? DejarColumnas(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		// indices keeps the caller's order, which is also the final column order.
		var (indices, error) = Columnas(marco, cambio);
		if (error is not null) return error;

		// De la última a la primera, que borrar una no corra las otras.
		var aQuitar = Enumerable.Range(0, marco.Columnas.Count).Except(indices).OrderByDescending(i => i).ToList();
		foreach (var indice in aQuitar)
			hoja.DeleteColumn(marco.PrimeraColumna + indice);

		// Quedaron en ese orden: llevá cada una a su puesto.
		var queda = indices.OrderBy(i => i).ToList();
		var reordenado = false;
		// Each pass puts the n-th requested column in place n. Places 0..n-1 are already final, so
		// the column is found further right. Example: request [2, 0] leaves queda [0, 2]; at n=0
		// column 2 is at place 1, it is moved to place 0 and queda becomes [2, 0]; at n=1 nothing
		// is left to move.
		for (var n = 0; n < indices.Count; n++)
		{
			var pedida = queda.IndexOf(indices[n]);
			if (pedida == n) continue;
			MoverColumna(hoja, marco.PrimeraColumna + pedida, marco.PrimeraColumna + n);
			queda.RemoveAt(pedida);
			queda.Insert(n, indices[n]);
			reordenado = true;
		}

		// Names come from marco, the headers as they were before this change.
		var pedidas = Lista(indices.Select(i => marco.Columnas[i]));
		hechos.Add(aQuitar.Count > 0
			? "dejé sólo las columnas " + pedidas + (reordenado ? ", en ese orden" : string.Empty)
			: (reordenado ? "reordené las columnas: " + pedidas : "las columnas ya estaban así"));
		return null;
	}

	/// <summary>Mueve una columna con todo lo que tiene, no sólo el encabezado.</summary>
	private static void MoverColumna(ExcelWorksheet hoja, int desde, int hasta)
	{
		// The used range is read before the insert so the copy spans every used row, from the
		// header to the last row.
		var datos = hoja.Dimension;
		// Every caller passes a destination left of the source. The new blank column at hasta
		// pushes the source one place right, to desde + 1.
		hoja.InsertColumn(hasta, 1);
		var origen = desde + 1;
		hoja.Cells[datos.Start.Row, origen, datos.End.Row, origen]
			.Copy(hoja.Cells[datos.Start.Row, hasta]);
		// The width is carried over before the original column is deleted.
		hoja.Column(hasta).Width = hoja.Column(origen).Width;
		hoja.DeleteColumn(origen);
	}

	private static string? RenombrarColumna(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		// Column to rename, then the new header text.
		var (indice, error) = Columna(marco, Texto(cambio, "columna"));
		if (error is not null) return error;

		var nombre = Texto(cambio, "nombre")?.Trim();
		if (string.IsNullOrEmpty(nombre)) return "falta `nombre`: cómo se va a llamar la columna.";

		// A name already held by this same column is allowed, so renaming to its current name
		// succeeds; any other column with that name is a conflict.
		var existe = PlanillaSelrovik.IndiceDeColumna(marco.Columnas, nombre, marco.PrimeraColumna);
		if (existe >= 0 && existe != indice) return "ya hay una columna «" + marco.Columnas[existe] + "».";

		// Only the header cell changes; the data below stays where it is.
		hoja.Cells[marco.FilaEncabezado, marco.PrimeraColumna + indice].Value = nombre;
		hechos.Add($"la columna «{marco.Columnas[indice]}» ahora se llama «{nombre}»");
		return null;
	}

	private static string? AgregarColumna(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos,
		ref bool conFormulas)
	{
		// The new column needs a header that no existing column already matches.
		var nombre = Texto(cambio, "nombre")?.Trim();
		if (string.IsNullOrEmpty(nombre)) return "falta `nombre`: cómo se llama la columna nueva.";

		var existe = PlanillaSelrovik.IndiceDeColumna(marco.Columnas, nombre, marco.PrimeraColumna);
		if (existe >= 0) return "ya hay una columna «" + marco.Columnas[existe] + "»: para cambiar sus valores usá la op `cambiar`.";

		// Y DESPUÉS dónde va. Sin nada va al final.
		var posicion = marco.UltimaColumna + 1;
		var despues = Texto(cambio, "despues_de");
		if (despues is not null && despues.Length > 0)
		{
			var (puesto, error) = Columna(marco, despues);
			if (error is not null) return error;
			// Example: PrimeraColumna 1 and despues_de naming index 2 (the third column) puts the
			// new column at sheet column 4.
			posicion = marco.PrimeraColumna + puesto + 1;
		}
		else if (cambio.TryGetProperty("al_principio", out var principio) && principio.ValueKind == JsonValueKind.True)
			posicion = marco.PrimeraColumna;

		// Columns are shifted only when the new one goes inside the block; past the end the empty
		// cells are used directly.
		if (posicion <= marco.UltimaColumna) hoja.InsertColumn(posicion, 1);

		// El encabezado con el estilo del que tiene al lado, y el ancho.
		var vecina = posicion > marco.PrimeraColumna ? posicion - 1 : posicion + 1;
		var encabezado = hoja.Cells[marco.FilaEncabezado, posicion];
		encabezado.Value = nombre;
		encabezado.StyleID = hoja.Cells[marco.FilaEncabezado, vecina].StyleID;
		// The width is set only when the neighbour has a positive width. Name length plus 4, kept
		// between 10 and 40: "Total" gives 9, which becomes 10.
		if (hoja.Column(vecina).Width > 0) hoja.Column(posicion).Width = Math.Clamp(nombre.Length + 4, 10, 40);

		// Medidas de nuevo: la columna cambió de puesto.
		var recien = PlanillaSelrovik.Medir(hoja);
		if (recien is null) return "la hoja quedó vacía.";
		// The new column's index relative to the newly measured block.
		var nueva = posicion - recien.PrimeraColumna;

		// Lo de adentro, si pidió y explicó. Si no, queda en blanco.
		if (TieneValores(cambio))
		{
			// Fills every data row with valor, formula, valores or segun, as Cambiar does. A
			// failure aborts the whole edit.
			var (_, error) = Poner(hoja, recien, nueva, FilasDeDatos(recien), cambio, ref conFormulas);
			if (error is not null) return error;
		}

		hechos.Add("agregué la columna «" + nombre + "»" + (TieneValores(cambio) ? string.Empty : " (vacía)"));
		return null;
	}

	// ------------------------------------------------------------------
	// Filas.
	// ------------------------------------------------------------------

	/// <summary>`filtrar` deja las que cumplen; `quitar_filas` saca las que cumplen.</summary>
	private static string? QuitarFilas(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos,
		bool dejarLasQueCumplen)
	{
		// Rows come either from a list of numbers or from a column condition.
		var (pedidas, descripcion, error) = FilasQue(hoja, marco, cambio);
		if (error is not null) return error;

		var datos = FilasDeDatos(marco);
		// A filter deletes the complement of the matching rows, while quitar_filas deletes the
		// matches themselves.
		var aBorrar = dejarLasQueCumplen ? datos.Except(pedidas).ToList() : pedidas;
		var antes = datos.Count;

		// Nothing to delete is a success with an explanatory sentence, not an error.
		if (aBorrar.Count == 0)
		{
			hechos.Add(dejarLasQueCumplen ? "todas las filas ya cumplían " + descripcion : "no había filas con " + descripcion);
			return null;
		}

		// Si es un filtro que no encuentra nada, NO se borra todo: se avisa.
		if (aBorrar.Count >= datos.Count)
			return dejarLasQueCumplen
				? "ninguna fila cumple " + descripcion + ": no dejé la planilla vacía." + ValoresQueHay(hoja, marco, cambio)
				: "eso quitaría todas las filas (" + descripcion + ").";

		// Rows are given as absolute sheet numbers taken from the current marco.
		BorrarFilas(hoja, aBorrar);
		var quedan = antes - aBorrar.Count;
		hechos.Add(dejarLasQueCumplen
			? $"dejé las {quedan.ToString("N0", Ar)} filas con {descripcion} (saqué {aBorrar.Count.ToString("N0", Ar)})"
			: $"saqué {aBorrar.Count.ToString("N0", Ar)} {(aBorrar.Count == 1 ? "fila" : "filas")} con {descripcion} (quedan {quedan.ToString("N0", Ar)})");
		return null;
	}

	/// <summary>De a filas corridas de una sola vez, no de a una.</summary>
	private static void BorrarFilas(ExcelWorksheet hoja, List<int> filas)
	{
		// Sorted ascending, then walked from the end, so each deletion is below the rows still
		// pending and does not shift them.
		filas.Sort();
		for (var n = filas.Count - 1; n >= 0; n--)
		{
			var hasta = filas[n];
			var desde = hasta;
			// Extends the block upward while the rows are consecutive. Example: [3, 4, 5, 9]
			// deletes row 9 alone, then rows 3 to 5 in one call.
			while (n > 0 && filas[n - 1] == desde - 1) { n--; desde = filas[n]; }
			hoja.DeleteRow(desde, hasta - desde + 1);
		}
	}

	private static string? Ordenar(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		var (indice, error) = Columna(marco, Texto(cambio, "columna"));
		if (error is not null) return error;

		// Only a JSON true makes the order descending; any other value leaves it ascending.
		var descendente = cambio.TryGetProperty("descendente", out var d) && d.ValueKind == JsonValueKind.True;

		// The range starts below the header so the header row never moves. With zero or one data
		// row there is nothing to sort, but the sentence is still added.
		if (marco.Filas > 1)
			hoja.Cells[marco.FilaEncabezado + 1, marco.PrimeraColumna, marco.UltimaFila, marco.UltimaColumna]
				.Sort(indice, descendente);

		// The sort key index is relative to the range, which starts at PrimeraColumna, so it
		// matches the zero-based header index.
		hechos.Add("ordené por «" + marco.Columnas[indice] + "»" + (descendente ? ", de mayor a menor" : string.Empty));
		return null;
	}

	// ------------------------------------------------------------------
	// `cambiar`: una columna, donde.
	// ------------------------------------------------------------------

	private static string? Cambiar(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos,
		ref bool conFormulas)
	{
		var (indice, error) = Columna(marco, Texto(cambio, "columna"));
		if (error is not null) return error;

		// Checked before any row is chosen so that a missing value is reported first.
		if (!TieneValores(cambio)) return "falta con qué: `valor`, `formula`, `valores` o `segun`.";

		// With no selection every data row is changed.
		var filas = FilasDeDatos(marco);
		var etiqueta = string.Empty;

		// A donde object holds the condition (its own columna, condicion and valor), kept apart
		// from the column being written and its value.
		JsonElement? donde = cambio.TryGetProperty("donde", out var dondeJson) && dondeJson.ValueKind == JsonValueKind.Object
			? dondeJson
			: null;
		// A filas array selects rows by number and is read from the change itself.
		var conFilas = cambio.TryGetProperty("filas", out var filasPedidas) && filasPedidas.ValueKind == JsonValueKind.Array;

		if (donde.HasValue || conFilas)
		{
			// A donde object takes precedence over filas when both are present.
			var (seleccion, descripcion, falla) = FilasQue(hoja, marco, donde ?? cambio);
			if (falla is not null) return falla;
			filas = seleccion;
			etiqueta = " con " + descripcion;
		}

		// The selection matched nothing. With a donde condition, the values actually present in
		// that column are added to the error.
		if (filas.Count == 0)
			return "no hay filas" + etiqueta + " para cambiar."
				+ (donde.HasValue ? ValoresQueHay(hoja, marco, donde.Value) : string.Empty);

		// Poner returns the count it actually wrote, which can be lower than the rows selected
		// when segun has no resto.
		var (cambiadas, error2) = Poner(hoja, marco, indice, filas, cambio, ref conFormulas);
		if (error2 is not null) return error2;

		hechos.Add($"cambié «{marco.Columnas[indice]}» en {cambiadas.ToString("N0", Ar)} {(cambiadas == 1 ? "fila" : "filas")}" + etiqueta);
		return null;
	}

	// ------------------------------------------------------------------
	// Texto y filas nuevas.
	// ------------------------------------------------------------------

	private static string? ReemplazarTexto(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		var buscar = Texto(cambio, "buscar");
		// An empty search text is refused.
		if (string.IsNullOrEmpty(buscar)) return "falta `buscar`: el texto a reemplazar.";
		// A missing por deletes every occurrence of the search text.
		var por = Texto(cambio, "por") ?? string.Empty;

		var columnas = Enumerable.Range(0, marco.Columnas.Count).ToList();
		// Only a non-empty columna narrows the search; otherwise every column of the block is
		// searched.
		if (Texto(cambio, "columna") is { Length: > 0 } quiso)
		{
			var (indice, error) = Columna(marco, quiso);
			if (error is not null) return error;
			columnas = [indice];
		}

		var cambiadas = 0;
		foreach (var fila in FilasDeDatos(marco))
			foreach (var indice in columnas)
			{
				// Only string cells are touched, so numbers, dates and formula results are
				// skipped. Matching ignores case in both the test and the replacement.
				if (hoja.GetValue(fila, marco.PrimeraColumna + indice) is not string texto || !texto.Contains(buscar, StringComparison.OrdinalIgnoreCase))
					continue;
				// Each cell counts once, however many occurrences it had.
				hoja.SetValue(fila, marco.PrimeraColumna + indice, texto.Replace(buscar, por, StringComparison.OrdinalIgnoreCase));
				cambiadas++;
			}

		hechos.Add(cambiadas > 0
			? $"reemplacé «{buscar}» por «{por}» en {cambiadas.ToString("N0", Ar)} {(cambiadas == 1 ? "celda" : "celdas")}"
			: "«" + buscar + "» no aparecía");
		return null;
	}

	private static string? AgregarFilas(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio, List<string> hechos)
	{
		// Needs a non-empty array of objects mapping a column to its value.
		if (!cambio.TryGetProperty("filas", out var filas) || filas.ValueKind != JsonValueKind.Array || filas.GetArrayLength() == 0)
			return "falta `filas`: la lista de filas nuevas, cada una un objeto columna → valor.";

		// New rows go directly below the last data row, one after another.
		var fila = marco.UltimaFila;
		foreach (var una in filas.EnumerateArray())
		{
			if (una.ValueKind != JsonValueKind.Object)
				return "cada fila nueva es un objeto columna → valor.";

			fila++;
			// Each new row takes the styles of the original last data row, taken from marco, when
			// there is one.
			if (marco.Filas > 0)
				hoja.Cells[marco.UltimaFila, marco.PrimeraColumna, marco.UltimaFila, marco.UltimaColumna]
					.CopyStyles(hoja.Cells[fila, marco.PrimeraColumna, fila, marco.UltimaColumna]);

			foreach (var celda in una.EnumerateObject())
			{
				// An unknown column name stops the whole edit, including the rows already written
				// in this change.
				var (indice, falla) = Columna(marco, celda.Name);
				if (falla is not null) return falla;
				// Columns not named in the object are left blank.
				Escribir(hoja, fila, marco.PrimeraColumna + indice, Valor(celda.Value));
			}
		}

		// The count is every array element, since a non-object element would have returned an
		// error above.
		var cantidad = filas.GetArrayLength();
		hechos.Add("agregué " + cantidad.ToString("N0", Ar) + " " + (cantidad == 1 ? "fila" : "filas"));
		return null;
	}

	// ------------------------------------------------------------------
	// Filas que cumplen una condición sobre una columna.
	// ------------------------------------------------------------------

	private static List<int> FilasDeDatos(PlanillaSelrovik.Marco marco)
	{
		// Absolute sheet rows just below the header. Example: FilaEncabezado 1 and Filas 3 give
		// rows 2, 3 and 4.
		return Enumerable.Range(marco.FilaEncabezado + 1, marco.Filas).ToList();
	}

	/// <summary>Las filas: con `filas` —una lista de números de fila, como los dice leer— o con `columna` + `condicion` + `valor`.</summary>
	private static (List<int> Filas, string Descripcion, string? Error) FilasQue(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio)
	{
		// Una lista de números: es como la planilla dice qué filas tiene ("cambiá la 12"). Cada uno suelto, o un rango.
		if (cambio.TryGetProperty("filas", out var lista) && lista.ValueKind == JsonValueKind.Array)
		{
			// A list that mixes non-numbers falls through to the column condition below.
			if (lista.EnumerateArray().All(n => n.ValueKind == JsonValueKind.Number))
			{
				// A number that does not fit an int becomes 0, which the range check then rejects.
				// Duplicates are removed before counting.
				var numeros = lista.EnumerateArray()
					.Select(n => n.TryGetInt32(out var v) ? v : 0)
					.Distinct().ToList();
				// Numbers are 1-based data rows: 1 is the first row under the header, so with the
				// header on row 2, number 3 means sheet row 5.
				if (numeros.Any(n => n < 1 || n > marco.Filas))
					return (null!, string.Empty, $"las filas van de 1 a {marco.Filas} (la 1 es la primera debajo de los encabezados).");
				// The description lists at most 12 numbers.
				return (numeros.Select(n => marco.FilaEncabezado + n).ToList(),
					numeros.Count == 1 ? "el número " + numeros[0] : "los números " + string.Join(", ", numeros.Take(12)),
					null);
			}
		}

		var (indice, error) = Columna(marco, Texto(cambio, "columna"));
		if (error is not null) return (null!, string.Empty, error);

		// Builds the predicate from condicion and valor; the header name is used only in the
		// description.
		var (cumple, descripcion, falla) = Condicion(cambio, marco.Columnas[indice]);
		if (falla is not null) return (null!, string.Empty, falla);

		// The reader turns dates stored as text into real dates when the column is a date column,
		// so comparisons work on the actual value.
		var leer = Lector(hoja, marco, indice);
		return (FilasDeDatos(marco).Where(r => cumple(leer(r))).ToList(), descripcion, null);
	}

	/// <summary>Lo que HAY en la columna: para decirle al que pidió qué habría podido pedir.</summary>
	private static string ValoresQueHay(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, JsonElement cambio)
	{
		// An unknown or missing column adds nothing, because this only enriches an error message.
		var indice = PlanillaSelrovik.IndiceDeColumna(marco.Columnas, Texto(cambio, "columna"), marco.PrimeraColumna);
		if (indice < 0) return string.Empty;

		var leer = Lector(hoja, marco, indice);
		// Distinct values as TextoDe shows them, ignoring case and blanks. Taking 21 is enough to
		// learn whether there are more than the 20 shown.
		var distintos = FilasDeDatos(marco)
			.Select(r => TextoDe(leer(r)))
			.Where(t => t.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(21)
			.ToList();

		if (distintos.Count == 0) return " La columna «" + marco.Columnas[indice] + "» está vacía.";
		// Each value is cut at 40 characters, and " y más." marks that more than 20 exist.
		return " En «" + marco.Columnas[indice] + "» hay: " + string.Join(", ", distintos.Take(20).Select(t => t.Length > 40 ? t[..40] + "…" : t))
			+ (distintos.Count > 20 ? " y más." : ".");
	}

	private static bool TieneValores(JsonElement cambio)
	{
		// Only checks that one of the keys exists; Poner checks the kinds of their values.
		return cambio.TryGetProperty("valor", out _) || cambio.TryGetProperty("formula", out _)
			|| cambio.TryGetProperty("valores", out _) || cambio.TryGetProperty("segun", out _);
	}

	// ------------------------------------------------------------------
	// Escribir una columna: un valor, una fórmula, o distinto según otra.
	// ------------------------------------------------------------------

	private static (int Cambiadas, string? Error) Poner(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, int columna,
		List<int> filas, JsonElement cambio, ref bool conFormulas)
	{
		// Absolute sheet column that will be written.
		var celda = marco.PrimeraColumna + columna;

		// Kinds are tried in this order: formula, valores, segun, valor, and the first one present
		// with the right JSON type is used.
		if (cambio.TryGetProperty("formula", out var formulaJson) && formulaJson.ValueKind == JsonValueKind.String)
		{
			// A leading "=" is optional.
			var formula = (formulaJson.GetString() ?? string.Empty).Trim().TrimStart('=');
			if (formula.Length == 0) return (0, "la `formula` está vacía.");

			// Every placeholder is checked before any cell is written, so an unknown name leaves
			// the sheet untouched.
			foreach (Match m in Marcador.Matches(formula))
			{
				var nombre = m.Groups[1].Value.Trim();
				if (!nombre.Equals("fila", StringComparison.OrdinalIgnoreCase)
					&& PlanillaSelrovik.IndiceDeColumna(marco.Columnas, nombre, marco.PrimeraColumna) < 0)
					return (0, "la fórmula nombra «" + nombre + "» y no hay una columna así. " + ColumnasQueHay(marco));
			}

			// Each row gets its own copy with placeholders resolved: {fila} becomes the row number
			// and a column name becomes that row's cell address. Example: "{Precio}*{Cantidad}" on
			// row 5, with those columns at C and D, gives "C5*D5".
			foreach (var fila in filas)
				hoja.Cells[fila, celda].Formula = Marcador.Replace(formula, m =>
				{
					var nombre = m.Groups[1].Value.Trim();
					return nombre.Equals("fila", StringComparison.OrdinalIgnoreCase)
						? fila.ToString(CultureInfo.InvariantCulture)
						: ExcelCellBase.GetAddress(fila, marco.PrimeraColumna + PlanillaSelrovik.IndiceDeColumna(marco.Columnas, nombre, marco.PrimeraColumna));
				});

			// Tells Aplicar to recalculate once at the end instead of once per change.
			conFormulas = true;
			return (filas.Count, null);
		}

		if (cambio.TryGetProperty("valores", out var listaJson) && listaJson.ValueKind == JsonValueKind.Array)
		{
			// One value per selected row, in the same order as filas.
			if (listaJson.GetArrayLength() != filas.Count)
				return (0, "`valores` trae " + listaJson.GetArrayLength() + " y las filas son " + filas.Count + ": va uno por fila, en orden.");

			var n = 0;
			foreach (var uno in listaJson.EnumerateArray())
				Escribir(hoja, filas[n++], celda, Valor(uno));
			return (filas.Count, null);
		}

		// «El 0 del IVA en las no gravadas y el 21 en las demás». Un elif en serio.
		if (cambio.TryGetProperty("segun", out var segun) && segun.ValueKind == JsonValueKind.Object)
		{
			// Reads another column and writes whatever its value maps to.
			var (porColumna, error) = Columna(marco, Texto(segun, "columna"));
			if (error is not null) return (0, error);
			if (!segun.TryGetProperty("valores", out var tabla) || tabla.ValueKind != JsonValueKind.Object)
				return (0, "en `segun` falta `valores`: un objeto con lo que vale esa columna → lo que va en ésta.");

			// Keys are matched against the reading column's text as TextoDe shows it, after
			// trimming, ignoring case and accents in es-AR, and the first matching key wins.
			var pares = tabla.EnumerateObject().ToList();
			// Without resto, rows whose key matches nothing keep their current value and are not
			// counted.
			var hayResto = segun.TryGetProperty("resto", out var resto);

			var leer = Lector(hoja, marco, porColumna);
			var cuantas = 0;
			foreach (var fila in filas)
			{
				var clave = TextoDe(leer(fila));
				// Example: with keys "Exento" and "Gravado", a cell reading "exento" takes the
				// value of "Exento".
				var par = pares.FindIndex(p => Ar.CompareInfo.Compare(p.Name.Trim(), clave, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);
				if (par >= 0)
				{
					Escribir(hoja, fila, celda, Valor(pares[par].Value));
					cuantas++;
				}
				else if (hayResto)
				{
					Escribir(hoja, fila, celda, Valor(resto));
					cuantas++;
				}
			}
			return (cuantas, null);
		}

		// A single value written to every selected row; a JSON null clears the cells.
		if (cambio.TryGetProperty("valor", out var valor))
		{
			var v = Valor(valor);
			foreach (var fila in filas) Escribir(hoja, fila, celda, v);
			return (filas.Count, null);
		}

		return (0, "falta con qué: `valor`, `formula`, `valores` o `segun`.");
	}

	/// <summary>El valor de la columna mirando a su REALIDAD y no a cómo veía la hoja.</summary>
	/// <remarks>El texto «07/03/2026» y la fecha del 07 de marzo no son lo mismo, y comparar contra el texto de una columna
	/// que en la pantalla está corrida a la derecha no encontraba nada nunca.</remarks>
	private static Func<int, object?> Lector(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, int columna)
	{
		var celda = marco.PrimeraColumna + columna;
		// Only columns that PlanillaVista reports as date columns are converted; the others return
		// the raw cell value.
		if (!PlanillaVista.EsColumnaDeFechas(hoja, marco, columna))
			return fila => hoja.GetValue(fila, celda);

		return fila =>
		{
			var raw = hoja.GetValue(fila, celda);
			var fecha = PlanillaVista.Fecha(raw);
			// A value that does not convert to a date is returned unchanged.
			return fecha is null ? raw : fecha.Value;
		};
	}

	/// <summary>Escribe un valor con su tipo y, si es fecha, el formato de fecha de Excel.</summary>
	private static void Escribir(ExcelWorksheet hoja, int fila, int columna, object? valor)
	{
		var celda = hoja.Cells[fila, columna];
		celda.Value = valor;
		// Dates get a day-month-year format so the cell shows as a date and not as its serial
		// number.
		if (valor is DateTime) celda.Style.Numberformat.Format = "dd/mm/yyyy";
	}

	// ------------------------------------------------------------------
	// El valor pedido (ese que ya viene convertido del JSON) y comparar dos.
	// ------------------------------------------------------------------

	private static object? Valor(JsonElement v)
	{
		// Converts a JSON value to the cell type to write.
		return v.ValueKind switch
		{
			JsonValueKind.Number => v.TryGetDecimal(out var d) ? d : v.GetDouble(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			JsonValueKind.Null or JsonValueKind.Undefined => null,
			// «2026-08-20» lo escribió el armador: viaja como fecha con su tipo, que si no se guarda el texto.
			JsonValueKind.String => DateTime.TryParseExact(v.GetString(), ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
				? f : v.GetString(),
			_ => v.GetRawText(),
		};
	}

	/// <summary>
	/// The text used for comparing cells, for showing samples and for segun keys.
	/// </summary>
	private static string TextoDe(object? valor)
	{
		return valor switch
		{
			null => string.Empty,
			string s => s.Trim(),
			DateTime f => (PlanillaVista.EsHoraSola(f) ? PlanillaVista.Hora(f) : f.ToString(f.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
			bool b => b ? "sí" : "no",
			_ => PlanillaVista.Numero(valor) is { } numero ? numero.ToString("0.##########", Ar) : Convert.ToString(valor, Ar) ?? string.Empty,
		};
	}

	/// <summary>El número de un valor actual: la planilla trae los importes a veces como texto.</summary>
	private static decimal? NumeroDe(object? valor)
	{
		// Text is tried only when PlanillaVista.Numero returns nothing for the value.
		if (PlanillaVista.Numero(valor) is { } directo) return directo;

		if (valor is not string s || s.Trim().Length == 0) return null;
		// A leading $ is removed. Text without a comma is read with a decimal point, for example
		// "12.5" gives 12.5. Text with a comma is read in es-AR, where "1.234,50" gives 1234.50.
		var limpio = s.Trim().TrimStart('$').Trim();
		if (!limpio.Contains(','))
			return decimal.TryParse(limpio, NumberStyles.Number, CultureInfo.InvariantCulture, out var en)
				? en : null;
		return decimal.TryParse(limpio, NumberStyles.Number, Ar, out var neto) ? neto : null;
	}

	/// <summary>La fecha de un valor actual: la planilla las trae como fecha o como texto «07/03/2026».</summary>
	private static DateTime? FechaDe(object? valor)
	{
		if (valor is DateTime f) return f;
		if (valor is not string s) return null;
		// Accepted text forms: 07/03/2026, 7/3/2026, 2026-03-07 and 07/03/26.
		return DateTime.TryParseExact(s.Trim(), ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd/MM/yy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parseada) ? parseada : null;
	}

	/// <summary>0 si es lo mismo que pidieron, -1 / 1 si es antes o después. Los números y las fechas comparan de verdad.</summary>
	private static int Comparar(object? celda, object? valor)
	{
		// Both sides have to read as numbers, then both as dates, before the comparison falls back
		// to text ignoring case and accents. Example: cell "$ 1.234,50" against 1000 compares as
		// numbers and gives 1.
		if (NumeroDe(celda) is { } a && NumeroDe(valor) is { } b) return a.CompareTo(b);
		if (FechaDe(celda) is { } f && FechaDe(valor) is { } g) return f.CompareTo(g);
		return Ar.CompareInfo.Compare(TextoDe(celda), TextoDe(valor), Flojo);
	}

	/// <summary>La función que dice si una celda cumple, tal como el que piensa la pide.</summary>
	private static (Func<object?, bool> Cumple, string Descripcion, string? Error) Condicion(JsonElement cambio, string columna)
	{
		// valor may be a single value or an array. An array goes to the list forms, and the
		// default condition is "en" for a list and "igual" otherwise.
		var falta = !cambio.TryGetProperty("valor", out var valorJson);
		var valor = falta || valorJson.ValueKind == JsonValueKind.Array ? null : Valor(valorJson);
		var lista = falta || valorJson.ValueKind != JsonValueKind.Array ? null : valorJson.EnumerateArray().Select(Valor).ToList();
		var condicion = (Texto(cambio, "condicion") ?? (lista is not null ? "en" : "igual")).Trim().ToLowerInvariant();
		// Text used in descriptions: «x» for one value, or a joined list.
		var contra = lista is not null ? Lista(lista.Select(TextoDe)) : "«" + TextoDe(valor) + "»";

		switch (condicion)
		{
			// The empty and non-empty conditions ignore valor, so they work without one.
			case "vacio" or "vacía" or "vacia":
				return (PlanillaSelrovik.EsVacio, "«" + columna + "» vacía", null);
			case "no_vacio" or "no_vacia":
				return (celda => !PlanillaSelrovik.EsVacio(celda), "«" + columna + "» con dato", null);
		}

		// Every other condition needs a valor.
		if (falta) return (null!, string.Empty, "falta `valor`: contra qué se compara la columna.");

		switch (condicion)
		{
			case "igual" or "==" or "es" or "=":
				return lista is null
					? (c => Comparar(c, valor) == 0, "«" + columna + "» = " + contra, null)
					: (c => lista.Any(v => Comparar(c, v) == 0), "«" + columna + "» en " + contra, null);
			case "no_es" or "<>" or "!=" or "distinto":
				return lista is null
					? (c => Comparar(c, valor) != 0, "«" + columna + "» distinto de " + contra, null)
					: (c => lista.All(v => Comparar(c, v) != 0), "«" + columna + "» fuera de " + contra, null);
			case "en":
				// A single value is treated as a one-element list here.
				return ((Func<object?, bool>)(c => (lista ?? [valor]).Any(v => Comparar(c, v) == 0)), "«" + columna + "» en " + contra, null);
			case "no_en":
				return ((Func<object?, bool>)(c => (lista ?? [valor]).All(v => Comparar(c, v) != 0)), "«" + columna + "» fuera de " + contra, null);
			case "contiene":
				// The text conditions compare the shown text ignoring case and accents, so
				// "camion" is found inside "Camión grande".
				return (c => Ar.CompareInfo.IndexOf(TextoDe(c), TextoDe(valor), Flojo) >= 0, "«" + columna + "» que contiene " + contra, null);
			case "no_contiene":
				return (c => Ar.CompareInfo.IndexOf(TextoDe(c), TextoDe(valor), Flojo) < 0, "«" + columna + "» que no contiene " + contra, null);
			case "empieza":
				return (c => Ar.CompareInfo.IsPrefix(TextoDe(c), TextoDe(valor), Flojo), "«" + columna + "» que empieza con " + contra, null);
			case "termina":
				return (c => Ar.CompareInfo.IsSuffix(TextoDe(c), TextoDe(valor), Flojo), "«" + columna + "» que termina con " + contra, null);
			case "mayor" or ">":
				// The ordering conditions never match a blank cell, so blanks count as neither
				// above nor below the value.
				return (c => !PlanillaSelrovik.EsVacio(c) && Comparar(c, valor) > 0, "«" + columna + "» mayor que " + contra, null);
			case ">=" or "mayor_igual":
				return (c => !PlanillaSelrovik.EsVacio(c) && Comparar(c, valor) >= 0, "«" + columna + "» desde " + contra, null);
			case "menor" or "<":
				return (c => !PlanillaSelrovik.EsVacio(c) && Comparar(c, valor) < 0, "«" + columna + "» menor que " + contra, null);
			case "<=" or "menor_igual":
				return (c => !PlanillaSelrovik.EsVacio(c) && Comparar(c, valor) <= 0, "«" + columna + "» hasta " + contra, null);
			default:
				return (null!, string.Empty, "no conozco la condición «" + condicion + "». Las que hay: igual, distinto, contiene, no_contiene, empieza, termina, mayor, mayor_igual, menor, menor_igual, en, no_en, vacio, no_vacio.");
		}
	}

	// ------------------------------------------------------------------
	// Argumentos del pedido.
	// ------------------------------------------------------------------

	private static string? Texto(JsonElement objeto, string nombre)
	{
		// A non-string value comes back as its raw JSON text, so "columna": 3 is read as "3". Null
		// and missing both give null.
		return objeto.ValueKind == JsonValueKind.Object && objeto.TryGetProperty(nombre, out var v)
			? (v.ValueKind == JsonValueKind.String
				? v.GetString()
				: v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : v.GetRawText())
			: null;
	}

	/// <summary>Columna como la pide la planilla: la letra o el nombre del encabezado.</summary>
	private static (int Indice, string? Error) Columna(PlanillaSelrovik.Marco marco, string? pedida)
	{
		// Blank or missing names fail with the list of available columns.
		if (string.IsNullOrWhiteSpace(pedida))
			return (-1, "falta `columna`. " + ColumnasQueHay(marco));

		// IndiceDeColumna receives the headers and the first column, and a negative result means
		// no match.
		var indice = PlanillaSelrovik.IndiceDeColumna(marco.Columnas, pedida, marco.PrimeraColumna);
		return indice >= 0 ? (indice, null) : (-1, "no hay una columna «" + pedida.Trim() + "». " + ColumnasQueHay(marco));
	}

	/// <summary>Varias columnas: `columnas` (una lista) o, suelta, `columna`.</summary>
	private static (List<int> Indices, string? Error) Columnas(PlanillaSelrovik.Marco marco, JsonElement cambio)
	{
		// The columnas array takes precedence; otherwise a single columna is wrapped as a
		// one-element list.
		var pedidas = cambio.TryGetProperty("columnas", out var lista) && lista.ValueKind == JsonValueKind.Array
			? lista.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String ? c.GetString()! : c.GetRawText()).ToList()
			: (Texto(cambio, "columna") is { Length: > 0 } unaSola ? [unaSola] : []);

		if (pedidas.Count == 0) return ([], "falta `columnas`: la lista de encabezados. " + ColumnasQueHay(marco));

		var indices = new List<int>();
		foreach (var pedida in pedidas)
		{
			var (indice, error) = Columna(marco, pedida);
			if (error is not null) return ([], error);
			// Repeats are dropped while the first occurrence keeps its place in the order.
			if (!indices.Contains(indice)) indices.Add(indice);
		}
		return (indices, null);
	}

	private static string ColumnasQueHay(PlanillaSelrovik.Marco marco)
	{
		// Each header is paired with PlanillaSelrovik.Letra of its zero-based sheet position. It
		// is appended to column errors and opens the preview.
		return "Columnas: " + string.Join(", ", marco.Columnas.Select((c, i) => PlanillaSelrovik.Letra(marco.PrimeraColumna - 1 + i) + " «" + c + "»")) + ".";
	}

	private static string Lista(IEnumerable<string> nombres)
	{
		var lista = nombres.Select(n => "«" + n + "»").ToList();
		// Example: ["a", "b", "c"] gives «a», «b» y «c». A single name is quoted alone, and an
		// empty list gives empty text.
		return lista.Count > 1
			? string.Join(", ", lista.Take(lista.Count - 1)) + " y " + lista[^1]
			: string.Concat(lista);
	}

	/// <summary>Lo que tiene la hoja: las primeras filas, para decidir bien.</summary>
	private static string Muestra(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco)
	{
		var texto = new StringBuilder(ColumnasQueHay(marco)).Append('\n');

		// The preview covers at most 12 columns and 5 data rows, with each value cut at 40
		// characters.
		var columnas = Enumerable.Range(0, Math.Min(marco.Columnas.Count, 12)).Select(c => Lector(hoja, marco, c)).ToList();
		foreach (var fila in FilasDeDatos(marco).Take(5))
			texto.Append("- ").Append(string.Join(" | ", columnas.Select(leer =>
			{
				// En dd/MM/yyyy, como la ve el que la cargó —el lector le da la fecha real, y así se mostraría en invariante.
				var v = TextoDe(leer(fila));
				return v.Length > 40 ? v[..40] + "…" : v;
			}))).Append('\n');

		// Removes the newline after the last row.
		return texto.ToString().TrimEnd();
	}

	/// <summary>El CSV como hoja: sus líneas caen tal cual, el número se lee como número.</summary>
	private static ExcelPackage DesdeCsv(PlanillaSelrovik.Csv csv)
	{
		var package = new ExcelPackage();
		// Each CSV line becomes a sheet row from row 1, and each field a cell from column 1.
		var hoja = package.Workbook.Worksheets.Add("CSV");
		// The number is read in the culture ACsv writes it back in; a code with a leading zero
		// stays text, so it keeps its zeros.
		var cultura = csv.Separador == ';' ? Ar : CultureInfo.InvariantCulture;
		for (var fila = 0; fila < csv.Lineas.Count; fila++)
			for (var columna = 0; columna < csv.Lineas[fila].Count; columna++)
				if (csv.Lineas[fila][columna] is { Length: > 0 } campo)
					hoja.SetValue(fila + 1, columna + 1, decimal.TryParse(campo, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, cultura, out var numero)
						&& !Regex.IsMatch(campo, @"^-?0\d") ? numero : campo);
		return package;
	}

	/// <summary>La hoja de vuelta a CSV: el separador y la codificación con que vino.</summary>
	private static byte[] ACsv(ExcelWorksheet hoja, PlanillaSelrovik.Marco marco, PlanillaSelrovik.Csv csv)
	{
		var separador = csv.Separador.ToString();
		// A ';' separator means decimal commas, the same rule DesdeCsv used to read the values.
		var cultura = csv.Separador == ';' ? Ar : CultureInfo.InvariantCulture;

		var texto = new StringBuilder();
		// Writes the header row and every data row, covering only the measured columns.
		for (var fila = marco.FilaEncabezado; fila <= marco.UltimaFila; fila++)
		{
			texto.Append(string.Join(separador, Enumerable.Range(marco.PrimeraColumna, marco.Columnas.Count).Select(c =>
			{
				var valor = hoja.GetValue(fila, c) switch
				{
					null => string.Empty,
					string s => s,
					DateTime f => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
					var v => PlanillaVista.Numero(v) is { } n ? n.ToString("0.##########", cultura) : Convert.ToString(v, cultura) ?? string.Empty,
				};
				var campo = valor;
				// Quotes a field that holds the separator, a quote or a line break, and doubles
				// any inner quotes: a"b becomes "a""b".
				return campo.Contains(separador, StringComparison.Ordinal) || campo.Contains('"') || campo.Contains('\n')
					? "\"" + campo.Replace("\"", "\"\"") + "\"" : campo;
			}))).Append("\r\n");
		}

		// UTF-8 input returns UTF-8, with its byte order mark only if the input had one; anything
		// else returns Latin-1, which has no mark.
		var codificacion = csv.Utf8 ? (Encoding)new UTF8Encoding(csv.ConMarca) : Encoding.Latin1;
		var marca = codificacion.GetPreamble();
		var cuerpo = codificacion.GetBytes(texto.ToString());
		return marca.Length == 0 ? cuerpo : [.. marca, .. cuerpo];
	}
}
