/*
 * Serves the configuration screens for voucher types in the tenant database picked by the alias in
 * the caller's JWT. It covers four areas: combo lookups over master tables, the automatic entry
 * lines (autoasientos) of each voucher type per business unit, numbering books (talonarios) with
 * their CAE and CAI status, and the behaviour text of each voucher. Every path first resolves the
 * alias and opens a short-lived DbContext from the factory. With no alias, reads return an empty
 * list or null and writes return an unauthorized failure. Writes check a permission through
 * _sistemaConfigService, and any exception is logged and turned into a Fallo result.
 */
using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
  // -------------------------------------------------------------------------
  // Lookups
  // -------------------------------------------------------------------------

  /// <inheritdoc />
  /// <remarks>
  /// Cada tabla maestra vive en su propia tabla física
  /// (<c>Depositos</c>/<c>Monedas</c>/<c>Unidades</c>/<c>Cajas</c>/<c>Estadosnocon</c>/
  /// <c>Exportaciones</c>/<c>Centros_Costo</c>/<c>Gen_Tab</c>...), por eso cada caso arma su propia
  /// consulta LINQ.
  /// </remarks>
  public Task<List<ComboItemDTO>> ListarLookupAsync(string tabla, CancellationToken cancellationToken = default)
  {
    // The table name is normalized first: null becomes "", then it is trimmed and upper-cased, so
    // " monedas " selects the MONEDAS branch. An unknown name returns an already completed empty
    // list without opening a context. Only CAJAS is sorted by name; the other direct branches keep
    // database order. CENTROSCOSTO also fills Extra with the business unit, because cost center
    // numbers repeat across units.
    return (tabla ?? "").Trim().ToUpperInvariant() switch
    {
      "DEPOSITOS" => ListComboAsync(db => db.Depositos.AsNoTracking()
        .Select(d => new ComboItemDTO { Codigo = d.Codigo.ToString(), Nombre = d.Nombre }), cancellationToken),
      "MONEDAS" => ListComboAsync(db => db.Monedas.AsNoTracking()
        .Select(m => new ComboItemDTO { Codigo = m.Codigo.ToString(), Nombre = m.Nombre }), cancellationToken),
      "UNIDADES" => ListComboAsync(db => db.Unidades.AsNoTracking()
        .Select(u => new ComboItemDTO { Codigo = u.Numero.ToString(), Nombre = u.Nombre }), cancellationToken),
      "CAJAS" => ListComboAsync(db => db.Cajas.AsNoTracking()
        .Select(c => new ComboItemDTO { Codigo = c.Numero.ToString(), Nombre = c.Nombre })
        .OrderBy(c => c.Nombre), cancellationToken),
      "ESTADOSNOCON" => ListComboAsync(db => db.Estadosnocon.AsNoTracking()
        .Select(e => new ComboItemDTO { Codigo = e.Numero.ToString(), Nombre = e.Nombre }), cancellationToken),
      "EXPORTACIONES" => ListComboAsync(db => db.Exportaciones.AsNoTracking()
        .Select(e => new ComboItemDTO { Codigo = e.Numero.ToString(), Nombre = e.Nombre }), cancellationToken),
      "CENTROSCOSTO" => ListComboAsync(db => db.Centros_Costo.AsNoTracking()
        .Select(c => new ComboItemDTO { Codigo = c.Numero.ToString(), Nombre = c.Nombre, Extra = c.Unineg }), cancellationToken),
      "TIPOIMPRESION" => ListComboAsync(db => db.Tipoimpresion.AsNoTracking()
        .Select(g => new ComboItemDTO { Codigo = g.Numero.ToString(), Nombre = g.Nombre }), cancellationToken),
      "ESTILOIMPRESION" => ListarEstilosImpresionAsync(cancellationToken),
      "COMPROBANTES" => ListarComprobantesComboAsync(cancellationToken),
      "UNIDADNEGOCIO" => ListarUninegComboAsync(cancellationToken),
      _ => Task.FromResult(new List<ComboItemDTO>())
    };
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarEstilosImpresionAsync(CancellationToken cancellationToken = default)
  {
    // Numeric keys are turned into text inside the projection, so every combo exposes Codigo as a
    // string whatever the column type.
    return ListComboAsync(db => db.Estiloimpresion.AsNoTracking()
      .Select(e => new ComboItemDTO { Codigo = e.Numero.ToString(), Nombre = e.Nombre }), cancellationToken);
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarComprobantesComboAsync(CancellationToken cancellationToken = default)
  {
    // Codigo is already text here, so it is used as is, and the list is ordered by that code.
    return ListComboAsync(db => db.Comprobantes.AsNoTracking()
      .OrderBy(c => c.Codigo)
      .Select(c => new ComboItemDTO { Codigo = c.Codigo, Nombre = c.Descri }), cancellationToken);
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarUninegComboAsync(CancellationToken cancellationToken = default)
  {
    // Ordered by the numeric Numero before the projection, so the order is numeric: unit 2 comes
    // before unit 10, even though both become strings.
    return ListComboAsync(db => db.Unidadnegocio.AsNoTracking()
      .OrderBy(u => u.Numero)
      .Select(u => new ComboItemDTO { Codigo = u.Numero.ToString(), Nombre = u.Nombre }), cancellationToken);
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarImputacionesComboAsync(CancellationToken cancellationToken = default)
  {
    // Not reachable through ListarLookupAsync; callers use this method directly.
    return ListComboAsync(db => db.Imputaciones.AsNoTracking()
      .OrderBy(i => i.Numero)
      .Select(i => new ComboItemDTO { Codigo = i.Numero.ToString(), Nombre = i.Nombre }), cancellationToken);
  }

  /// <inheritdoc />
  public async Task<string> ObtenerDescriPlanCuentaAsync(short unineg, string cuenta, CancellationToken cancellationToken = default)
  {
    // Returns null when there is no alias or the account is blank, without touching the database.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(cuenta))
    {
      return null;
    }

    // Surrounding spaces are removed and the value is cut to 12 characters before matching. For
    // example, a 15-character input "110101001000123" is searched as "110101001000".
    string cuentaNorm = cuenta.Trim();
    if (cuentaNorm.Length > 12)
    {
      cuentaNorm = cuentaNorm.Substring(0, 12);
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    // The match needs both the unit and the account. With no row, FirstOrDefaultAsync gives null,
    // the same result as the early exits.
    return await db.Plancuentas.AsNoTracking()
      .Where(p => p.Unineg == unineg && p.Cuenta == cuentaNorm)
      .Select(p => p.Descri)
      .FirstOrDefaultAsync(cancellationToken);
  }

  /// <inheritdoc />
  public async Task<string> ObtenerNombreCentroCostoAsync(short unineg, short cencos, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    // A cost center of zero or less means no cost center, so null is returned without a query.
    if (string.IsNullOrEmpty(alias) || cencos <= 0)
    {
      return null;
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    return await db.Centros_Costo.AsNoTracking()
      .Where(c => c.Unineg == unineg && c.Numero == cencos)
      .Select(c => c.Nombre)
      .FirstOrDefaultAsync(cancellationToken);
  }

  /// <summary>Abre el DbContext, aplica <paramref name="queryFactory"/> y baja el resultado
  /// materializado antes de soltar la conexión (el <c>IQueryable</c> no puede escapar del using).</summary>
  private async Task<List<ComboItemDTO>> ListComboAsync(
    Func<SabioDbContext.SabioDbContext, IQueryable<ComboItemDTO>> queryFactory, CancellationToken cancellationToken)
  {
    // The query factory is invoked only after the alias check. With no alias, every combo degrades
    // to an empty list instead of an error.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return new List<ComboItemDTO>();
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    // ToListAsync materializes the rows while the context is still open, before the await using
    // disposes it.
    return await queryFactory(db).ToListAsync(cancellationToken);
  }

  // -------------------------------------------------------------------------
  // Autoasientos
  // -------------------------------------------------------------------------

  /// <inheritdoc />
  public async Task<List<AutoasientoItemDTO>> ListarAutoasientosAsync(string compro, short unineg, CancellationToken cancellationToken = default)
  {
    // With no alias, an empty list is returned and no context is created.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return new List<AutoasientoItemDTO>();
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    // A null voucher code is searched as "", so the header and line queries below simply find
    // nothing.
    string comproNorm = compro ?? "";

    // Prioridad: unineg pedido, si no la unidad "0" (configuración por defecto), si no cualquiera.
    ComproxunidnModel comproxunidn = await db.Comproxunidn.AsNoTracking()
      .Where(c => c.Compro == comproNorm && c.Unineg == unineg)
      .FirstOrDefaultAsync(cancellationToken)
    ?? await db.Comproxunidn.AsNoTracking()
      .Where(c => c.Compro == comproNorm && c.Unineg == (short)0)
      .FirstOrDefaultAsync(cancellationToken)
    ?? await db.Comproxunidn.AsNoTracking()
      .Where(c => c.Compro == comproNorm)
      .FirstOrDefaultAsync(cancellationToken);

    // Rows of unit 0 (AUTOASIENTO.UNINEG is not null) are the shared ones and are returned together
    // with the rows of the requested unit.
    List<AutoasientoModel> filas = await db.Autoasiento.AsNoTracking()
      .Where(a => a.Compro == comproNorm && (a.Unineg == 0 || a.Unineg == unineg))
      .ToListAsync(cancellationToken);

    // All imputations are loaded so the Esconta flag of each line can be resolved in memory from
    // the set built next.
    List<ImputacionesModel> todasImp = await db.Imputaciones.AsNoTracking().ToListAsync(cancellationToken);
    // Only an explicit true counts; null and false both leave the code out of the set.
    HashSet<short> xconta = todasImp.Where(i => i.Esconta == true).Select(i => i.Numero).ToHashSet();

    // Collects the distinct positive cost center numbers used by the lines, each with a null
    // placeholder name. Zero is left out, so lines without a cost center get no name.
    Dictionary<short, string> nombresCenCos = filas
      .Select(f => f.Cencos)
      .Where(n => n > 0)
      .Distinct()
      .ToDictionary(n => n, n => (string)null);
    if (nombresCenCos.Count > 0)
    {
      // The lookup is by number only, across all units, keyed by (unit, number), so a single query
      // serves every line.
      Dictionary<(short Unineg, short Numero), string> cc = await db.Centros_Costo.AsNoTracking()
        .Where(c => nombresCenCos.Keys.Contains(c.Numero))
        .ToDictionaryAsync(c => (c.Unineg, c.Numero), c => c.Nombre, cancellationToken);
      foreach (short numero in nombresCenCos.Keys.ToList())
      {
        // The name for the requested unit is preferred; otherwise the first match from any unit is
        // used. For example, if cost center 5 exists in units 2 and 3, a request for unit 3 gets
        // unit 3's name, while a request for unit 7 gets either one. The name stays null if no
        // unit has it.
        nombresCenCos[numero] = cc.GetValueOrDefault((unineg, numero))
          ?? cc.FirstOrDefault(kv => kv.Key.Numero == numero).Value;
      }
    }

    // Lines are sorted by type, then with unit 0 rows before the unit's own rows, then by
    // imputation code.
    return filas
      .OrderBy(a => a.Tipo)
      .ThenBy(a => a.Unineg == 0 ? 0 : 1)
      .ThenBy(a => a.Codimp)
      .Select(a =>
      {
        short cencos = a.Cencos;
        // This is true only for a unit 0 row when the chosen header belongs to a non-zero unit.
        // That happens when the header matched the requested unit, or when the last fallback
        // picked another non-zero unit.
        bool eraDeUnidad0AunCuandoTengoOtraDeEstaUnid = a.Unineg == 0
          && comproxunidn != null
          && comproxunidn.Unineg != (short)0;
        // A null type is shown as "D", and types are upper-cased. A null Orden becomes 0. A zero
        // cost center finds no name, because zero was left out of nombresCenCos.
        return new AutoasientoItemDTO
        {
          Compro = a.Compro,
          Unineg = a.Unineg,
          Tipo = (a.Tipo ?? "D").ToUpperInvariant(),
          Codimp = a.Codimp,
          Cuenta = a.Cuenta,
          Orden = a.Orden ?? 0,
          Cencos = cencos,
          Debe = Comun.BuleanoCer(a.Debe),
          Haber = Comun.BuleanoCer(a.Haber),
          Vinculado = a.Vinculad,
          IndiceVinc = a.Indice_Vin.GetValueOrDefault(),
          NroVinculado = a.Nrovinc,
          NroRelIgual = a.Nrorelig,
          OtrasDependencias = a.Dparc,
          Reemplazar = a.Reemplaz,
          Disparador = a.Disparad,
          Unidadreemped = a.Unidadreemp,
          Cenilla = a.Cenilla,
          Esconta = xconta.Contains(a.Codimp),
          Referencia = a.Referencia,
          NombreCenCos = nombresCenCos.GetValueOrDefault(cencos),
          RegistroHeredado = eraDeUnidad0AunCuandoTengoOtraDeEstaUnid
        };
      })
      .ToList();
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> GrabarAutoasientosAsync(AutoasientoSaveDTO dto, CancellationToken cancellationToken = default)
  {
    // Unlike the read methods, a missing alias is reported as an unauthorized failure.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoModiAutoasiento))
    {
      return Fallo(SinPermiso(PermisoModiAutoasiento, "modificar autoasientos"));
    }

    // Lines are grouped by imputation code and normalized type, so "d", "D" and a null type all
    // collide. For example, the items (10,"d") and (10,null) form the group (10,"D") with two
    // lines, and the save is rejected.
    IGrouping<(short Codimp, string Tipo), AutoasientoLineDTO> duplicado = dto.Items
      .GroupBy(i => (i.Codimp, Tipo: (i.Tipo ?? "D").ToUpperInvariant()))
      .FirstOrDefault(g => g.Count() > 1);
    if (duplicado != null)
    {
      return Fallo(CreateParameterError($"Hay líneas repetidas para la imputación {duplicado.Key.Codimp} en el {(duplicado.Key.Tipo == "H" ? "haber" : "debe")}."));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    // The execution strategy may rerun the whole delegate on a transient failure. For that reason
    // the header lookup, the delete and the insert all happen inside it.
    var strategy = db.Database.CreateExecutionStrategy();
    return await strategy.ExecuteAsync(async () =>
    {
      try
      {
        string compro = dto.Compro;
        // A unit of 0 edits the master template. Master rows and their header row both use unit 0.
        bool esMasterMod = dto.Unineg == 0;
        // For non-master saves the lines go to UninegAsignacion; without it, to the unit edited.
        short unidad = esMasterMod ? (short)0 : dto.UninegAsignacion ?? dto.Unineg;
        // Master saves store null in these three header columns; only saves for a specific unit
        // keep what the caller sent.
        string pregun = esMasterMod ? null : dto.Preguntar;
        string conta = esMasterMod ? null : dto.Contabilid;
        short? ultnum = esMasterMod ? null : dto.Ultnum;

        // La cabecera ($Comproxunidn) se graba primero y después los renglones de $Autoasien.
        ComproxunidnModel comproxunidn = await db.Comproxunidn.FirstOrDefaultAsync(c => c.Compro == compro && c.Unineg == unidad, cancellationToken);
        // The header is inserted when the target unit has none; otherwise its three fields are
        // overwritten.
        if (comproxunidn == null)
        {
          db.Comproxunidn.Add(new ComproxunidnModel
          {
            Compro = compro,
            Unineg = unidad,
            Pregun = pregun,
            Conta = conta,
            Ultnro = ultnum
          });
        }
        else
        {
          comproxunidn.Pregun = pregun;
          comproxunidn.Conta = conta;
          comproxunidn.Ultnro = ultnum;
        }
        // This first save commits the header by itself, before any line changes run.
        await db.SaveChangesAsync(cancellationToken);

        // ExecuteDeleteAsync runs at once on the database and bypasses the change tracker. Only
        // the lines of the target unit are removed; other units, including unit 0, keep theirs.
        await db.Autoasiento
          .Where(a => a.Compro == compro && a.Unineg == unidad)
          .ExecuteDeleteAsync(cancellationToken);

        // Tipo is stored as sent, not normalized. Without an account, Debe and Haber are forced to
        // "0". Zero link index, linked number and related number are stored as null. Referencia is
        // kept only when Cenilla has a value.
        db.Autoasiento.AddRange(dto.Items.Select(i => new AutoasientoModel
        {
          Compro = compro,
          Tipo = i.Tipo,
          Codimp = i.Codimp,
          Orden = i.Orden,
          Unineg = unidad,
          Cuenta = i.Cuenta,
          Debe = string.IsNullOrEmpty(i.Cuenta) ? "0" : (Comun.BuleenoCer(i.Debe ?? false)),
          Haber = string.IsNullOrEmpty(i.Cuenta) ? "0" : (Comun.BuleenoCer(i.Haber ?? false)),
          Vinculad = i.Vinculado,
          Indice_Vin = i.IndiceVinc == 0 ? null : i.IndiceVinc,
          Nrovinc = i.NroVinculado == 0 ? null : i.NroVinculado,
          Cencos = i.Cencos,
          Nrorelig = i.NroRelIgual == 0 ? null : i.NroRelIgual,
          Dparc = string.IsNullOrEmpty(i.OtrasDependencias) ? null : i.OtrasDependencias,
          Reemplaz = i.Reemplazar,
          Disparad = i.Disparador,
          Unidadreemp = i.Unidadreemped,
          Cenilla = i.Cenilla,
          Referencia = string.IsNullOrEmpty(i.Cenilla) ? null : i.Referencia
        }));
        // The second save inserts the new lines. If the items list is empty, the unit is left with
        // no lines.
        await db.SaveChangesAsync(cancellationToken);

        return ComprobanteOpResultDTO.Ok((string)null);
      }
      catch (Exception ex)
      {
        // The voucher code is logged and the caller gets a generic failure; the exception does not
        // propagate.
        MyLogger.logger.Error(ex, "GrabarAutoasientosAsync {Compro}", dto.Compro);
        return Fallo(CreateGenericError($"No se pudieron grabar los autoasientos del comprobante {dto.Compro}.", ex));
      }
    });
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> CopiarAutoasientoUnidadAsync(string compro, short origen, short destino, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoModiAutoasiento))
    {
      return Fallo(SinPermiso(PermisoModiAutoasiento, "modificar autoasientos"));
    }

    // Copying a unit onto itself is rejected, because the delete below would wipe the source lines
    // before the copy is inserted.
    if (origen == destino)
    {
      return Fallo(CreateParameterError("La unidad de origen y la de destino son la misma."));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    var strategy = db.Database.CreateExecutionStrategy();
    return await strategy.ExecuteAsync(async () =>
    {
      try
      {
        // Read without tracking, so the new entities below can be added without clashing with
        // tracked instances of the same rows.
        List<AutoasientoModel> origenLineas = await db.Autoasiento.AsNoTracking()
          .Where(a => a.Compro == compro && a.Unineg == origen)
          .ToListAsync(cancellationToken);

        // Los vinculados (Indice_Vin/Nrovinc) son relaciones internas de la unidad de origen; en una
        // unidad de negocio distinta no tienen validez.
        List<AutoasientoModel> nuevas = origenLineas
          .Where(a => a.Indice_Vin == null)
          .Select(a => new AutoasientoModel
          {
            Compro = a.Compro,
            Tipo = a.Tipo,
            Codimp = a.Codimp,
            Orden = a.Orden,
            Unineg = destino,
            Cuenta = a.Cuenta,
            Debe = a.Debe,
            Haber = a.Haber,
            Vinculad = null,
            Indice_Vin = null,
            Nrovinc = null,
            Cencos = a.Cencos,
            Nrorelig = a.Nrorelig,
            Dparc = a.Dparc,
            Reemplaz = a.Reemplaz,
            Disparad = a.Disparad,
            Unidadreemp = a.Unidadreemp,
            Cenilla = a.Cenilla,
            Referencia = a.Referencia
          })
          .ToList();

        // Marcador en $Comproxunidn primero, después el reemplazo de los renglones.
        ComproxunidnModel comproxunidn = await db.Comproxunidn.FirstOrDefaultAsync(c => c.Compro == compro && c.Unineg == destino, cancellationToken);
        // A header is created with only the voucher and unit when none exists; an existing header
        // is left untouched.
        if (comproxunidn == null)
        {
          db.Comproxunidn.Add(new ComproxunidnModel { Compro = compro, Unineg = destino });
        }
        // The header is saved before the destination lines are replaced, the same order used by
        // GrabarAutoasientosAsync.
        await db.SaveChangesAsync(cancellationToken);

        // The rows of the destination unit (0: the shared ones) are replaced.
        await db.Autoasiento
          .Where(a => a.Compro == compro && a.Unineg == destino)
          .ExecuteDeleteAsync(cancellationToken);

        // If the origin had no lines, or only linked ones, the destination ends up with no lines.
        db.Autoasiento.AddRange(nuevas);
        await db.SaveChangesAsync(cancellationToken);

        return ComprobanteOpResultDTO.Ok((string)null);
      }
      catch (Exception ex)
      {
        MyLogger.logger.Error(ex, "CopiarAutoasientoUnidadAsync {Compro} {Origen}->{Destino}", compro, origen, destino);
        return Fallo(CreateGenericError($"No se pudieron copiar los autoasientos del comprobante {compro} a la unidad {destino}.", ex));
      }
    });
  }

  // -------------------------------------------------------------------------
  // Talonarios
  // -------------------------------------------------------------------------

  /// <inheritdoc />
  /// <remarks>
  /// Cruza <c>Comproxtal</c> para la letra y <c>Gen_Tal</c> para la numeración de cada talonario, y
  /// <c>V_FAC_AFIPCAE</c> por boca para el CAE más nuevo por fecha de vencimiento y los conteos de
  /// CAE vencidos y por vencer (sin contar comprobantes anulados).
  /// </remarks>
  public async Task<List<TalonarioListDTO>> ListarTalonariosAsync(string compro, bool todos, CancellationToken cancellationToken = default)
  {
    // Without an alias no query runs and the screen gets an empty list.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return new List<TalonarioListDTO>();
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    // All books are read in name order whatever the voucher type. The type only affects letters,
    // the Activo flag and the filter at the end.
    List<TalonariosModel> talonarios = await db.Talonarios.AsNoTracking().OrderBy(t => t.Nombre).ToListAsync(cancellationToken);
    List<short> lote = talonarios.Select(t => t.Numero).ToList();
    // Letters assigned to each book for this voucher type, keyed by book number. The query is
    // skipped when there are no books.
    Dictionary<short, string> letras = lote.Count == 0
      ? new Dictionary<short, string>()
      : await db.Comproxtal.AsNoTracking().Where(c => c.Compro == (compro ?? "") && lote.Contains(c.Talona)).ToDictionaryAsync(c => c.Talona, c => c.Letra, cancellationToken);
    // Numbering data for each book, keyed by book number, used below for the counter, Tipo and
    // fallback CAI values.
    Dictionary<short, Gen_talModel> gentalPorNumero = lote.Count == 0
      ? new Dictionary<short, Gen_talModel>()
      : await db.Gen_Tal.AsNoTracking().Where(g => lote.Contains(g.Talonario)).ToDictionaryAsync(g => g.Talonario, g => g, cancellationToken);

    // Books with a positive point of sale (Boca) are grouped by it. Books that share a Boca share
    // the CAE figures and show each other's names and letters.
    Dictionary<short, List<TalonariosModel>> porBoca = talonarios.Where(t => t.Boca > 0).GroupBy(t => t.Boca).ToDictionary(g => g.Key, g => g.ToList());
    List<short> bocas = porBoca.Keys.ToList();
    // The view's Numerotalonario column is matched against these Boca values, so the CAE rows are
    // gathered per point of sale.
    List<V_Fac_AfipCaeModel> vistaCaes = bocas.Count == 0
      ? new List<V_Fac_AfipCaeModel>()
      : await db.V_Fac_AfipCae.AsNoTracking().Where(c => bocas.Contains(c.Numerotalonario)).ToListAsync(cancellationToken);

    // Local time is used; all comparisons below use only the date part.
    DateTime hoy = DateTime.Now;
    Dictionary<short, (string Nrocae, DateTime? Venccae, int? Reg, int? Nroafip)> primerCae = new Dictionary<short, (string, DateTime?, int?, int?)>();
    Dictionary<short, int> vencidosPorBoca = new Dictionary<short, int>();
    Dictionary<short, int> porVencerPorBoca = new Dictionary<short, int>();
    Dictionary<short, int> totalPorBoca = new Dictionary<short, int>();
    foreach (IGrouping<short, V_Fac_AfipCaeModel> grupo in vistaCaes.GroupBy(c => c.Numerotalonario))
    {
      // Rows without an expiry date are dropped, and the rest are sorted newest expiry first.
      var ordenados = grupo.Where(c => c.Venccae != null).OrderByDescending(c => c.Venccae).ToList();

      // Los conteos de vencidos/por vencer no incluyen comprobantes anulados.
      var paraContar = ordenados.Where(c => c.Anulado != true).ToList();
      // A Boca with no non-voided dated rows gets no counts and no latest CAE, even if voided rows
      // exist.
      if (paraContar.Count == 0)
      {
        continue;
      }
      short boca = grupo.Key;
      totalPorBoca[boca] = paraContar.Count;
      // A CAE that expires today already counts as expired, because the check is less than or
      // equal.
      vencidosPorBoca[boca] = paraContar.Count(c => c.Venccae!.Value.Date <= hoy.Date);
      // Counts CAEs that expire strictly after today and at most DiasPorVencerCae days later. For
      // example, one expiring three days from now counts when that constant is at least three.
      porVencerPorBoca[boca] = paraContar.Count(c => c.Venccae!.Value.Date > hoy.Date && (c.Venccae.Value.Date - hoy.Date).TotalDays <= DiasPorVencerCae);

      // El CAE más nuevo por fecha de vencimiento sale de la vista completa, anulados incluidos.
      V_Fac_AfipCaeModel mejor = ordenados.FirstOrDefault();
      if (mejor != null)
      {
        primerCae[boca] = (mejor.Nrocae, mejor.Venccae, mejor.Nrofiscal, mejor.Nroafip);
      }
    }

    IEnumerable<TalonariosModel> filtrados = todos ? talonarios : talonarios.Where(t => letras.ContainsKey(t.Numero));
    return filtrados.Select(t =>
    {
      Gen_talModel gental = gentalPorNumero.GetValueOrDefault(t.Numero);
      // The book's own CAI date wins; the Gen_Tal row is only a fallback.
      DateTime? feccai = t.Feccai ?? gental?.Feccai;
      // The book's CAI days are used only when positive; otherwise Gen_Tal's value is used, or 0.
      short diacai = t.Diacai.GetValueOrDefault() > 0 ? t.Diacai.GetValueOrDefault() : gental?.Diacai ?? (short)0;
      // Whole days elapsed since the CAI date, floored and never negative; 0 when the date or the
      // day count is missing. For example, 10.6 days elapsed gives 10.
      int diasVenc = feccai == null || diacai <= 0 ? 0 : Math.Max(0, (int)Math.Floor((hoy - feccai.Value).TotalDays));
      // A Boca without CAE data gets the default tuple, so the CAE fields come out null.
      var primer = primerCae.TryGetValue(t.Boca, out var p) ? p : default;
      // A book without a positive Boca is treated as a group of one, so only its own name and
      // letter are listed.
      List<TalonariosModel> candidatos = porBoca.TryGetValue(t.Boca, out var lista) ? lista : new List<TalonariosModel> { t };
      List<string> nombres = candidatos.Select(c => c.Nombre).Distinct().ToList();
      List<string> letrasDelTalonario = candidatos.Select(c => letras.GetValueOrDefault(c.Numero)).Where(l => !string.IsNullOrEmpty(l)).Distinct().ToList();
      // CaiProximoVencimiento is true while CAI days exceed the elapsed days: 30 against 10 gives
      // true, and a diacai of 0 always gives false. Ultnum is the last number plus one, so 1 when
      // there is no Gen_Tal row. Gen_Tal Tipo 1 maps to "R", 2 to "P", and anything else or no row
      // to "T". ToWith lists names only when the shared Boca has more than one distinct name.
      return new TalonarioListDTO
      {
        Numero = t.Numero,
        Nombre = t.Nombre,
        Boca = t.Boca,
        Numtal = gental?.Numtal ?? 0,
        Activo = letras.ContainsKey(t.Numero),
        Letra = letras.GetValueOrDefault(t.Numero),
        TodasLasLetras = string.Join(", ", letrasDelTalonario),
        Nrocae = primer.Nrocae,
        Feccaiven = primer.Venccae,
        Reg = primer.Reg,
        Nroafip = primer.Nroafip,
        CaesVencidos = vencidosPorBoca.GetValueOrDefault(t.Boca),
        CaesPorVencer = porVencerPorBoca.GetValueOrDefault(t.Boca),
        CaesTotal = totalPorBoca.GetValueOrDefault(t.Boca),
        Concae = t.Concae.GetValueOrDefault(),
        Escaea = t.Escaea.GetValueOrDefault(),
        Feccai = feccai,
        Diacai = diacai,
        DiasVencimientoCai = diasVenc,
        CaiProximoVencimiento = diacai > diasVenc,
        Tipimp = t.Tipimp,
        Estilo = t.Estilo,
        Puerto = t.Puerto,
        Copias = t.Copias.GetValueOrDefault((short)1),
        Activoafip = t.Activoafip.GetValueOrDefault(),
        Ultima = gental?.Ultima.GetValueOrDefault(),
        Eliimp = t.Eliimp.GetValueOrDefault(),
        Tipo = gental?.Tipo.GetValueOrDefault((short)0) switch
        {
          1 => "R",
          2 => "P",
          _ => "T"
        },
        ToWith = nombres.Count > 1 ? string.Join(", ", nombres) : (string)null,
        Ultnum = (gental?.Ultimo ?? 0) + 1,
        PreguntarRecibosDestino = t.Pregun.GetValueOrDefault(),
        Eslocal = t.Eslocal.GetValueOrDefault()
      };
    }).ToList();
  }

  /// <inheritdoc />
  public async Task<TalonarioSaveDTO> ObtenerTalonarioAsync(short numero, string compro, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    // Book numbers of zero or less are never looked up, and the caller gets null.
    if (string.IsNullOrEmpty(alias) || numero <= 0)
    {
      return null;
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    TalonariosModel talonario = await db.Talonarios.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == numero, cancellationToken);
    if (talonario == null)
    {
      return null;
    }

    // Null when the book has no letter for this voucher type, which also makes Activo false below.
    string letra = await db.Comproxtal.AsNoTracking()
      .Where(x => x.Compro == compro && x.Talona == numero)
      .Select(x => x.Letra)
      .FirstOrDefaultAsync(cancellationToken);

    // Both helpers take one-element collections here and return dictionaries keyed by Boca and by
    // book number, as read below.
    Dictionary<short, string> tipcae = await CargarTiposCaePorBocaAsync(db, [talonario.Boca], cancellationToken);
    Dictionary<short, int> gentals = await LeerGenTalBatchAsync(db, [talonario.Numero], cancellationToken);

    // A positive counter from the Gen_Tal data wins over the book's stored Numtal. Copias defaults
    // to 1 when null.
    return new TalonarioSaveDTO
    {
      Compro = compro,
      Numero = talonario.Numero,
      Nombre = talonario.Nombre,
      Boca = talonario.Boca,
      Numtal = gentals.TryGetValue(talonario.Numero, out int numtal) && numtal > 0 ? numtal : talonario.Numtal.GetValueOrDefault(),
      Activo = !string.IsNullOrEmpty(letra),
      Letra = letra,
      Concae = talonario.Concae.GetValueOrDefault(),
      Escaea = talonario.Escaea.GetValueOrDefault(),
      TipCae = tipcae.TryGetValue(talonario.Boca, out string tipCae) ? tipCae : null,
      Imprim = talonario.Imprim.GetValueOrDefault(),
      Pregun = talonario.Pregun.GetValueOrDefault(),
      Tipimp = talonario.Tipimp,
      Estilo = talonario.Estilo,
      Puerto = talonario.Puerto,
      Copias = talonario.Copias.GetValueOrDefault((short)1),
      Nopcop = talonario.Nopcop.GetValueOrDefault(),
      Eliimp = talonario.Eliimp.GetValueOrDefault(),
      Vispre = talonario.Vispre.GetValueOrDefault(),
      Eslocal = talonario.Eslocal.GetValueOrDefault(),
      Unineg = talonario.Unineg,
      Feccai = talonario.Feccai,
      Diacai = talonario.Diacai.GetValueOrDefault(),
      Ultnum = talonario.Ultnum.GetValueOrDefault(),
      Nrorep = talonario.Nrorep.GetValueOrDefault(),
      Puerep = talonario.Puerep,
      PreguRep = talonario.Pregu_Rep.GetValueOrDefault()
    };
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> GrabarTalonarioAsync(TalonarioSaveDTO dto, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    // Number 0 means a new book, which needs the create permission instead of the modify
    // permission.
    bool esAltaSolicitada = dto.Numero == 0;
    string permiso = esAltaSolicitada ? PermisoAltaTalonario : PermisoModiTalonario;
    if (!await _sistemaConfigService.TienePermisoAsync(alias, permiso))
    {
      return Fallo(SinPermiso(permiso, esAltaSolicitada ? "dar de alta talonarios" : "modificar talonarios"));
    }

    // These checks run before any context is opened, so invalid input never touches the database.
    if (string.IsNullOrWhiteSpace(dto.Nombre))
    {
      return Fallo(CreateParameterError("El nombre del talonario es obligatorio."));
    }
    if (dto.Activo && string.IsNullOrWhiteSpace(dto.Letra))
    {
      return Fallo(CreateParameterError("Un talonario activo necesita una letra."));
    }
    if (dto.Concae && string.IsNullOrWhiteSpace(dto.TipCae))
    {
      return Fallo(CreateParameterError("Debe elegir un tipo de CAE para cuando es electrónico."));
    }
    if (dto.Copias < 1)
    {
      return Fallo(CreateParameterError("El talonario debe imprimir al menos una copia."));
    }

    // The context lives outside the strategy delegate, so a retry reuses it.
    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    var strategy = db.Database.CreateExecutionStrategy();
    return await strategy.ExecuteAsync(async () =>
    {
      try
      {
        // The transaction is opened inside the delegate, so each retry starts a fresh one. Any
        // early return before the commit disposes it uncommitted, which rolls back the book save.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // For an update, the row is loaded with tracking so the assignments below become an
        // UPDATE.
        TalonariosModel entity = dto.Numero == 0 ? new TalonariosModel() : (await db.Talonarios.FirstOrDefaultAsync(x => x.Numero == dto.Numero, cancellationToken));
        if (entity == null)
        {
          return Fallo(CreateNotFoundError("No existe el talonario solicitado."));
        }

        if (dto.Numero == 0)
        {
          // The new number is the current maximum plus one, or 1 when the table is empty. It is
          // computed inside the transaction that inserts the row.
          entity.Numero = (short)((await db.Talonarios.MaxAsync(x => (short?)x.Numero, cancellationToken) ?? 0) + 1);
          db.Talonarios.Add(entity);
        }

        // Every editable column is overwritten from the DTO, including with nulls or defaults the
        // client sends.
        entity.Eslocal = dto.Eslocal;
        entity.Nombre = dto.Nombre;
        entity.Boca = dto.Boca;
        entity.Concae = dto.Concae;
        entity.Escaea = dto.Escaea;
        entity.Imprim = dto.Imprim;
        entity.Pregun = dto.Pregun;
        entity.Tipimp = dto.Tipimp;
        entity.Estilo = dto.Estilo;
        entity.Puerto = dto.Puerto;
        entity.Copias = dto.Copias;
        entity.Nopcop = dto.Nopcop;
        entity.Eliimp = dto.Eliimp;
        entity.Vispre = dto.Vispre;
        entity.Unineg = dto.Unineg;
        entity.Feccai = dto.Feccai;
        entity.Diacai = dto.Diacai;
        entity.Nrorep = dto.Nrorep;
        entity.Puerep = dto.Puerep;
        entity.Pregu_Rep = dto.PreguRep;
        // The book is saved first: the model declares no relationship, so one save would write
        // COMPROXTAL and COMPROXCAES before TALONARIOS and their foreign keys would refuse them.
        await db.SaveChangesAsync(cancellationToken);

        // Each book numbers with its own generator GEN_TAL{n}, created here (the schema tool leaves
        // them out); a higher Numtal advances it, numbering never goes back.
        var generador = $"GEN_TAL{entity.Numero}";
        if (!await _generadores.ExisteAsync(db, generador, cancellationToken))
          await _generadores.CrearAsync(db, generador, cancellationToken);
        // The generator only moves forward. With a current value of 120, a Numtal of 100 changes
        // nothing and 150 sets it to 150.
        if (dto.Numtal > await _generadores.ActualAsync(db, generador, cancellationToken))
          await _generadores.FijarAsync(db, generador, dto.Numtal, cancellationToken);

        if (dto.Activo)
        {
          // The same letter on another book of this voucher type rejects the save, and the
          // uncommitted transaction discards the book changes.
          bool letraOcupada = await db.Comproxtal.AnyAsync(
            c => c.Compro == (dto.Compro ?? "") && c.Letra == dto.Letra && c.Talona != entity.Numero, cancellationToken);
          if (letraOcupada)
          {
            return Fallo(CreateParameterError($"La letra {dto.Letra} ya está asignada a otro talonario: este solo se activa para derivarse."));
          }
          // The link is added only if the book has none for this type. The key is the type and the
          // book, so an existing link takes the new letter instead of a second link beside it.
          ComproxtalModel vinculo = await db.Comproxtal.FirstOrDefaultAsync(c => c.Compro == (dto.Compro ?? "") && c.Talona == entity.Numero, cancellationToken);
          if (vinculo == null)
          {
            db.Comproxtal.Add(new ComproxtalModel { Compro = dto.Compro ?? "", Talona = entity.Numero, Letra = dto.Letra });
          }
          else
          {
            vinculo.Letra = dto.Letra;
          }
        }
        else
        {
          // Deactivating runs an immediate delete, outside the tracked changes but inside the
          // transaction.
          await db.Comproxtal.Where(c => c.Compro == (dto.Compro ?? "") && c.Talona == entity.Numero)
            .ExecuteDeleteAsync(cancellationToken);
        }

        // CAE data is touched only for a positive Boca. A new row is created only when a CAE type
        // was given; an existing row keeps its type when TipCae is empty.
        if (dto.Boca > 0)
        {
          ComproxcaesModel caesExistente = await db.Comproxcaes.FirstOrDefaultAsync(c => c.Numero == entity.Numero, cancellationToken);
          if (caesExistente == null)
          {
            if (!string.IsNullOrEmpty(dto.TipCae))
            {
              await db.Comproxcaes.AddAsync(new ComproxcaesModel { Numero = entity.Numero, Boca = dto.Boca, Tipo = dto.TipCae }, cancellationToken);
            }
          }
          else
          {
            caesExistente.Boca = dto.Boca;
            if (!string.IsNullOrEmpty(dto.TipCae))
            {
              caesExistente.Tipo = dto.TipCae;
            }
          }
        }

        // Saves the link and CAE changes; the commit then makes the book, link and CAE rows
        // visible together.
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        // The message depends on whether a new book was requested.
        return ComprobanteOpResultDTO.Ok(dto.Numero == 0 ? "El alta del talonario" : "La modificación del talonario");
      }
      catch (Exception ex)
      {
        MyLogger.logger.Error(ex, "GrabarTalonarioAsync {Numero}", dto.Numero);
        return Fallo(CreateGenericError($"No se pudo grabar el talonario {dto.Nombre}.", ex));
      }
    });
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> EliminarTalonarioAsync(short numero, string compro, CancellationToken cancellationToken = default)
  {
    // Deleting requires its own permission, separate from create and modify.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoElimTalonario))
    {
      return Fallo(SinPermiso(PermisoElimTalonario, "eliminar talonarios"));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    var strategy = db.Database.CreateExecutionStrategy();
    return await strategy.ExecuteAsync(async () =>
    {
      try
      {
        TalonariosModel entity = await db.Talonarios.FirstOrDefaultAsync(x => x.Numero == numero, cancellationToken);
        if (entity == null)
        {
          return Fallo(CreateNotFoundError("No existe el talonario solicitado."));
        }

        // A book that still has non-voided rows for this voucher type in the CAE view cannot be
        // deleted. Here the view column is compared with the book number.
        if (await db.V_Fac_AfipCae.AnyAsync(x => x.Compro == (compro ?? "") && x.Anulado == false && x.Numerotalonario == numero, cancellationToken))
        {
          return Fallo(CreateParameterError("No se puede borrar un talonario que tiene letras pagas"));
        }

        // Se borra primero la tabla hija y al final la fila de $Talonarios.
        await db.Comproxtal.Where(c => c.Compro == compro && c.Talona == numero)
          .ExecuteDeleteAsync(cancellationToken);
        // Both deletes run at once on the database, outside the change tracker, with the link rows
        // going first.
        await db.Talonarios.Where(t => t.Numero == numero)
          .ExecuteDeleteAsync(cancellationToken);

        return ComprobanteOpResultDTO.Ok((string)null);
      }
      catch (Exception ex)
      {
        MyLogger.logger.Error(ex, "EliminarTalonarioAsync {Numero}", numero);
        return Fallo(CreateGenericError($"No se pudo eliminar el talonario {numero}.", ex));
      }
    });
  }

  // -------------------------------------------------------------------------
  // Comportamientos
  // -------------------------------------------------------------------------

  /// <inheritdoc />
  public async Task<ComportamientosDTO> ObtenerComportamientosAsync(string codigo, CancellationToken cancellationToken = default)
  {
    // With no alias, or no voucher with that code, the result is null.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return null;
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    ComprobantesModel entity = await db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == codigo, cancellationToken);
    return entity == null ? null : new ComportamientosDTO { Codigo = entity.Codigo, Descri = entity.Descri, Compor = entity.Compor };
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> GrabarComportamientosAsync(ComportamientosDTO dto, CancellationToken cancellationToken = default)
  {
    // Runs without an execution strategy or explicit transaction; the single save below is the
    // only write.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoModiComprobante))
    {
      return Fallo(SinPermiso(PermisoModiComprobante, "modificar comprobantes"));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    try
    {
      ComprobantesModel entity = await db.Comprobantes.FirstOrDefaultAsync(c => c.Codigo == dto.Codigo, cancellationToken);
      if (entity == null)
      {
        return Fallo(CreateNotFoundError($"No existe el comprobante {dto.Codigo}."));
      }

      string viejo = entity.Compor;
      // Null and "" count as equal, and the comparison is case-sensitive. An unchanged value
      // returns success without saving, invalidating the cache or logging.
      if (string.Equals(viejo ?? "", dto.Compor ?? "", StringComparison.Ordinal))
      {
        return ComprobanteOpResultDTO.Ok((string)null);
      }

      entity.Compor = dto.Compor;
      await db.SaveChangesAsync(cancellationToken);

      // The cached configuration of this alias is invalidated after the save, so later readers see
      // the new behaviour text.
      await _sistemaConfigService.InvalidarConfiguracionAsync(alias);

      // The log entry holds the voucher, the old value and the new value, separated by blank
      // lines.
      string grabado = $"Se modificó el comportamiento del comprobante: {entity.Codigo} - {entity.Descri}\r\n\r\nDatos Anteriores:\r\n{viejo}\r\n\r\nDatos Nuevos:\r\n{dto.Compor}";
      await TryInsertLogAsync(db, PermisoModiComprobante, grabado, dto.Codigo, cancellationToken);

      return ComprobanteOpResultDTO.Ok((string)null);
    }
    catch (Exception ex)
    {
      MyLogger.logger.Error(ex, "GrabarComportamientosAsync {Codigo}", dto.Codigo);
      // TopeCircuito is passed to the error builder along with the message and exception.
      return Fallo(CreateGenericError($"No se pudieron grabar los comportamientos de {dto.Codigo}", ex, TopeCircuito));
    }
  }

  /// <inheritdoc />
  public async Task<List<ComprobantePorComportamientoDTO>> BuscarPorComportamientoAsync(string clave, CancellationToken cancellationToken = default)
  {
    // With no alias, an empty list is returned.
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return new List<ComprobantePorComportamientoDTO>();
    }

    // Empty tokens are dropped and duplicates removed; the rest are searched one by one.
    IEnumerable<string> claves = Comun.SplitComprobEncriptado(clave, false)
      .Where(c => !string.IsNullOrEmpty(c))
      .Distinct();

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

    // Cada token se prueba por separado contra la base y se deduplica por Codigo.
    var encontrados = new Dictionary<string, ComprobantePorComportamientoDTO>(StringComparer.OrdinalIgnoreCase);
    // One database query per token, each a substring match over the behaviour text. A voucher
    // matches if any token appears in it.
    foreach (string c in claves)
    {
      List<ComprobantesModel> lote = await db.Comprobantes.AsNoTracking()
        .Where(x => x.Compor != null && x.Compor.Contains(c))
        .ToListAsync(cancellationToken);

      foreach (ComprobantesModel x in lote)
      {
        // The first token to match a voucher wins. Because the dictionary ignores case, codes that
        // differ only in letter case are merged.
        if (!encontrados.ContainsKey(x.Codigo))
        {
          encontrados[x.Codigo] = new ComprobantePorComportamientoDTO { Codigo = x.Codigo, Descri = x.Descri, Valor = x.Compor };
        }
      }
    }

    // Results are sorted by description, not by code or search order.
    return encontrados.Values.OrderBy(x => x.Descri).ToList();
  }
}
