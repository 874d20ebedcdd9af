/*
 * Checks a dashboard definition before it is saved and repairs it in place, collecting every
 * problem as an "error" or "aviso" entry instead of stopping at the first one. Revisar checks the
 * dashboard itself and then its pages in two passes. The first pass fills in and registers page
 * ids. The second calls RevisarPagina, which can resolve references to other pages because every
 * id is known by then. RevisarPagina checks the query, fields, measures and each visual through
 * RevisarVisual, then ends with Acomodar to fix the desktop grid. HayErrores decides from the
 * collected list whether the definition can be published.
 */
using System.Text.RegularExpressions;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros
{
  internal static partial class TableroValidador
  {
    /// <summary>Anota un error o un aviso; la página y la visual son optativas, como en los de Validar.</summary>
    internal delegate void Anotar(string texto, string pagina = null, string visual = null);

    /// <summary>
    /// The first character must be a letter or digit, followed by up to 29 letters, digits, '_' or
    /// '-', so ids are 1 to 30 characters long and case is ignored. For example "Ventas-2" matches
    /// and "_x" does not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,29}$", RegexOptions.IgnoreCase)]
    private static partial Regex IdRegex();

    /// <summary>Revisa la definición para que el diseñador vea los errores antes
    /// de guardar. Completa ids que falten, normaliza colores y ordena el escritorio.</summary>
    public static List<TableroAvisoDTO> Revisar(TableroDefinicionDTO t)
    {
      // The local functions error and aviso are passed to the helpers as Anotar delegates, so the
      // helpers add to this list without holding it.
      List<TableroAvisoDTO> avisos = [];
      void error(string texto, string pagina = null, string visual = null)
        => avisos.Add(new TableroAvisoDTO { Nivel = "error", Texto = texto, Pagina = pagina, Visual = visual });
      void aviso(string texto, string pagina = null, string visual = null)
        => avisos.Add(new TableroAvisoDTO { Nivel = "aviso", Texto = texto, Pagina = pagina, Visual = visual });

      // The 40-character limit applies to the trimmed name, so surrounding spaces do not count
      // against it.
      if (string.IsNullOrWhiteSpace(t.Nombre)) error("Falta el nombre del tablero.");
      else if (t.Nombre.Trim().Length > 40) error("El nombre del tablero tiene más de 40 letras: es lo que se ve en el menú. Acortalo.");
      // The match is exact and case-sensitive, and a null value also falls into the error.
      if (t.Dispositivos is not ("ambos" or "escritorio" or "telefono"))
        error($"«{t.Dispositivos}» no es un dispositivo: ambos, escritorio o telefono.");
      if (t.Paginas.Count == 0) error("El tablero no tiene páginas: agregá al menos una.");
      if (t.Paginas.Count > 12) error("Un tablero tiene hasta 12 páginas.");
      if (t.Aspecto != null) RevisarAspecto(t.Aspecto, error);

      // Comparison ignores case, so "Ventas" and "ventas" count as the same page id.
      HashSet<string> usados = new(StringComparer.OrdinalIgnoreCase);
      foreach (TableroPaginaDTO p in t.Paginas)
      {
        // A generated id only avoids the ids of pages already processed in this loop.
        if (string.IsNullOrWhiteSpace(p.Id)) p.Id = IdNuevo(usados, "pagina");
        if (!IdRegex().IsMatch(p.Id))
          error($"El id de página «{p.Id}» sólo puede tener letras, números, - y _ (hasta 30).", p.Id);
        // An id that failed the format check is still registered, so a repeat of it is also
        // reported as a duplicate.
        if (!usados.Add(p.Id)) error($"Hay dos páginas con el id «{p.Id}».", p.Id);
        if (string.IsNullOrWhiteSpace(p.Nombre)) error("A una página le falta el nombre.", p.Id);
        // Page colour errors get the page name as a prefix and the page id attached; the page and
        // visual arguments from RevisarAspecto are discarded.
        if (p.Aspecto != null) RevisarAspecto(p.Aspecto, (texto, _, _) => error("Colores de la página «" + p.Nombre + "»: " + texto, p.Id));
      }
      // This runs as a separate pass so that every page has an id before query and double-click
      // references between pages are resolved.
      foreach (TableroPaginaDTO p in t.Paginas)
        RevisarPagina(t, p, error, aviso);
      return avisos;
    }

    /// <summary>Revisa paleta, colores propios, acento, tarjetas y fondo.</summary>
    private static void RevisarAspecto(TableroAspectoDTO a, Anotar error)
    {
      if (!string.IsNullOrWhiteSpace(a.Paleta) && !TableroPaletas.Todas.Contains(a.Paleta))
        error($"«{a.Paleta}» no es una paleta. Se usan: {string.Join(", ", TableroPaletas.Todas)}.", null, null);
      // Exceeding the limit is reported, but all the colours are still normalised below.
      if (a.Colores.Count > 8) error("Hasta 8 colores propios: el resto no se usaría.", null, null);
      for (int i = 0; i < a.Colores.Count; i++)
        a.Colores[i] = Color(a.Colores[i], "Un color propio", error) ?? a.Colores[i];
      if (!string.IsNullOrWhiteSpace(a.Acento)) a.Acento = Color(a.Acento, "El acento", error) ?? a.Acento;
      if (!string.IsNullOrWhiteSpace(a.Tarjetas) && !TableroTarjetas.Todas.Contains(a.Tarjetas))
        error($"«{a.Tarjetas}» no es un tipo de tarjeta. Se usan: {string.Join(", ", TableroTarjetas.Todas)}.", null, null);
      if (!string.IsNullOrWhiteSpace(a.Fondo) && !TableroFondos.Todos.Contains(a.Fondo))
        error($"«{a.Fondo}» no es un fondo. Se usan: {string.Join(", ", TableroFondos.Todos)}.", null, null);
    }

    /// <summary>
    /// Returns the colour normalised by TableroColores.Normalizar, or null after reporting an error
    /// that names `que` and carries the page and visual for context.
    /// </summary>
    private static string Color(string texto, string que, Anotar error, string pagina = null, string visual = null)
    {
      string c = TableroColores.Normalizar(texto);
      if (c == null) error(que + ": «" + texto + "» no es un color. Se escribe #rrggbb (por ejemplo #2a78d6).", pagina, visual);
      return c;
    }

    /// <summary>¿Se puede publicar? Un aviso no frena: el error, sí.</summary>
    public static bool HayErrores(IEnumerable<TableroAvisoDTO> avisos)
      => avisos.Any(a => a.Nivel == "error");

    private static void RevisarPagina(TableroDefinicionDTO t, TableroPaginaDTO p,
                                      Anotar error, Anotar aviso)
    {
      TableroConsultaDTO c = p.Consulta;
      // Counts how many of SELECT, other-page and Cubo are non-blank, and exactly one is required.
      // For example, Sql and Cubo both set gives modos = 2 and an error.
      int modos = new[] { !string.IsNullOrWhiteSpace(c.Sql), !string.IsNullOrWhiteSpace(c.Pagina),
                          !string.IsNullOrWhiteSpace(c.Cubo) }.Count(x => x);
      if (modos == 0) error("La página no tiene consulta: escribí un SELECT, elegí un Cubo o usá la consulta de otra página.", p.Id);
      else if (modos > 1) error("La página tiene más de una consulta: dejá sólo una (SELECT, Cubo u otra página).", p.Id);

      if (!string.IsNullOrWhiteSpace(c.Pagina))
      {
        // The lookup ignores case. Pointing at the page itself or at an unknown id is an error.
        // Chains are rejected: if B uses A, then A must have its own query.
        TableroPaginaDTO origen = t.Paginas.FirstOrDefault(x => string.Equals(x.Id, c.Pagina, StringComparison.OrdinalIgnoreCase));
        if (origen == null || origen == p)
          error($"La página usa la consulta de «{c.Pagina}», que no es otra página de este tablero.", p.Id);
        else if (!string.IsNullOrWhiteSpace(origen.Consulta.Pagina))
          error($"«{origen.Nombre}» también usa la consulta de otra página: apuntá directo a la que tiene el SELECT.", p.Id);
      }
      if (!string.IsNullOrWhiteSpace(c.Sql))
      {
        // The helper returns a message when the SQL is not acceptable and null when it is.
        string api = SqlConsultaHelper.ValidarSqlSoloSelect(c.Sql);
        if (api != null) error(api, p.Id);
      }
      // The interval is in minutes, and values below 15 are errors. For example, 5 fails and 15
      // passes.
      if (c.CadaMinutos < 15)
        error($"La consulta se actualiza cada {c.CadaMinutos} minutos: el mínimo es {15}. Nunca segundos.", p.Id);
      // Each fixed hour must be one that TableroAgenda.Horas returns. If it yields fewer entries
      // than were written, at least one was not understood.
      if (c.Horas.Count > 0 && TableroAgenda.Horas(c).Count != c.Horas.Count)
        error("Una hora fija no se entiende: se escriben como 07:00.", p.Id);
      // Hours form a window with HoraDesde in 0..23, HoraHasta in 1..24 and start strictly before
      // end. For example, 8 to 18 passes, while 18 to 8 and 9 to 9 fail.
      if (c.HoraDesde < 0 || c.HoraDesde > 23 || c.HoraHasta < 1 || c.HoraHasta > 24 || c.HoraDesde >= c.HoraHasta)
        error("La ventana de horario está mal: desde 0 a 23, hasta 1 a 24 y desde antes que hasta.", p.Id);
      // Letters are upper-cased first, so "lmx" is accepted; repeated letters are not checked.
      if (!string.IsNullOrWhiteSpace(c.Dias) && c.Dias.ToUpperInvariant().Any(l => !"LMXJVSD".Contains(l)))
        error("Los días se escriben con LMXJVSD (X es miércoles).", p.Id);

      foreach (TableroCampoDTO f in p.Campos)
      {
        if (f.Rol is not ("dimension" or "medida" or "fecha"))
          error($"«{f.Rol}» no es un rol (dimension, medida o fecha) en el campo {f.Nombre}.", p.Id);
        if (!string.IsNullOrWhiteSpace(f.Seguridad) && !TableroSeguridad.Todos.Contains(f.Seguridad))
          error($"«{f.Seguridad}» no es un dueño de fila. Se usan: {string.Join(", ", TableroSeguridad.Todos)}.", p.Id);
        if (!string.IsNullOrWhiteSpace(f.Formato) && !TableroFormatos.Todos.Contains(f.Formato))
          error($"«{f.Formato}» no es un formato. Se usan: {string.Join(", ", TableroFormatos.Todos)}.", p.Id);
        if (!string.IsNullOrWhiteSpace(f.Agregado) && !TableroAgregados.Todos.Contains(f.Agregado))
          error($"«{f.Agregado}» no es un agregado. Se usan: {string.Join(", ", TableroAgregados.Todos)}.", p.Id);
      }

      // A measure whose id fails the format check (null is treated as empty) skips the duplicate
      // check, so it is never added to this set.
      HashSet<string> medidas = new(StringComparer.OrdinalIgnoreCase);
      foreach (TableroMedidaDTO m in p.Medidas)
      {
        if (!IdRegex().IsMatch(m.Id ?? string.Empty)) error("La medida «" + m.Nombre + "» necesita un id con letras, números, - o _ (por ejemplo margen).", p.Id);
        else if (!medidas.Add(m.Id)) error("Hay dos medidas con el id «" + m.Id + "».", p.Id);
        if (string.IsNullOrWhiteSpace(m.Formula)) error("La medida «" + m.Id + "» no tiene fórmula.", p.Id);
      }

      // Visual ids only need to be unique within their page. Generated ones are "v1", "v2" and so
      // on, and unlike page ids they are not format-checked.
      HashSet<string> visuales = new(StringComparer.OrdinalIgnoreCase);
      foreach (TableroVisualDTO v in p.Visuales)
      {
        if (string.IsNullOrWhiteSpace(v.Id)) v.Id = IdNuevo(visuales, "v");
        if (!visuales.Add(v.Id)) error($"Hay dos visuales con el id «{v.Id}».", p.Id, v.Id);
        RevisarVisual(t, p, v, error, aviso);
      }
      // A page over the limit is reported, but its visuals were all checked anyway.
      if (p.Visuales.Count > 40) error("Una página tiene hasta 40 visuales: partila en dos.", p.Id);
      // This runs after the loop so that every visual already has an id and can receive a grid
      // cell.
      Acomodar(p, aviso);
    }

    private static void RevisarVisual(TableroDefinicionDTO t, TableroPaginaDTO p, TableroVisualDTO v,
                                      Anotar error, Anotar aviso)
    {
      // The label shown in messages is the title, or the id when there is no title.
      string que = "«" + (v.Titulo ?? v.Id) + "»";
      // An unknown type returns at once, because none of the type-specific rules below would
      // apply.
      if (!TableroVisualTipos.Todos.Contains(v.Tipo))
      {
        error($"{que}: «{v.Tipo}» no es un tipo de visual. Se usan: {string.Join(", ", TableroVisualTipos.Todos)}.", p.Id, v.Id);
        return;
      }
      if (!string.IsNullOrWhiteSpace(v.Color)) v.Color = Color(v.Color, que, error, p.Id, v.Id) ?? v.Color;
      if (!string.IsNullOrWhiteSpace(v.Tarjeta) && !TableroTarjetas.Todas.Contains(v.Tarjeta))
        error($"{que}: «{v.Tarjeta}» no es un tipo de tarjeta. Se usan: {string.Join(", ", TableroTarjetas.Todas)}.", p.Id, v.Id);
      // Slicers return after their own checks and skip the value, axis, click and order rules that
      // follow.
      if (v.Tipo == "segmentador")
      {
        if (string.IsNullOrWhiteSpace(v.Campo)) error(que + ": al segmentador le falta el campo que filtra.", p.Id, v.Id);
        string[] estilos = { "lista", "chips", "desplegable", "periodo", "rango" };
        if (!string.IsNullOrWhiteSpace(v.Estilo) && !estilos.Contains(v.Estilo))
          error($"{que}: «{v.Estilo}» no es un estilo de segmentador. Se usan: {string.Join(", ", estilos)}.", p.Id, v.Id);
        if (v.Alcance is not ("pagina" or "tablero")) error(que + ": el alcance es pagina o tablero.", p.Id, v.Id);
        // A default period is only checked when the operator is "periodo" and a period is given.
        if (v.Defecto is { Operador: "periodo" } && v.Defecto.Periodo != null
            && !TableroPeriodos.Todos.Contains(v.Defecto.Periodo))
          error($"{que}: «{v.Defecto.Periodo}» no es un período. Se usan: {string.Join(", ", TableroPeriodos.Todos)}.", p.Id, v.Id);
        return;
      }
      else if (v.Tipo == "texto")
      {
        if (string.IsNullOrWhiteSpace(v.Texto)) error(que + ": al texto le falta el contenido.", p.Id, v.Id);
      }
      else if (v.Valores.Count == 0)
        error(que + ": falta el valor (por ejemplo suma(IMPORTE) o el id de una medida).", p.Id, v.Id);
      // Types in PorEje need an axis. The exception is "cascada" with more than one value, which
      // passes without one.
      if (TableroVisualTipos.PorEje.Contains(v.Tipo) && string.IsNullOrWhiteSpace(v.Eje)
          && !(v.Tipo == "cascada" && v.Valores.Count > 1))
        error(que + ": falta el eje (la dimensión por la que se agrupa).", p.Id, v.Id);
      // The `is ... or ...` pattern binds before `&&`. Tables, matrices and decompositions need
      // either Dimensiones or an Eje.
      if (v.Tipo is "tabla" or "matriz" or "descomposicion" && v.Dimensiones.Count == 0 && string.IsNullOrWhiteSpace(v.Eje))
        error(que + ": faltan las dimensiones (Dimensiones).", p.Id, v.Id);
      if (v.Tipo == "calor" && (string.IsNullOrWhiteSpace(v.Eje) || string.IsNullOrWhiteSpace(v.Serie)))
        error(que + ": el mapa de calor necesita Eje y Serie.", p.Id, v.Id);
      if (v.Tipo == "dispersion" && v.Valores.Count < 2)
        error(que + ": la dispersión necesita dos valores (X e Y).", p.Id, v.Id);
      if (v.Tipo == "medidor" && string.IsNullOrWhiteSpace(v.Meta))
        error(que + ": el medidor necesita una meta (un número o una expresión).", p.Id, v.Id);
      if (!string.IsNullOrWhiteSpace(v.Comparar) && v.Comparar is not ("periodo_anterior" or "anio_anterior"))
        error(que + ": comparar es periodo_anterior o anio_anterior.", p.Id, v.Id);
      // There is no blank exception here, so null or empty Clic is an error.
      if (v.Clic is not ("filtra" or "resalta" or "nada")) error(que + ": el clic es filtra, resalta o nada.", p.Id, v.Id);
      if (!string.IsNullOrWhiteSpace(v.Orden) && v.Orden is not ("valor_desc" or "valor_asc" or "nombre" or "natural"))
        error(que + ": el orden es valor_desc, valor_asc, nombre o natural.", p.Id, v.Id);
      if (!string.IsNullOrWhiteSpace(v.Formato) && !TableroFormatos.Todos.Contains(v.Formato))
        error($"{que}: «{v.Formato}» no es un formato. Se usan: {string.Join(", ", TableroFormatos.Todos)}.", p.Id, v.Id);
      if (!string.IsNullOrWhiteSpace(v.DobleClic))
      {
        // Splitting into at most two parts keeps any later colons in the target, so "formul:a:b"
        // gives "formul" and "a:b". Only "pagina" targets are checked against this dashboard's
        // pages.
        string[] partes = v.DobleClic.Split(':', 2);
        if (partes.Length != 2 || partes[0] is not ("pagina" or "usecase" or "formul") || string.IsNullOrWhiteSpace(partes[1]))
          error(que + ": el doble clic se escribe pagina:{id}, usecase:{codigo} o formul:{pantalla}.", p.Id, v.Id);
        else if (partes[0] == "pagina" && !t.Paginas.Any(x => string.Equals(x.Id, partes[1], StringComparison.OrdinalIgnoreCase)))
          error(que + ": el doble clic lleva a la página «" + partes[1] + "», que no existe.", p.Id, v.Id);
      }
      // Top is nullable, and `is > 8` is false for null. This is a warning only and does not block
      // publishing.
      if (v.Tipo == "dona" && v.Top is > 8)
        aviso(que + ": una dona con más de 8 partes no se lee; usá barras o un ranking.", p.Id, v.Id);
    }

    /// <summary>Deja el escritorio válido: cada visual una sola vez, dentro de
    /// los 12 columnas y al menos una posición. Lo que falte se acomoda solo;
    /// lo que se superpone, advierte. Toca los DTO en sitio.</summary>
    public static void Acomodar(TableroPaginaDTO p, Anotar aviso = null)
    {
      HashSet<string> ids = p.Visuales.Select(v => v.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
      // Cells for visuals that no longer exist are dropped, and then only the first cell per
      // visual (ignoring case) is kept.
      p.Escritorio.RemoveAll(c => !ids.Contains(c.Visual));
      p.Escritorio = p.Escritorio.GroupBy(c => c.Visual, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
      foreach (TableroCeldaDTO c in p.Escritorio)
      {
        // Width is clamped before X because X depends on it. For example, W = 15 and X = 4 becomes
        // W = 12 and X = 0, and W = 5 and X = 10 becomes X = 7. Y has no upper bound.
        c.W = Math.Clamp(c.W, 1, 12);
        c.H = Math.Clamp(c.H, 1, 40);
        c.X = Math.Clamp(c.X, 0, 12 - c.W);
        c.Y = Math.Max(0, c.Y);
      }
      // Cells are added one at a time, so each new spot from TableroGrilla.Lugar takes earlier
      // placements into account.
      foreach (TableroVisualDTO v in p.Visuales.Where(v => !p.Escritorio.Any(c => string.Equals(c.Visual, v.Id, StringComparison.OrdinalIgnoreCase))))
      {
        (int w, int h) = TableroGrilla.TamanoInicial(v);
        (int x, int y) = TableroGrilla.Lugar(p.Escritorio, w, h);
        p.Escritorio.Add(new TableroCeldaDTO { Visual = v.Id, X = x, Y = y, W = w, H = h });
      }
      // A manual phone order only loses removed visuals. Otherwise it is rebuilt in desktop
      // reading order: by row, then by column.
      if (p.TelefonoManual) p.Telefono.RemoveAll(id => !ids.Contains(id));
      else p.Telefono = p.Escritorio.OrderBy(c => c.Y).ThenBy(c => c.X).Select(c => c.Visual).ToList();
      if (p.Escritorio.Count > 1)
      {
        // Each pair is compared once through Skip(i + 1), and only the first overlapping pair is
        // reported. The inequalities are strict, so touching edges do not overlap. For example, X
        // = 0 with W = 6 against X = 6 gives 6 < 6, which is false.
        var choque = p.Escritorio.SelectMany((a, i) => p.Escritorio.Skip(i + 1)
          .Where(b => a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H)
          .Select(b => (a, b))).FirstOrDefault();
        // When no pair overlaps, the default tuple has a null `a`. `aviso` may be null when
        // Acomodar is called only to repair the layout.
        if (choque.a != null) aviso?.Invoke($"«{choque.a.Visual}» y «{choque.b.Visual}» se pisan en el escritorio.", p.Id, choque.a.Visual);
      }
    }

    /// <summary>
    /// Returns the prefix with the smallest positive number not already in the set, using the set's
    /// case rules. For example, {"v1", "v2"} gives "v3". It does not add the new id; the caller
    /// does that.
    /// </summary>
    private static string IdNuevo(HashSet<string> usados, string prefijo)
    {
      int i = 1;
      while (usados.Contains(prefijo + i)) i++;
      return prefijo + i;
    }
  }
}
