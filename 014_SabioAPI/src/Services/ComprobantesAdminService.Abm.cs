/*
 * Manages the types of comprobante stored in COMPROBANTES for the caller's tenant: reading,
 * creating, modifying, deleting, copying and listing them, plus the user's permission flags.
 * Writes follow a fixed order: alias from the JWT, then the permission check, then validation, and
 * only then a tenant context, the change, the save, configuration invalidation and a use-case log
 * entry. Write failures are returned through Fallo as a ComprobanteOpResultDTO rather than thrown.
 * Exceptions during the database work are logged and turned into a generic error.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using SabioAPI.RalbeTia.Tools;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
  /// <summary>
  /// Each method creates its own tenant context from this factory and disposes it when it returns.
  /// </summary>
  private readonly ISabioDbContextFactory _sabioDbContextFactory;
  private readonly IHttpContextAccessor _contextAccessor;
  /// <summary>
  /// Used for permission checks, the supervisor flag and invalidating the tenant's configuration
  /// after a write.
  /// </summary>
  private readonly ISistemaConfigService _sistemaConfigService;
  private readonly IUseCaseEventLogService _useCaseEventLog;
  private readonly IPkSequenceService _generadores;

  /// <summary>Largo máximo del circuito de aprobación (el mismo tope que el circuito comprobantes↔IA).</summary>
  private const int TopeCircuito = ComprobantesIaLimites.TopeCircuito;

  /// <summary>Días hasta el vencimiento con que un CAE cuenta como "por vencer" (15, como dice ListarTalonariosAsync).</summary>
  private const int DiasPorVencerCae = 15;

  // Casos de uso de la configuración de comprobantes: ningún archivo da su código; siguen el esquema de los
  // demás servicios (ALTA/MODI/ELIM + entidad, 10 letras: ALTAPLANCU, MODIASIENT, ELIMCAJAS).
  private const string PermisoAltaComprobante = "ALTACOMPRO";
  private const string PermisoModiComprobante = "MODICOMPRO";
  private const string PermisoElimComprobante = "ELIMCOMPRO";
  private const string PermisoAltaTalonario = "ALTATALONA";
  private const string PermisoModiTalonario = "MODITALONA";
  private const string PermisoElimTalonario = "ELIMTALONA";
  private const string PermisoModiAutoasiento = "MODIAUTOAS";
  private const string PermisoModiParametros = "MODIPARAME";

  /// <summary>Parámetro del circuito de comprobantes (REGLACOMPR, el que leen los demás servicios).</summary>
  private const string CircuitoCodigo = SabioAPI.Configuration.ParametrosCodigos.REGLAS_COMPROBANTES;

  /// <summary>Parámetro del certificado de ARCA (CAECERT: Memo1 en base64, como lo leen los servicios Afip).</summary>
  private const string CaeCertCodigo = "CAECERT";

  /// <summary>Tamaño máximo del PFX (2 MB, como dice el mensaje de SubirCaeCertAsync).</summary>
  private const int CaeCertMaxBytes = 2 * 1024 * 1024;

  /// <summary>Clave con que se regraba el PFX: vacía, la que usan los servicios Afip al abrir CAECERT.</summary>
  private const string CaeCertPasswordDefault = "";

  public ComprobantesAdminService(
    ISabioDbContextFactory sabioDbContextFactory,
    IHttpContextAccessor contextAccessor,
    ISistemaConfigService sistemaConfigService,
    IUseCaseEventLogService useCaseEventLog,
    IPkSequenceService generadores)
  {
    _sabioDbContextFactory = sabioDbContextFactory;
    _contextAccessor = contextAccessor;
    _sistemaConfigService = sistemaConfigService;
    _useCaseEventLog = useCaseEventLog;
    _generadores = generadores;
  }

  /// <summary>Alias de la empresa (claim "Alias", en minúsculas); null sin usuario o sin claim.</summary>
  private string? TryGetAliasFromJwt()
    => _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

  /// <summary>Número de usuario (claim "UserId"); 0 si falta o no es numérico.</summary>
  private short TryGetUsuarioFromJwt()
    => short.TryParse(_contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out short u) ? u : (short)0;
  // -------------------------------------------------------------------------
  // ABM de tipos de comprobante
  // -------------------------------------------------------------------------

  /// <inheritdoc />
  public async Task<ComprobanteTipoDTO?> ObtenerAsync(string codigo, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return null;
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    // The code is matched exactly as given, with no trimming or upper-casing, whereas the save
    // path stores codes trimmed and upper-cased. A lookup of "fa" therefore does not find "FA".
    ComprobantesModel c = await db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == codigo, cancellationToken);
    if (c == null)
    {
      return null;
    }

    // This copy mirrors VolcarCabecera field for field, so a new column has to be added to both.
    return new ComprobanteTipoDTO
    {
      Codigo = c.Codigo, Descri = c.Descri, Signo = c.Signo, Tipo = c.Tipo, Afesal = c.Afesal, Afestk = c.Afestk,
      Etique = c.Etique, Titulo = c.Titulo, Captio = c.Captio, Label = c.Label, Libiva = c.Libiva, Deducc = c.Deducc,
      Sigstk = c.Sigstk, Tipcue = c.Tipcue, Detall = c.Detall, Aplica = c.Aplica, Forpag = c.Forpag, Compor = c.Compor,
      Obser1 = c.Obser1, Obser2 = c.Obser2, Obser3 = c.Obser3, Percep = c.Percep, Retenc = c.Retenc, Tipnum = c.Tipnum,
      Letra = c.Letra, Contra = c.Contra, Tabla = c.Tabla, Estilo = c.Estilo, Cprstk = c.Cprstk, Sigcpr = c.Sigcpr,
      Presup = c.Presup, Aferea = c.Aferea, Sigrea = c.Sigrea, Descpr = c.Descpr
    };
  }

  /// <inheritdoc />
  public Task<ComprobanteOpResultDTO> CrearAsync(ComprobanteTipoDTO dto, CancellationToken cancellationToken = default)
    => GrabarCabeceraAsync(dto, true, cancellationToken);

  /// <inheritdoc />
  public Task<ComprobanteOpResultDTO> ModificarAsync(ComprobanteTipoDTO dto, CancellationToken cancellationToken = default)
    => GrabarCabeceraAsync(dto, false, cancellationToken);

  /// <summary>Alta (<paramref name="alta"/>) o modificación de la cabecera en COMPROBANTES.</summary>
  private async Task<ComprobanteOpResultDTO> GrabarCabeceraAsync(ComprobanteTipoDTO dto, bool alta, CancellationToken cancellationToken)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    // The same permission code is checked here and recorded in the log entry.
    string permiso = alta ? PermisoAltaComprobante : PermisoModiComprobante;
    if (!await _sistemaConfigService.TienePermisoAsync(alias, permiso))
    {
      return Fallo(SinPermiso(permiso, alta ? "dar de alta comprobantes" : "modificar comprobantes"));
    }

    // The code is normalized once and then used for validation, lookup and storage, so " fa " is
    // saved as "FA".
    string codigo = (dto.Codigo ?? "").Trim().ToUpperInvariant();
    // A non-null message from ValidarDatosCabecera stops the save before any context is opened.
    string? invalido = ValidarDatosCabecera(dto, codigo);
    if (invalido != null)
    {
      return Fallo(CreateParameterError(invalido));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    try
    {
      ComprobantesModel entity = await db.Comprobantes.FirstOrDefaultAsync(c => c.Codigo == codigo, cancellationToken);
      string? aviso = null;
      if (alta)
      {
        // A create on an existing code returns a parameter error and adds nothing.
        if (entity != null)
        {
          return Fallo(CreateParameterError($"Ya existe el comprobante {codigo}."));
        }

        // The new row is tracked and filled before CreateIfMissingAsync runs. Any notice that call
        // returns is passed on in the Ok result.
        entity = new ComprobantesModel { Codigo = codigo };
        db.Comprobantes.Add(entity);
        VolcarCabecera(entity, dto, codigo);
        aviso = await CreateIfMissingAsync(entity, db, cancellationToken);
      }
      else
      {
        if (entity == null)
        {
          return Fallo(CreateNotFoundError($"No existe el comprobante {codigo}."));
        }

        // The previous Tabla is captured before VolcarCabecera overwrites it, so
        // RenombrarUsecaseAsync can compare the old value with the new one.
        string tablaAnterior = entity.Tabla;
        VolcarCabecera(entity, dto, codigo);
        aviso = await RenombrarUsecaseAsync(db, tablaAnterior, entity, cancellationToken);
      }

      // One SaveChanges commits the header together with whatever the helper calls changed on the
      // same context.
      await db.SaveChangesAsync(cancellationToken);
      // Invalidation and the log entry run only after the save has succeeded.
      await _sistemaConfigService.InvalidarConfiguracionAsync(alias);
      await TryInsertLogAsync(db, permiso, $"{(alta ? "Alta" : "Modificación")} del comprobante: {entity.Codigo} - {entity.Descri}", codigo, cancellationToken);

      return ComprobanteOpResultDTO.Ok(aviso);
    }
    catch (Exception ex)
    {
      // Any exception from the lookup, the helpers, the save, the invalidation or the log is
      // logged with the code and returned as a generic error.
      MyLogger.logger.Error(ex, "GrabarCabeceraAsync {Codigo}", codigo);
      return Fallo(CreateGenericError($"No se pudo grabar el comprobante {codigo}.", ex));
    }
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      return Fallo(CreateUnauthorizedError());
    }

    if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoElimComprobante))
    {
      return Fallo(SinPermiso(PermisoElimComprobante, "eliminar comprobantes"));
    }

    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
    try
    {
      // As in ObtenerAsync, the code is matched exactly as received.
      ComprobantesModel entity = await db.Comprobantes.FirstOrDefaultAsync(c => c.Codigo == codigo, cancellationToken);
      if (entity == null)
      {
        return Fallo(CreateNotFoundError($"No existe el comprobante {codigo}."));
      }

      // Deletion is refused when ContarMovimientosAsync finds at least one movement for this code
      // in the type's table.
      if (await TieneMovimientosAsync(db, entity.Tabla, codigo, cancellationToken))
      {
        return Fallo(CreateParameterError($"El comprobante {codigo} tiene movimientos y no se puede borrar."));
      }

      db.Comprobantes.Remove(entity);
      await db.SaveChangesAsync(cancellationToken);
      await _sistemaConfigService.InvalidarConfiguracionAsync(alias);
      // The removed entity is still in memory, so its code and description can be used in the log
      // text.
      await TryInsertLogAsync(db, PermisoElimComprobante, $"Baja del comprobante: {entity.Codigo} - {entity.Descri}", codigo, cancellationToken);

      // The cast picks the string overload of Ok, and the result carries no notice.
      return ComprobanteOpResultDTO.Ok((string)null);
    }
    catch (Exception ex)
    {
      MyLogger.logger.Error(ex, "EliminarAsync {Codigo}", codigo);
      return Fallo(CreateGenericError($"No se pudo eliminar el comprobante {codigo}.", ex));
    }
  }

  /// <inheritdoc />
  public async Task<ComprobanteOpResultDTO> CopiarAsync(ComprobanteTipoCopiarDTO dto, CancellationToken cancellationToken = default)
  {
    // Reading the source checks no permission, and without an alias it reports "no existe" rather
    // than an unauthorized error. The create permission is checked later, in CrearAsync.
    ComprobanteTipoDTO origen = await ObtenerAsync(dto.CodigoOrigen, cancellationToken);
    if (origen == null)
    {
      return Fallo(CreateNotFoundError($"No existe el comprobante {dto.CodigoOrigen}."));
    }

    // La copia lleva la cabecera entera, comportamientos (Compor) incluidos.
    origen.Codigo = dto.CodigoNuevo;
    // The new code goes through the full create path: it is normalized and validated, and it fails
    // if that code already exists.
    return await CrearAsync(origen, cancellationToken);
  }

  /// <inheritdoc />
  public async Task<ComprobantePermisosDTO> ObtenerPermisosAsync(CancellationToken cancellationToken = default)
  {
    string alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias))
    {
      // Without an alias, the DTO is returned with its default values.
      return new ComprobantePermisosDTO();
    }

    // All permissions are checked in one call. The local function treats a missing code as not
    // granted.
    Dictionary<string, bool> p = await _sistemaConfigService.CheckPermisosAsync(alias,
      [PermisoAltaComprobante, PermisoElimComprobante, PermisoModiParametros, PermisoModiComprobante,
       PermisoAltaTalonario, PermisoModiTalonario, PermisoElimTalonario, PermisoModiAutoasiento]);
    bool Tiene(string codigo) => p.TryGetValue(codigo, out bool v) && v;

    return new ComprobantePermisosDTO
    {
      AltaComprobante = Tiene(PermisoAltaComprobante),
      ElimComprobante = Tiene(PermisoElimComprobante),
      ModiParametros = Tiene(PermisoModiParametros),
      ModiComprobante = Tiene(PermisoModiComprobante),
      AltaTalonario = Tiene(PermisoAltaTalonario),
      ModiTalonario = Tiene(PermisoModiTalonario),
      ElimTalonario = Tiene(PermisoElimTalonario),
      ModiAutoasiento = Tiene(PermisoModiAutoasiento),
      EsSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias)
    };
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarTiposComAsync(CancellationToken cancellationToken = default)
  {
    // Codes are the type numbers as strings, ordered by number.
    return ListComboAsync(db => db.Tipocom.AsNoTracking()
      .OrderBy(t => t.Numero)
      .Select(t => new ComboItemDTO { Codigo = t.Numero.ToString(), Nombre = t.Nombre }), cancellationToken);
  }

  /// <summary>Grilla de comprobantes (filas de COMPROBANTES con el nombre de su tipo), filtrada por código o descripción.</summary>
  public async Task<List<ComprobanteTipoListDTO>> ListarAsync(string? search, CancellationToken cancellationToken = default)
  {
    var alias = TryGetAliasFromJwt();
    if (string.IsNullOrEmpty(alias)) return new();
    await using var db = _sabioDbContextFactory.CreateDbContext(alias);
    // Type names are loaded into a dictionary and matched in memory. A comprobante whose type is
    // not found gets an empty TipoNombre.
    var tipos = await db.Tipocom.AsNoTracking().ToDictionaryAsync(t => t.Numero, t => t.Nombre, cancellationToken);
    var query = db.Comprobantes.AsNoTracking().AsQueryable();
    if (!string.IsNullOrWhiteSpace(search))
    {
      // The search is a case-insensitive substring match on code or description, so "fac" finds
      // "FACTURA A".
      var s = search.Trim().ToLower();
      query = query.Where(c => c.Codigo.ToLower().Contains(s) || c.Descri.ToLower().Contains(s));
    }
    var filas = await query.OrderBy(c => c.Codigo).ToListAsync(cancellationToken);
    return filas.Select(c => new ComprobanteTipoListDTO
    {
      Codigo = c.Codigo, Descri = c.Descri, Tipo = c.Tipo, Tabla = c.Tabla, Etique = c.Etique,
      TipoNombre = tipos.TryGetValue(c.Tipo, out var n) ? n : string.Empty
    }).ToList();
  }

  /// <inheritdoc />
  public Task<List<ComboItemDTO>> ListarTiposCuentaAsync(CancellationToken cancellationToken = default)
  {
    // Same combo shape as ListarTiposComAsync, built from the account types.
    return ListComboAsync(db => db.Tipocuenta.AsNoTracking()
      .OrderBy(t => t.Numero)
      .Select(t => new ComboItemDTO { Codigo = t.Numero.ToString(), Nombre = t.Nombre }), cancellationToken);
  }

  /// <summary>
  /// Blocks a deletion as soon as the count is above zero.
  /// </summary>
  private static async Task<bool> TieneMovimientosAsync(SabioDbContext.SabioDbContext db, string? tabla, string codigo, CancellationToken cancellationToken)
    => await ContarMovimientosAsync(db, tabla, codigo, cancellationToken) > 0;

  /// <summary>Suma un hallazgo de la validación transversal.</summary>
  private static void Anadir(List<ComprobanteValidacionDTO> resultados, ComprobanteValidacionNivel nivel, string titulo, string detalle, string ambito)
    => resultados.Add(new ComprobanteValidacionDTO { Nivel = nivel, Titulo = titulo, Detalle = detalle, Ambito = ambito });

  /// <summary>Hallazgo bloqueante de las reglas de comportamientos.</summary>
  private static ComprobanteValidacionDTO Error(string titulo, string detalle)
    => new() { Nivel = ComprobanteValidacionNivel.Error, Titulo = titulo, Detalle = detalle, Ambito = "Comportamientos" };

  /// <summary>Un comportamiento está prendido salvo que su valor diga lo contrario (vacío, NO, N, 0, FALSE).</summary>
  private static bool EstaPrendida(string valor)
    => (valor ?? "").Trim().ToUpperInvariant() is not ("" or "NO" or "N" or "0" or "FALSE");

  /// <summary>La boca tiene tipo de CAE (parámetro GENCAE) cargado.</summary>
  private static bool TieneTipoCaeConfigurado(IReadOnlyDictionary<short, string> tiposCae, short boca)
    => tiposCae.TryGetValue(boca, out string? tipo) && !string.IsNullOrWhiteSpace(tipo);

  /// <summary>Copia la cabecera del DTO sobre la fila de COMPROBANTES.</summary>
  private static void VolcarCabecera(ComprobantesModel c, ComprobanteTipoDTO d, string codigo)
  {
    // The normalized code overwrites Codigo rather than d.Codigo, so the stored key always matches
    // the one used for the lookup.
    c.Codigo = codigo; c.Descri = d.Descri; c.Signo = d.Signo; c.Tipo = d.Tipo; c.Afesal = d.Afesal; c.Afestk = d.Afestk;
    c.Etique = d.Etique; c.Titulo = d.Titulo; c.Captio = d.Captio; c.Label = d.Label; c.Libiva = d.Libiva; c.Deducc = d.Deducc;
    c.Sigstk = d.Sigstk; c.Tipcue = d.Tipcue; c.Detall = d.Detall; c.Aplica = d.Aplica; c.Forpag = d.Forpag; c.Compor = d.Compor;
    c.Obser1 = d.Obser1; c.Obser2 = d.Obser2; c.Obser3 = d.Obser3; c.Percep = d.Percep; c.Retenc = d.Retenc; c.Tipnum = d.Tipnum;
    c.Letra = d.Letra; c.Contra = d.Contra; c.Tabla = d.Tabla; c.Estilo = d.Estilo; c.Cprstk = d.Cprstk; c.Sigcpr = d.Sigcpr;
    c.Presup = d.Presup; c.Aferea = d.Aferea; c.Sigrea = d.Sigrea; c.Descpr = d.Descpr;
  }
}
