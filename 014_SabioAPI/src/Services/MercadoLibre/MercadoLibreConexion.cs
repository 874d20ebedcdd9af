using System.Data.Common;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// La cuenta conectada de una empresa: los datos de MLConexion en Parametros. Los datos
/// guardados son necesarios para llamar a la API, renovarla y para saber si se cortó
/// el permiso.
/// </summary>
public sealed class MercadoLibreConexion
{
  public long VendedorId { get; set; }
  public string Acceso { get; set; } = string.Empty;
  public string Renovar { get; set; } = string.Empty;
  public DateTime VenceUtc { get; set; }
  public bool Cortada { get; set; }
  public string? Motivo { get; set; }

  /// <summary>El usuario de Sabio de quien viene la conexión.</summary>
  public int UsuarioId { get; set; }
  public string? UsuarioLogin { get; set; }

  /// <summary>Los datos de la cuenta que se muestran a quien configura.</summary>
  public MercadoLibreCuentaDTO Cuenta { get; set; } = new MercadoLibreCuentaDTO();
}

/// <summary>Cuando no hay cuenta conectada que usar o la cuenta de la empresa está cortada.</summary>
public sealed class MercadoLibreSinConexionException : Exception
{
  public MercadoLibreSinConexionException(string mensaje) : base(mensaje) { }
}

/// <summary>
/// Confirma o descarta los cambios pendientes según la transacción se confirme o se deshaga.
/// </summary>
public sealed class MercadoLibreConfirmacionErp : DbTransactionInterceptor
{
  private readonly MercadoLibreCambiosErp cambios;
  public MercadoLibreConfirmacionErp(MercadoLibreCambiosErp cambios)
  {
    this.cambios = cambios;
  }

  /// <summary>
  /// Both the synchronous and asynchronous events must be overridden, because EF raises only the
  /// one that matches how the transaction was ended.
  /// </summary>
  public override void TransactionCommitted(
    DbTransaction transaction, TransactionEndEventData eventData)
    => cambios.Confirmar();

  public override Task TransactionCommittedAsync(
    DbTransaction transaction, TransactionEndEventData eventData,
    CancellationToken cancellationToken = default)
  {
    cambios.Confirmar();
    return Task.CompletedTask;
  }

  public override void TransactionRolledBack(
    DbTransaction transaction, TransactionEndEventData eventData)
    => cambios.Descartar();

  public override Task TransactionRolledBackAsync(
    DbTransaction transaction, TransactionEndEventData eventData,
    CancellationToken cancellationToken = default)
  {
    cambios.Descartar();
    return Task.CompletedTask;
  }
}

/// <summary>
/// Las cuentas conectadas. La de cada empresa está cifrada en Parametros de su base.
/// El token se renueva solo cuando está por vencerse y el candado por empresa
/// logra que varios procesos no hagan lo mismo a la vez.
/// </summary>
public sealed class MercadoLibreConexiones
{
  private readonly ISabioDbContextFactory dbFactory;
  private readonly AgendaOAuth oauth;
  private readonly MercadoLibreApp app;

  /// <summary>El código en Parametros.</summary>
  public const string Codigo = "MELI01";
  private const string Uso = "mercadolibre";

  public MercadoLibreConexiones(
    ISabioDbContextFactory dbFactory, AgendaOAuth oauth, MercadoLibreApp app)
  {
    this.dbFactory = dbFactory;
    this.oauth = oauth;
    this.app = app;
  }

  /// <summary>Renovar antes de la hora justa, por si el reloj de este servidor va adelantado.</summary>
  private static readonly TimeSpan Margen = TimeSpan.FromMinutes(5);
  private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

  /// <summary>
  /// The cache holds null too, so a company with no connection is not queried again; only
  /// GuardarAsync and BorrarAsync in this instance refresh an entry, and a change written by
  /// another instance or process is not seen here.
  /// </summary>
  private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MercadoLibreConexion?>
    _leidas = new System.Collections.Concurrent.ConcurrentDictionary<string, MercadoLibreConexion?>(
      StringComparer.OrdinalIgnoreCase);
  private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _candados =
    new System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

  /// <summary>Qué hay conectado en esa empresa, null si no hay.</summary>
  public async Task<MercadoLibreConexion?> LeerAsync(string alias, CancellationToken ct = default)
  {
    if (_leidas.TryGetValue(alias, out MercadoLibreConexion? ya))
      return ya;
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    string? guardada = await db.Parametros.AsNoTracking()
      .Where(p => p.Codigo == Codigo).Select(p => p.Memo1).FirstOrDefaultAsync(ct);
    MercadoLibreConexion? conexion = null;
    if (!String.IsNullOrWhiteSpace(guardada))
    {
      try
      {
        conexion = JsonSerializer.Deserialize<MercadoLibreConexion>(
          oauth.Descifrar(guardada, Uso, Atadura(alias)), Json);
      }
      catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
        || ex is JsonException || ex is FormatException)
      {
        MyLogger.logger.Warning("Mercado Libre: la conexión de " + alias
          + " no se pudo leer (¿cambió Settings:Llave o es la copia de otra base?); hay que volver a conectar la cuenta.");
      }
    }
    // No hay cuenta conectada en esta base: no es un error, es el estado normal de
    // cuando la integración se instaló pero todavía no se pasó por el permiso.
    _leidas[alias] = conexion;
    return conexion;
  }

  /// <summary>Guarda o reemplaza lo conectado, tal como lo devuelve el canje del código.</summary>
  public async Task GuardarAsync(string alias, MercadoLibreConexion conexion,
    CancellationToken ct = default)
  {
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
    if (fila == null)
    {
      // The new row takes the first company number found, or 1 when the Empresas table is empty.
      short empresa = (await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct))
        .GetValueOrDefault(1);
      fila = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Mercado Libre: cuenta conectada" };
      db.Parametros.Add(fila);
    }
    // The encryption is bound to the alias, so data copied from another company's database fails
    // to decrypt in LeerAsync instead of being read as this company's account.
    fila.Memo1 = oauth.Cifrar(JsonSerializer.Serialize(conexion, Json), Uso, Atadura(alias));
    string descri = $"{conexion.Cuenta.Nickname} · {conexion.VendedorId}";
    // Truncated to 500 characters, presumably the width of the Texto1 column.
    fila.Texto1 = descri.Length > 500 ? descri.Substring(0, 500) : descri;
    fila.Numer1 = conexion.VendedorId;
    fila.Fecha1 = conexion.Cuenta.ConectadaEl;
    fila.Boole1 = conexion.Cortada;
    await db.SaveChangesAsync(ct);
    _leidas[alias] = conexion;
  }

  /// <summary>Borrar la conexión de la empresa. Sin efecto fuera de este registro.</summary>
  public async Task BorrarAsync(string alias, CancellationToken ct = default)
  {
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
    if (fila != null)
    {
      // La fila del parámetro la comparte con las reglas: si hay reglas se conserva la fila
      // y solo se limpia la conexión.
      if (String.IsNullOrWhiteSpace(fila.Memo2))
        db.Parametros.Remove(fila);
      else
      {
        fila.Memo1 = null;
        fila.Texto1 = null;
        fila.Numer1 = null;
        fila.Boole1 = null;
      }
      await db.SaveChangesAsync(ct);
    }
    // The null is cached even when there was no row, so later reads report no connection without
    // querying the database.
    _leidas[alias] = null;
  }

  /// <summary>El token de acceso de la cuenta, renovándolo si hace falta.</summary>
  public async Task<(string acceso, MercadoLibreConexion conexion)> TokenAsync(string alias,
    CancellationToken ct = default)
  {
    MercadoLibreConexion? conexion = await LeerAsync(alias, ct)
      ?? throw new MercadoLibreSinConexionException("La empresa no tiene una cuenta de Mercado Libre conectada.");
    if (conexion.Cortada)
      throw new MercadoLibreSinConexionException(conexion.Motivo
        ?? "Mercado Libre cortó el permiso: hay que volver a conectar la cuenta.");
    // With a five-minute margin, a token that expires at 12:00 UTC is used only until 11:55; from
    // then on every call goes through the lock and a renewal.
    if (conexion.VenceUtc - Margen > DateTime.UtcNow)
      return (conexion.Acceso, conexion);

    // Renovación: un candado por empresa.
    SemaphoreSlim candado = _candados.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
    await candado.WaitAsync(ct);
    try
    {
      // Otro proceso pudo haber renovado mientras se estaba en esta cola.
      conexion = await LeerAsync(alias, ct)
        ?? throw new MercadoLibreSinConexionException("La empresa no tiene una cuenta de Mercado Libre conectada.");
      if (conexion.Cortada)
        throw new MercadoLibreSinConexionException(conexion.Motivo
          ?? "Mercado Libre cortó el permiso: hay que volver a conectar la cuenta.");
      if (conexion.VenceUtc - Margen > DateTime.UtcNow)
        return (conexion.Acceso, conexion);

      // The renewal answer has three outcomes: new tokens, permission revoked (saved as cut off so
      // later calls fail fast without calling out), or any other failure, which throws without
      // saving anything so the next call retries.
      MercadoLibreCanje canje = await app.RenovarAsync(conexion.Renovar, ct);
      if (canje.Tokens != null)
      {
        conexion.Acceso = canje.Tokens.Acceso;
        conexion.Renovar = canje.Tokens.Renovar;
        conexion.VenceUtc = canje.Tokens.VenceUtc;
        // The rotated refresh token must be saved before returning; if the save fails, the
        // exception leaves the cache holding the old values, while the conexion object itself has
        // already been changed.
        await GuardarAsync(alias, conexion, ct);
        return (conexion.Acceso, conexion);
      }
      if (canje.PermisoCortado)
      {
        conexion.Cortada = true;
        conexion.Motivo = canje.Motivo;
        await GuardarAsync(alias, conexion, ct);
        throw new MercadoLibreSinConexionException(canje.Motivo
          ?? "Mercado Libre cortó el permiso: hay que volver a conectar la cuenta.");
      }
      throw new System.Net.Http.HttpRequestException(
        "Mercado Libre no renovó el permiso: " + canje.Motivo);
    }
    finally
    {
      // Released in finally so a failed renewal or a cancellation does not keep the company locked
      // forever.
      candado.Release();
    }
  }

  /// <summary>La API lista para llamar en nombre de la empresa.</summary>
  public async Task<(MercadoLibreApi api, MercadoLibreConexion conexion)> ApiAsync(string alias,
    CancellationToken ct = default)
  {
    (string acceso, MercadoLibreConexion conexion) = await TokenAsync(alias, ct);
    return (app.Api(acceso), conexion);
  }

  /// <summary>
  /// Marca la conexión como cortada cuando Mercado Libre retiró el permiso, con el motivo.
  /// </summary>
  public async Task MarcarCortadaAsync(string alias, string motivo, CancellationToken ct = default)
  {
    MercadoLibreConexion? conexion = await LeerAsync(alias, ct);
    // Does nothing when there is no connection or it is already cut off, so the first reason
    // recorded is kept.
    if (conexion == null || conexion.Cortada)
      return;
    conexion.Cortada = true;
    conexion.Motivo = motivo;
    await GuardarAsync(alias, conexion, ct);
  }

  /// <summary>
  /// La regla que el cliente escribió, tal como está guardada.
  /// </summary>
  public async Task<string?> LeerReglasAsync(string alias, CancellationToken ct = default)
  {
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    return await db.Parametros.AsNoTracking()
      .Where(p => p.Codigo == Codigo).Select(p => p.Memo2).FirstOrDefaultAsync(ct);
  }

  /// <summary>
  /// Guardar la regla de comisión en la misma fila del parámetro de la conexión (Memo2).
  /// </summary>
  public async Task GuardarReglasAsync(string alias, string reglas, CancellationToken ct = default)
  {
    await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
    ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
    // The same row-creation rule as in GuardarAsync: this row also holds the connection, and Memo1
    // stays empty until an account is connected.
    if (fila == null)
    {
      short empresa = (await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct))
        .GetValueOrDefault(1);
      fila = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Mercado Libre: cuenta conectada" };
      db.Parametros.Add(fila);
    }
    // Only Memo2 is written; the cached connection is left as it is.
    fila.Memo2 = reglas;
    await db.SaveChangesAsync(ct);
  }

  // El cifrado queda atado a la empresa y al código del parámetro.
  private static string Atadura(string alias) => "mercadolibre|" + alias.Trim().ToLowerInvariant() + "|" + MercadoLibreConexiones.Codigo;
}
