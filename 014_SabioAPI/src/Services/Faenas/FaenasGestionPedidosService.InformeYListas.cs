/*
 * Builds the data behind the plant order report and the catalog lists used for order management.
 * LeerOrigenInformeAsync gathers the week's slaughter days, the per-outlet schedule and the
 * resolved origins into an OrigenInforme. ArmarFormasPorDiaFaena then uses DiaFaenaPlanta to place
 * each order line on a slaughter day, and builds one section per day with per-form unit totals by
 * outlet and medias computed by PedidoMediasCalculator. Each database read is wrapped in its own
 * try/catch: a failed read is logged as a warning and its default is kept, so the report still
 * builds with less data. The remaining helpers list forms, outlets, qualities and complements,
 * format names and upsert numeric parameters.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
	public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
	{
		private static async Task<OrigenInforme> LeerOrigenInformeAsync(FaePedidosContext ped, int nroSemana)
		{
			// Days 1, 2 and 3 stay in use when the week number is zero or negative, when SemFaenas
			// has no rows for the week, or when that read fails. If rows exist but none falls in
			// 1..5, the list ends up empty.
			List<short> dias = new List<short> { 1, 2, 3 };
			if (nroSemana > 0)
			{
				try
				{
					List<short> dt = await ped.SemFaenas.AsNoTracking().Where(f => f.Semana == nroSemana).Select(f => f.Diasem).ToListAsync();
					if (dt.Count > 0)
						dias = dt.Where(d => d >= 1 && d <= 5).Distinct().OrderBy(d => d).ToList();
				}
				catch (Exception e) { MyLogger.logger.Warning(e, "No se pudo leer FAE_SEMFAE (¿falta Patch10?)."); }
			}

			Dictionary<(int Cuenta, short Dia, int Forma), short?> cro = new();
			try
			{
				List<FaeBocacroFila> casas = await ped.Cronogramas.AsNoTracking().ToListAsync();
				// Grouping before ToDictionary keeps the first Diafae for a repeated (account,
				// weekday, form) key, so duplicate schedule rows cannot make ToDictionary throw.
				cro = casas.GroupBy(c => (c.Cuenta, c.Diasem, c.Forped)).ToDictionary(g => g.Key, g => g.First().Diafae);
			}
			catch (Exception e) { MyLogger.logger.Warning(e, "No se pudo leer FAE_BOCACRO para el informe de planta."); }

			Dictionary<(int Cuenta, short Dia, int Forma), short?> origenes = new();
			if (nroSemana > 0)
			{
				try
				{
					// The resolver runs before OrigenesFaena is read below. If it fails, the read
					// still goes ahead with whatever rows already exist for the week.
					await FaeOrigenFaenaHelper.ResolverAsync(ped, nroSemana, dias);
				}
				catch (Exception e) { MyLogger.logger.Warning(e, "No se pudo resolver FAE_ORIFAE (¿falta Patch11?)."); }

				try
				{
					List<FaeOrifaeFila> filas = await ped.OrigenesFaena.AsNoTracking().Where(o => o.Semana == nroSemana).ToListAsync();
					origenes = filas.GroupBy(o => (o.Cuenta, o.Diasem, o.Forped))
						.ToDictionary(g => g.Key, g => g.First().Diafae);
				}
				catch (Exception e) { MyLogger.logger.Warning(e, "No se pudo leer FAE_ORIFAE (¿falta Patch11?)."); }
			}

			return new OrigenInforme
			{
				Dias = dias,
				Validos = dias.Where(d => d >= 1 && d <= 5).ToHashSet(),
				Origenes = origenes,
				Cronograma = cro,
			};
		}

		// Las medias de faena se acumulan por calidad y dia; la fila "Mandar a cuartear"
		// suma las medias de cuarteo por dia de faena.
		private static void AplicarMediasCuarteo(
			PedidoPlantaPrograma programa,
			List<(int Cuenta, PedidoFaenaMedias Grupo)> grupos)
		{
			// Any existing FaenaPorCalidad is replaced, so calling this twice does not double the
			// totals.
			programa.FaenaPorCalidad = new Dictionary<int, Dictionary<short, decimal>>();
			foreach ((_, PedidoFaenaMedias g) in grupos)
			{
				Dictionary<short, decimal> planta;
				if (!programa.FaenaPorCalidad.TryGetValue(g.Calidad, out planta))
				{
					planta = new Dictionary<short, decimal>();
					programa.FaenaPorCalidad[g.Calidad] = planta;
				}
				// Example: two groups with quality 1 and day 2, holding 10 and 4 medias, give
				// FaenaPorCalidad[1][2] = 14.
				planta[g.DiaFaena] = planta.GetValueOrDefault(g.DiaFaena) + g.Medias;
			}

			foreach (PedidoPlantaTarea t in programa.Tareas)
			{
				if (t.Tarea != "Mandar a cuartear")
					continue;
				// Quartering medias are summed over every account for the task's day. A zero sum
				// leaves the task's existing Cantidad untouched.
				decimal medias = grupos.Where(g => g.Grupo.DiaFaena == t.DiaFaena).Sum(g => g.Grupo.MediasCuarteo);
				if (medias > 0) t.Cantidad = medias;
			}
		}

		private static List<PedidoInformeFaenaGrupoDTO> ArmarFormasPorDiaFaena(
			List<PedidoInformeFilaDTO> bocas,
			List<FaePedcabFila> cabs,
			List<FaePedlinFila> lineas,
			List<PedidoFormaDTO> formas,
			OrigenInforme origen,
			List<PedidoFormaRegla> reglas)
		{
			// contexto.tienda (Numero) -> contexto.cuenta (la ClaveBoca de cada columna)
			Dictionary<int, int> tCuenta = cabs.ToDictionary(c => c.Numero, c => c.Cuenta);

			// (dia-faena, forma, boca) -> unidades;  y el detalle por renglon para el mapa de medias
			Dictionary<(short Dia, int Forma, int Cuenta), int> enCelda = new();
			// Each kept line is stored here as well as summed into enCelda, because the medias
			// calculator needs individual lines with quality and weekday, not cell totals.
			List<(int Cuenta, PedidoCantidadDia Cantidad)> porRenglon = new();

			foreach (FaePedlinFila linea in lineas)
			{
				// Lines with a non-positive quantity, or whose header number is not in cabs, are
				// dropped from both cell totals and medias.
				if (linea.Cantid <= 0) continue;
				if (!tCuenta.TryGetValue(linea.Pedcab, out int cuenta)) continue;

				short? dia = DiaFaenaPlanta(origen.Origenes, origen.Cronograma, origen.Validos,
					 cuenta, linea.Diasem, linea.Forped);
				if (dia.HasValue && dia < 1) continue;
				// With no stored origin and no valid schedule entry, the line stays on its own
				// weekday. For example, Diasem 3 becomes slaughter day 3.
				short diaFaena = dia ?? linea.Diasem;

				(short Dia, int Forma, int Cuenta) clave = (diaFaena, linea.Forped, cuenta);
				enCelda[clave] = enCelda.GetValueOrDefault(clave) + linea.Cantid;
				porRenglon.Add((cuenta, new PedidoCantidadDia
				{
					DiaSemana = linea.Diasem,
					Forma = linea.Forped,
					Cantidad = linea.Cantid,
					Calidad = linea.Calmed > 0 ? linea.Calmed : (short)1,
					DiaFaena = diaFaena,
				}));
			}

			// Una seccion por dia de faena; las formas en orden y, debajo, las medias por boca.
			List<short> diasConDatos = origen.Dias.Where(d => d >= 1 && d <= 5).Distinct().ToList();
			// Origin days come first; any day that only appears in the data is added afterwards.
			// An origin day with no lines still gets a section, with zero totals.
			diasConDatos.AddRange(enCelda.Keys.Select(k => k.Dia).Distinct().Where(d => !diasConDatos.Contains(d)));
			diasConDatos.Sort();

			List<PedidoFormaDTO> formasOrden = formas.OrderBy(f => OrdenFormaInforme(f.Id)).ToList();
			List<PedidoInformeFaenaGrupoDTO> secciones = new();

			foreach (short dia in diasConDatos)
			{
				PedidoInformeFaenaGrupoDTO grupo = new PedidoInformeFaenaGrupoDTO
				{
					DiaFaena = dia,
					Nombre = PedidoMediasCalculator.NombreDia(dia),
				};

				foreach (PedidoFormaDTO f in formasOrden)
				{
					PedidoInformeFilaDTO callejero = new PedidoInformeFilaDTO
					{
						Titulo = $"{f.Id} · {f.Nombre}",
						Detalle = FamiliaForma(f.Familia),
						DiaSemana = dia,
					};
					foreach (PedidoInformeFilaDTO boca in bocas)
					{
						// Only positive cells go into Cantidades, while Total adds every cell.
						// Outlets with the same key (sigla or title) write to the same Cantidades
						// entry.
						int c = enCelda.GetValueOrDefault((dia, f.Id, boca.Cuenta));
						if (c > 0)
							callejero.Cantidades[ClaveBocaInforme(boca)] = c;
						callejero.Total += c;
					}
					grupo.Formas.Add(callejero);
				}

				foreach (PedidoInformeFilaDTO boca in bocas)
				{
					List<PedidoCantidadDia> renglones = porRenglon
						.Where(a => a.Cuenta == boca.Cuenta && a.Cantidad.DiaFaena == dia)
						.Select(a => a.Cantidad).ToList();
					if (renglones.Count == 0) continue;

					// The medias for an outlet and day are computed from that outlet's lines
					// alone, using the form rules. The outlet totals are then added into the day's
					// Medias.
					decimal medias = PedidoMediasCalculator.PorFaena(renglones, reglas)
						.Sum(m => m.Medias);
					if (medias > 0)
						grupo.MediasPorBoca[ClaveBocaInforme(boca)] = medias;
					grupo.Medias += medias;
				}

				secciones.Add(grupo);
			}

			return secciones;
		}

		private static string ClaveBocaInforme(PedidoInformeFilaDTO boca)
		{
			// The sigla is preferred as the column key. The title is used only when the sigla is
			// null or empty.
			return !string.IsNullOrEmpty(boca.Sigla) ? boca.Sigla : boca.Titulo;
		}

		// Dia de faena: primero el Patch11 (si ya esta sembrado), y como red de
		// seguridad el origen por casa de las plantillas. Sin Patch11 -null- el dia
		// es exactamente el de cabecera, como siempre.
		private static short? DiaFaenaPlanta(
			Dictionary<(int Cuenta, short Dia, int Forma), short?> origenes,
			Dictionary<(int Cuenta, short Dia, int Forma), short?> cronograma,
			HashSet<short> validos,
			int cuenta,
			short dia,
			int forma)
		{
			// A stored origin is used only if it lies in 1..5 and its adjusted value also lies in
			// 1..5; otherwise the schedule is tried.
			if (origenes.TryGetValue((cuenta, dia, forma), out short? guardado) && guardado.HasValue)
			{
				short g = guardado.Value;
				if (g >= 1 && g <= 5)
				{
					short? ajustado = PedidoPlantaCalculator.AjustarDiaFaena(guardado, validos);
					if (ajustado.HasValue && ajustado.Value >= 1 && ajustado.Value <= 5)
						return ajustado;
				}
			}

			// Unlike the stored-origin branch, the adjusted schedule value is returned without a
			// range check. Callers skip results below 1.
			if (cronograma.TryGetValue((cuenta, dia, forma), out short? programado) && programado.HasValue)
			{
				short s = programado.Value;
				if (s >= 1 && s <= 5)
					return PedidoPlantaCalculator.AjustarDiaFaena(programado, validos);
			}

			return null;
		}

		/// <summary>
		/// MultiploObligatorio comes from the argument, not from the form, because obligation
		/// depends on the outlet.
		/// </summary>
		private static QuataTia.Calculators.Faenas.PedidoFormaRegla MapFormaRegla(PedidoFormaDTO f, bool obligatorio = false) => new()
		{
			Id = f.Id,
			Nombre = f.Nombre,
			Familia = f.Familia,
			PartMedia = f.PartMedia,
			ExentoMultiplo = f.ExentoMultiplo,
			UsaMultiplo = f.UsaMultiplo,
			Multiplo = f.Multiplo,
			Minimo = f.Minimo,
			MultiploObligatorio = obligatorio,
		};

		private static async Task<List<PedidoFormaDTO>> ListarFormasAsync(FaePedidosContext ped)
		{
			// The part table is loaded through the raw connection string, so it is read outside
			// this context's change tracking.
			Dictionary<int, int> partes = await FaeTipDesposteCatalogo.PartesAsync(ped.Database.GetConnectionString()!, ped.Database.IsNpgsql());
			// Only forms with Activo equal to "S" are listed, in their configured Orden.
			List<FaeForpedFila> filas = await ped.Formas.AsNoTracking()
				.Where(f => f.Activo == "S")
				.OrderBy(f => f.Orden)
				.ToListAsync();

			return filas.Select(f => new PedidoFormaDTO
			{
				Id = f.Numero,
				Nombre = f.Nombre.Trim(),
				Familia = f.Famili,
				ExentoMultiplo = f.Exmult,
				UsaMultiplo = f.Usamult == "S",
				Multiplo = f.Multval,
				Minimo = f.Multmin,
				TipoDesposte = f.Tipdes,
				PartMedia = ParteDe(f, partes),
				Orden = f.Orden,
			}).ToList();
		}

		// El tipo de desposte de la forma manda; si no mapea a 25/50/75/100 se prueba
		// con el numero de la forma y, si tampoco, cae a 0.
		private static int ParteDe(FaeForpedFila forma, Dictionary<int, int> partes)
		{
			// Example: Tipdes 7 mapping to 50 gives 50. If Tipdes maps to 30, the form's own
			// Numero is looked up instead, and 0 is returned when neither lookup yields 25, 50, 75
			// or 100.
			if (forma.Tipdes is int td && partes.TryGetValue(td, out int porTipo)
				 && porTipo is 25 or 50 or 75 or 100)
				return porTipo;
			if (partes.TryGetValue(forma.Numero, out int propia) && propia is 25 or 50 or 75 or 100)
				return propia;
			return 0;
		}

		// Bocas habilitadas (FAE_BOCACFG activas) con sus dias, formas, calidades y formas de multiplo
		// obligatorio, ordenadas por el nombre de la cuenta. Quien no es root ve las bocas sin encargado
		// y aquellas de las que es encargado. incluirBocaId antepone el numero de la cuenta al nombre,
		// que es la sigla de la boca en el informe y en el PDF.
		private async Task<List<PedidoBocaDTO>> ListarBocasAsync(SabioDbContext.SabioDbContext db, FaePedidosContext ped, bool incluirBocaId)
		{
			List<FaeBocacfgFila> cfgs = await ped.Bocas.AsNoTracking().Where(b => b.Activo == "S").ToListAsync();
			// Users who are not root keep only outlets with no manager or those they manage
			// themselves.
			if (!EsUsuarioRoot())
			{
				short usuario = GetUsuario();
				cfgs = cfgs.Where(b => b.Usuenc == null || b.Usuenc == usuario).ToList();
			}

			List<int> ids = cfgs.Select(b => b.Cuenta).ToList();
			var cuentas = await db.Cuentas.AsNoTracking().Where(c => ids.Contains(c.Numint))
				.Select(c => new { c.Numint, c.Numero, c.Nombre }).ToListAsync();
			List<FaeBocadiaFila> dias = await ped.BocaDias.AsNoTracking().Where(x => ids.Contains(x.Cuenta)).ToListAsync();
			List<FaeBocaforFila> formas = await ped.BocaFormas.AsNoTracking().Where(x => ids.Contains(x.Cuenta)).ToListAsync();
			List<FaeBocacalFila> calidades = await ped.BocaCalidades.AsNoTracking().Where(x => ids.Contains(x.Cuenta)).ToListAsync();
			List<FaeMuloblFila> obligatorias = await ped.MultiplosObligatorios.AsNoTracking().Where(x => ids.Contains(x.Cuenta)).ToListAsync();

			return cfgs.Select(b =>
			{
				var cuenta = cuentas.FirstOrDefault(c => c.Numint == b.Cuenta);
				string nombre = cuenta?.Nombre?.Trim() ?? $"Cuenta {b.Cuenta}";
				return new PedidoBocaDTO
				{
					Cuenta = b.Cuenta,
					Nombre = incluirBocaId && cuenta?.Numero != null ? $"{cuenta.Numero} - {nombre}" : nombre,
					DiaInicial = b.Diaini,
					Dias = dias.Where(x => x.Cuenta == b.Cuenta).Select(x => x.Diasem).Distinct().OrderBy(x => x).ToList(),
					Formas = formas.Where(x => x.Cuenta == b.Cuenta).Select(x => x.Forped).Distinct().ToList(),
					Calidades = calidades.Where(x => x.Cuenta == b.Cuenta).Select(x => x.Calmed).Distinct().ToList(),
					FormasMultiploObligatorio = obligatorias.Where(x => x.Cuenta == b.Cuenta).Select(x => x.Forped).Distinct().ToList(),
				};
			}).OrderBy(b => b.Nombre).ToList();
		}

		private static async Task<List<PedidoCalidadDTO>> ListarCalidadesAsync(FaePedidosContext ped)
		{
			List<FaeCalmedFila> filas = await ped.Calidades.AsNoTracking()
				.Where(c => c.Activo == "S")
				.OrderBy(c => c.Numero)
				.ToListAsync();

			// Only active qualities are listed, ordered by number, with trimmed names.
			return filas.Select(c => new PedidoCalidadDTO { Id = c.Numero, Nombre = c.Nombre.Trim() }).ToList();
		}

		private static async Task<List<PedidoComplementoDTO>> ListarComplementosAsync(FaePedidosContext ped)
		{
			List<FaeForcompFila> filas = await ped.Complementos.AsNoTracking().ToListAsync();

			return filas.Select(c => new PedidoComplementoDTO
			{
				FormaOrigen = c.Forori,
				Grupo = c.Grupo,
				FormaAlternativa = c.Foralt,
			}).ToList();
		}

		// Sigla de la boca: lo que precede a " - " en el nombre, o el nombre entero.
		static string SiglaBoca(string nombre)
		{
			int gión = nombre.IndexOf(" - ", StringComparison.Ordinal);
			// The check is gión > 0, so a name that starts with " - " or has no separator is
			// returned whole.
			return gión > 0 ? nombre[..gión].Trim() : nombre;
		}

		// Nombre de archivo: solo letras, digitos, '-' y '_'.
		static string SanitizarArchivo(string texto)
		{
			// char.IsLetterOrDigit also accepts accented and other Unicode letters. Example: "Boca
			// Ñ/1" becomes "BocaÑ1", and input with no kept characters becomes "boca".
			string limpio = new string(texto.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
			return string.IsNullOrEmpty(limpio) ? "boca" : limpio;
		}

		// Orden del callejero: las formas 10 y 11 primero, despues el resto por numero.
		static int OrdenFormaInforme(int id) => id switch { 10 => 0, 11 => 1, _ => id + 2 };

		// Familia en texto para el informe.
		static string FamiliaForma(string fam) => fam switch
		{
			"M" => "Media",
			"Q" => "Cuarteo",
			"D" => "Desposte",
			"C" => "Colgado",
			_ => fam,
		};

		// Upsert de un numerico de la fuente unica (grupo MEDIAS, clave por codigo).
		static async Task UpsertParametro(SabioDbContext.SabioDbContext db, string codigo, string descri, decimal valor)
		{
			// Lookup is fixed to company 1 and the given code. Texto1 "MEDIAS" is set only when
			// the row is created, while the value and description are overwritten every time.
			// Nothing is saved here, so the caller must call SaveChanges.
			var existente = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == 1 && p.Codigo == codigo);
			if (existente == null)
			{
				existente = new ParametrosModel { Empres = 1, Codigo = codigo, Descri = descri, Texto1 = "MEDIAS" };
				db.Parametros.Add(existente);
			}
			existente.Numer1 = valor;
			existente.Descri = descri;
		}
	}
}
