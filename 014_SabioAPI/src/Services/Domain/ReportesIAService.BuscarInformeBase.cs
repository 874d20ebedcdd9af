/*
 * Searches one company's export reports for the ones that best match a free-text request, and
 * returns up to eight ranked candidates with their SQL, input fields and menu placement. It first
 * checks for a legal-pack request. It then opens a context for the alias and reads the non-system
 * exports, their SQL rows and inputs, the tree routes and the frmExportaciones use-case nodes. A
 * failed read is logged and becomes a warning rather than an exception, and only a failed export
 * read ends the search early. Candidates are scored against the request's tokens, sorted, cut to
 * eight and checked for ties.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
  public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
  {
    public async Task<BuscarInformeBaseResultadoDTO> BuscarInformeBaseAsync(
      string alias, string pedido, CancellationToken ct, bool permitirLegal = false)
    {
      var res = new BuscarInformeBaseResultadoDTO();
      // A non-null reason marks the result as a legal pack, and unless permitirLegal is set the
      // method returns before touching the database.
      var legal = DetectarPackLegal(pedido);
      if (legal != null)
      {
        res.PackLegal = true;
        res.MotivoPackLegal = legal;
        if (!permitirLegal) { return res; }
      }

      await using var db = dbFactory.CreateDbContext(alias);

      List<(int Numero, string Nombre, string Descri)> menu;
      try
      {
        var todas = await db.Exportaciones.AsNoTracking()
          .Select(e => new { e.Numero, e.Nombre, e.Descri, e.Sistema })
          .ToListAsync(ct);
        // The Sistema filter runs in memory after loading every export, so a null Sistema counts
        // as a user report.
        menu = todas.Where(e => e.Sistema != true)
          .Select(e => (e.Numero, e.Nombre, e.Descri))
          .ToList();
      }
      catch (Exception exMenu)
      {
        Comunes.MyLogger.logger.Error(exMenu, "ReportesIAService.BuscarInformeBaseAsync no pudo leer EXPORTACIONES ({Alias})", alias);
        res.Advertencia = "No pude listar los informes de esta empresa. Seguí con `Agente/ReportesIndice.md` y `proponer_informe` igual: si no hay rama, el servicio elige una de ARBOL.";
        // Even on this early return, the tree routes are loaded into res so the caller still has
        // branches to choose from.
        await ObtenerRutasArbolAsync(db, res, ct);
        return res;
      }

      var ids = menu.Select(e => e.Numero).ToList();
      var cant = new List<(int Numexp, int Numero, string Nombre, string Sql)>();
      var dets = new List<(int Numexp, int Numero, string Nombre, string Key, string Tipo, string Tablafo, string Campfo, bool? Opcion, string Valdef)>();

      try
      {
        // With no exports there is nothing to look up, so cant and dets stay empty.
        if (ids.Count > 0)
        {
          var filasCant = await db.Detexportaciones.AsNoTracking()
            .Where(d => ids.Contains(d.Numexp))
            .Select(d => new { d.Numexp, d.Numero, d.Nombre, d.Sql })
            .ToListAsync(ct);
          cant = filasCant
            .Select(d => (d.Numexp, d.Numero, d.Nombre, d.Sql))
            .ToList();

          var filasE = await db.Entradaexportaciones.AsNoTracking()
            .Where(e => ids.Contains(e.Numexp))
            .Select(e => new { e.Numexp, e.Numero, e.Nombre, e.Key, e.Tipo, e.Tablafo, e.Campfo, e.Opcion, e.Valdef })
            .ToListAsync(ct);
          dets = filasE
            .Select(e => (e.Numexp, e.Numero, e.Nombre, e.Key, e.Tipo, e.Tablafo, e.Campfo, e.Opcion, e.Valdef))
            .ToList();
        }
      }
      catch (Exception exSql)
      {
        Comunes.MyLogger.logger.Warning(exSql, "ReportesIAService.BuscarInformeBaseAsync no pudo leer entradas/SQL ({Alias})", alias);
        // Trim removes the leading space when Advertencia was still null before this append.
        res.Advertencia = (res.Advertencia + " No pude leer el SQL de los vecinos; usá el índice.").Trim();
      }

      // The returned map is used below to turn a trimmed branch code into its label, falling back
      // to the raw code when absent.
      var ramas = await ObtenerRutasArbolAsync(db, res, ct);

      var usecaseExport = new List<(string Codigo, string Label, string Rama, string Parame, bool Oculta)>();
      try
      {
        var filasU = await db.Usecase.AsNoTracking()
          .Where(u => u.Formul != null)
          .Select(u => new { u.Codigo, u.Label, u.Formul, u.Parame, u.Rama, u.Esnodo, u.Oculta })
          .ToListAsync(ct);
        // Esnodo and the form name are checked in memory, with the form name compared
        // case-insensitively.
        usecaseExport = filasU.Where(u => u.Esnodo == true
          && string.Equals(u.Formul, "frmExportaciones", StringComparison.OrdinalIgnoreCase))
          .Select(u => (
            u.Codigo ?? string.Empty,
            u.Label,
            u.Rama,
            u.Parame,
            u.Oculta == true))
          .ToList();
      }
      catch (Exception exU)
      {
        Comunes.MyLogger.logger.Warning(exU, "ReportesIAService.BuscarInformeBaseAsync no pudo leer USECASE ({Alias})", alias);
      }

      if (usecaseExport.Any(n => !n.Oculta))
      {
        // Visible nodes are grouped by branch ignoring case and blank branches are dropped; for
        // example, three visible reports in one branch rank ahead of a branch with one, and equal
        // counts are ordered by label.
        var ramasConInformes = usecaseExport
          .Where(n => !n.Oculta)
          .GroupBy(n => n.Rama ?? string.Empty, StringComparer.OrdinalIgnoreCase)
          .Where(g => !string.IsNullOrWhiteSpace(g.Key))
          .Select(g => new InformeRamaDTO(
            g.Key,
            ramas.GetValueOrDefault(g.Key.Trim()) ?? g.Key,
            g.Count()))
          .OrderByDescending(r => r.Informes)
          .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
          .ToList();
        // When every visible node lacks a branch, RamasConInformes keeps its default instead of
        // getting an empty list.
        if (ramasConInformes.Count > 0) { res.RamasConInformes = ramasConInformes; }
      }

      var tok = Tokenizar(pedido);
      var cPorNro = cant
        .GroupBy(a => a.Numexp)
        .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Numero).First());
      var dPorNro = dets
        .GroupBy(e => e.Numexp)
        .ToDictionary(g => g.Key, g => g.ToList());
      var exportPorNumeroEvento = new Dictionary<int, (string Key, string Label, string Rama, bool Oculta)>();
      // Visible nodes are visited first and the first entry per export number is never
      // overwritten, so a visible menu entry wins over a hidden one for the same export.
      foreach (var n in usecaseExport.OrderBy(u => u.Oculta))
      {
        var evento = ParsearNroExportacion(n.Parame);
        if (evento.HasValue && !exportPorNumeroEvento.ContainsKey(evento.Value))
        {
          exportPorNumeroEvento[evento.Value] = (n.Codigo, n.Label, n.Rama ?? string.Empty, n.Oculta);
        }
      }

      var pool = new List<(int Sub, int Pun, InformeBaseCandidatoDTO Dto)>();
      foreach (var e in menu)
      {
        // A missing export leaves c as the default tuple, so Sql becomes empty and NombreArchivo
        // null.
        cPorNro.TryGetValue(e.Numero, out var c);
        var sql = c.Sql ?? string.Empty;
        exportPorNumeroEvento.TryGetValue(e.Numero, out var expUc);
        var tieneView = !string.IsNullOrWhiteSpace(expUc.Key);
        var descripUc = tieneView && !expUc.Oculta ? expUc.Label : null;
        // A hidden menu label is not passed to Puntuar, so it cannot add to the score.
        var pun = Puntuar(tok, e.Nombre, e.Descri, descripUc);
        var subTotal = pun + PuntuarSql(tok, sql);
        // With tokens, exports scoring zero are skipped; with no tokens every export is kept under
        // the generic reason.
        if (subTotal <= 0 && tok.Count > 0) { continue; }

        dPorNro.TryGetValue(e.Numero, out var det);
        var motivo = subTotal > 0
          ? $"Coincide con «{pedido.Trim()}» (puntaje {subTotal})."
          : "Informe de esta empresa.";
        // SQL over 2500 characters is cut and marked with an ellipsis, and a blank menu label
        // falls back to the use-case code.
        pool.Add((subTotal, pun, new InformeBaseCandidatoDTO
        {
          Numero = e.Numero,
          Nombre = e.Nombre ?? string.Empty,
          Descri = e.Descri,
          Motivo = motivo,
          Sql = sql.Length > 2500 ? sql[..2500] + "…" : sql,
          NombreArchivo = c.Nombre,
          CodigoUseCase = tieneView ? expUc.Key : null,
          Rama = string.IsNullOrWhiteSpace(expUc.Rama) ? null : expUc.Rama,
          RamaLabel = !string.IsNullOrWhiteSpace(expUc.Rama)
            ? ramas.GetValueOrDefault(expUc.Rama.Trim()) ?? expUc.Rama
            : null,
          LabelMenu = tieneView ? (string.IsNullOrWhiteSpace(expUc.Label) ? expUc.Key : expUc.Label!.Trim()) : null,
          OcultoEnMenu = tieneView && expUc.Oculta,
          Entradas = (det ?? new List<(int Numexp, int Numero, string Nombre, string Key, string Tipo, string Tablafo, string Campfo, bool? Opcion, string Valdef)>())
            .Select(x => new EntradaExportacionDTO
            {
              Numero = x.Numero,
              Numexp = x.Numexp,
              Nombre = x.Nombre ?? string.Empty,
              Key = x.Key ?? string.Empty,
              Tipo = x.Tipo ?? string.Empty,
              Tablafo = x.Tablafo,
              Campfo = x.Campfo,
              Opcion = x.Opcion,
              Valdef = x.Valdef
            }).ToList(),
        }));
      }

      // Ordering is by total score descending, then visible use case (0), hidden (1), no use case
      // (2), then name, keeping the first eight.
      var conSql = pool
        .OrderByDescending(s => s.Sub)
        .ThenBy(s => s.Dto.CodigoUseCase == null ? 2 : (s.Dto.OcultoEnMenu != false ? 1 : 0))
        .ThenBy(s => s.Dto.Nombre, StringComparer.OrdinalIgnoreCase)
        .Take(8)
        .ToList();

      res.Candidatos = conSql.Select(s => s.Dto).ToList();

      // The tie check runs only when the request had tokens and uses Pun, the text score without
      // SQL; its warning is appended after any earlier one with a space.
      var aviso = tok.Count == 0 ? null : AvisoDeEmpate(
        conSql.Select(s => (s.Pun, s.Dto)).ToList());
      if (aviso != null)
      {
        res.Advertencia = string.IsNullOrWhiteSpace(res.Advertencia)
          ? aviso : res.Advertencia + " " + aviso;
      }
      return res;
    }
  }
}
