using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services.Domain
{
	/// <summary>
	/// Completado de las salidas de un informe: el agente manda solo los campos con formato/nombre/ancho; <see cref="Completar"/>
	/// arma la grilla entera en el mismo orden de las columnas (lo <c>oculto</c> queda oculto).
	/// </summary>
	internal static class SalidasInformeArmado
	{
		private const string ColorFondo = "COLOR_FONDO";

		/// <summary>
		/// Devuelve la grilla completa: una fila por cada columna devuelta, en el orden original. El encabezado es el campo salvo que
		/// el agente haya mandado un <c>nombre</c>, <c>desde</c> queda en 0 y el ancho lo reparte <see cref="NormalizarAnchos"/>.
		/// Lo que mandó el agente para una columna se copia recortado.
		/// </summary>
		public static List<SalidaExportacionDTO> Completar(IReadOnlyList<VistaPreviaColumnaDTO> columnas, IReadOnlyList<SalidaExportacionDTO> pedidas)
		{
			// Requested outputs are keyed by their trimmed field, ignoring case. When the agent
			// sends the same field twice, only the first one counts. Entries with a blank field
			// are dropped.
			Dictionary<string, SalidaExportacionDTO> indice = (pedidas ?? Array.Empty<SalidaExportacionDTO>())
				.Where(s => !string.IsNullOrWhiteSpace(s.Campo))
				.GroupBy(s => s.Campo.Trim(), StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

			List<SalidaExportacionDTO> salidasCompletas = new List<SalidaExportacionDTO>();
			int orden = 0;

			foreach (VistaPreviaColumnaDTO columna in columnas ?? Array.Empty<VistaPreviaColumnaDTO>())
			{
				string campo = (columna.Nombre ?? string.Empty).Trim();
				if (string.IsNullOrEmpty(campo))
				{
					continue;
				}

				// Order is 1-based and counts only the columns that were kept, so skipped blank
				// names leave no gaps. An order sent by the agent takes precedence.
				orden++;
				indice.TryGetValue(campo, out SalidaExportacionDTO pedida);

				string format = pedida?.Format;
				string nombre = string.IsNullOrWhiteSpace(pedida?.Nombre) ? campo : pedida.Nombre.Trim();
				int? hasta = pedida?.Hasta;

				// The background-colour check runs after the agent's format is read, so any hint
				// the agent sent survives next to "oculto".
				if (EsColorFondo(campo))
				{
					// La columna de color de fondo queda siempre oculta y sin ancho, conservando lo que haya indicado el agente.
					format = CombinarOculto(format);
					// This zero is kept because NormalizarAnchos skips hidden columns and zeroes
					// them again.
					hasta = 0;
				}

				salidasCompletas.Add(new SalidaExportacionDTO
				{
					Campo = Recortar(campo, 50),
					Nombre = Recortar(nombre, 50),
					Orden = pedida?.Orden ?? orden,
					// Ancho provisorio: NormalizarAnchos lo reparte antes de devolver la grilla.
					Desde = 0,
					Hasta = hasta,
					Tipo = Recortar(string.IsNullOrWhiteSpace(pedida?.Tipo)
						? (string.IsNullOrWhiteSpace(columna.TipoClr) ? "System.String" : columna.TipoClr)
						: pedida.Tipo, 50),
					Format = string.IsNullOrWhiteSpace(format) ? null : format.Trim(),
					Web = pedida?.Web
				});
			}

			NormalizarAnchos(salidasCompletas);
			return salidasCompletas;
		}

		/// <summary>Tope de caracteres que entran en el encabezado de una columna, según cuántas quedan visibles.</summary>
		public static int TopeEncabezado(int visibles)
		{
			// For example, 5 visible columns allow 12 characters, 7 to 12 allow 8, and 13 or more
			// allow 6.
			return visibles >= 13 ? 6 : visibles >= 7 ? 8 : 12;
		}

		/// <summary>
		/// Advertencia para el agente cuando algún encabezado visible supera el tope de caracteres de su columna
		/// (ver <see cref="TopeEncabezado"/>). Distingue los <c>nombre</c> largos mandados en <c>salidas</c> de los alias
		/// largos del SELECT. Devuelve <c>null</c> si no hay nada que advertir.
		/// </summary>
		public static string AdvertenciaAliasLargos(IReadOnlyList<SalidaExportacionDTO> salidas, IReadOnlySet<string> ignorar = null)
		{
			List<SalidaExportacionDTO> visibles = Visibles(salidas).ToList();
			if (visibles.Count == 0)
			{
				return null;
			}

			int tope = TopeEncabezado(visibles.Count);

			List<SalidaExportacionDTO> largos = Visibles(salidas)
				.Where(s => ignorar == null || !ignorar.Contains(s.Campo))
				.Where(s => (string.IsNullOrWhiteSpace(s.Nombre) ? s.Campo : s.Nombre).Length > tope)
				.ToList();
			if (largos.Count == 0)
			{
				return null;
			}

			// A long nombre whose field fits within the limit is blamed on the agent's alias. Any
			// other long header is blamed on the SELECT alias, so each header lands in exactly one
			// list.
			List<string> aliases = largos.Where(s => !string.IsNullOrWhiteSpace(s.Nombre) && s.Campo.Length <= tope).Select(s => s.Nombre).ToList();
			List<string> campos = largos.Where(s => string.IsNullOrWhiteSpace(s.Nombre) || s.Campo.Length > tope).Select(s => s.Campo).ToList();

			List<string> detalle = new List<string>();
			if (aliases.Count > 0)
			{
				detalle.Add($"El `nombre` que mandaste en `salidas` es largo ({string.Join(", ", aliases.Take(6))}): se arregla volviendo a llamar proponer_informe con el mismo prueba_id y `salidas` sin `nombre` (o sin `salidas`): el encabezado pasa a ser el alias. No hace falta volver a probar.");
			}

			if (campos.Count > 0)
			{
				detalle.Add($"Alias largos en el SELECT ({string.Join(", ", campos.Take(6))}): acortá el AS.");
			}

			return $"Con {visibles.Count} columnas el encabezado entra con hasta {tope} caracteres. {string.Join(" ", detalle)}";
		}

		/// <summary>
		/// Reparte los <c>hasta</c> (porcentaje de 1 a 100) entre las columnas <b>visibles</b>, en proporción al <c>hasta</c> que ya
		/// traigan o, si no traen, al peso por defecto del campo (ver <see cref="PesoPorDefecto"/>). Las ocultas quedan en 0.
		/// Cada visible recibe al menos 1 y la última se lleva lo que resta hasta 100.
		/// </summary>
		public static void NormalizarAnchos(List<SalidaExportacionDTO> salidas)
		{
			List<SalidaExportacionDTO> visibles = Visibles(salidas).ToList();
			if (visibles.Count == 0)
			{
				return;
			}

			foreach (SalidaExportacionDTO s in salidas)
			{
				// Las ocultas no ocupan ancho: las visibles reparten el 100% entre ellas.
				if (EsOculta(s))
				{
					// This runs before the weights are taken, so a width the agent sent for a
					// hidden column never reaches the total.
					s.Hasta = 0;
				}
			}

			// Each weight is the width already sent when it is positive, otherwise the default for
			// the field, so every weight is at least 5.
			List<int> pesos = visibles.Select(s => s.Hasta.GetValueOrDefault() > 0 ? s.Hasta.GetValueOrDefault() : PesoPorDefecto(s.Campo)).ToList();

			int total = pesos.Sum();
			if (total <= 0)
			{
				// This splits the width evenly. For example, 3 columns get 33 and 33, and the last
				// gets 34.
				int parte = Math.Max(1, 100 / visibles.Count);
				for (int i = 0; i < visibles.Count; i++)
				{
					visibles[i].Hasta = i == visibles.Count - 1 ? 100 - parte * (visibles.Count - 1) : parte;
				}
				return;
			}

			int acumulado = 0;
			for (int i = 0; i < visibles.Count; i++)
			{
				if (i == visibles.Count - 1)
				{
					// The last column takes whatever is left, which absorbs rounding. With weights
					// 10, 10 and 10, that gives 33, 33 and 34.
					visibles[i].Hasta = Math.Max(1, 100 - acumulado);
					break;
				}

				// This is a rounded proportional share. For example, weights 20, 10 and 10 add up
				// to 40, giving 50, 25 and then the remaining 25.
				int cuota = Math.Max(1, (int)Math.Round(pesos[i] * 100.0 / total));
				// The cap leaves at least 1 for each column still to come, so the last column's
				// remainder is never below 1 and the total stays at 100.
				if (acumulado + cuota > 100 - (visibles.Count - 1 - i))
				{
					cuota = Math.Max(1, 100 - (visibles.Count - 1 - i) - acumulado);
				}

				visibles[i].Hasta = cuota;
				acumulado += cuota;
			}
		}

		/// <summary>Las columnas que van a aparecer en el informe, sin las ocultas (incluido el color de fondo).</summary>
		private static IEnumerable<SalidaExportacionDTO> Visibles(IEnumerable<SalidaExportacionDTO> salidas)
		{
			return salidas.Where(s => !EsOculta(s));
		}

		/// <summary>
		/// <c>true</c> cuando la columna no ocupa lugar en la hoja: la del color de fondo o una marcada <c>oculto</c>.
		/// </summary>
		private static bool EsOculta(SalidaExportacionDTO s)
		{
			return EsColorFondo(s.Campo) || SalidaExportacionFormato.EsOculto(s.Format);
		}

		private static bool EsColorFondo(string campo)
		{
			return string.Equals(campo, ColorFondo, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Combina la indicación del agente con <c>oculto</c>, preservando el resto. Usa el separador <c>|</c>.
		/// </summary>
		private static string CombinarOculto(string format)
		{
			if (SalidaExportacionFormato.EsOculto(format))
			{
				// A format that already says oculto is returned unchanged so the marker is not
				// added twice.
				return string.IsNullOrWhiteSpace(format) ? "oculto" : format;
			}

			// The marker goes first and the agent's format is kept after the separator.
			return string.IsNullOrWhiteSpace(format) ? "oculto" : $"oculto|{format.Trim()}";
		}

		/// <summary>
		/// Peso por defecto según el nombre del campo: los campos de texto son más anchos que los numéricos y que los chicos fijos.
		/// </summary>
		private static int PesoPorDefecto(string campo)
		{
			string c = (campo ?? string.Empty).ToUpperInvariant();
			// Text fields are checked before stock ones, so a name like STOCK_ARTICULO gets the
			// wider weight of 20.
			if (c.Contains("DESCRI") || c.Contains("NOMBRE")
				|| c.Contains("CLIENTE") || c.Contains("PRODUCTO")
				|| c.Contains("ARTICULO") || c.Contains("OBSERV")
				|| c.Contains("TITULA") || c.Contains("PROVEE"))
			{
				return 20;
			}

			if (c.Contains("STOCK")
				|| c.Contains("MINIMO") || c.Contains("CHK")
				|| c == "STK" || c.StartsWith("STK_", StringComparison.Ordinal))
			{
				return 5;
			}

			return 10;
		}

		private static string Recortar(string texto, int max)
		{
			string s = (texto ?? string.Empty).Trim();
			// The text is trimmed before its length is checked, so surrounding spaces do not use
			// up the limit.
			return s.Length <= max ? s : s.Substring(0, max);
		}
	}

	/// <summary>
	/// Instantánea de los artículos con stock disponible, junto con los que se marcaron como desactualizados después de tomarla.
	/// </summary>
	public sealed class StockDisponibleSnapshot
	{
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _conStockDisponible;

		internal StockDisponibleSnapshot(System.Collections.Generic.IEnumerable<string> codartsConStockDisponible)
		{
			_conStockDisponible = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
			foreach (string codart in codartsConStockDisponible)
			{
				if (!string.IsNullOrWhiteSpace(codart))
				{
					// Codes are trimmed and compared ignoring case, and duplicates collapse into
					// one entry.
					_conStockDisponible.TryAdd(codart.Trim(), 0);
				}
			}
			// The timestamp is taken after the set is filled, and marks added later do not change
			// it.
			CalculadoEnUtc = DateTime.UtcNow;
		}

		public DateTime CalculadoEnUtc { get; }

		public int CantidadConStockDisponible => _conStockDisponible.Count;

		/// <summary>
		/// <c>true</c> si el artículo tenía stock disponible al tomar la instantánea o lo marcó
		/// <see cref="MarcarDesactualizado"/> alguna llamada posterior.
		/// </summary>
		public bool PuedeTenerStockDisponible(string codart)
		{
			if (string.IsNullOrWhiteSpace(codart))
			{
				return false;
			}

			string clave = codart.Trim();
			// A code marked as outdated counts as possibly having stock even if the snapshot never
			// listed it. The two sets are only added to, so an answer of true never turns back to
			// false.
			return _conStockDisponible.ContainsKey(clave) || _desactualizados.ContainsKey(clave);
		}

		internal void MarcarDesactualizado(string codart)
		{
			// The same trimming and case rules as the snapshot keys apply, so lookups match either
			// set.
			_desactualizados.TryAdd(codart.Trim(), 0);
		}

		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _desactualizados = new(StringComparer.OrdinalIgnoreCase);
	}
}
