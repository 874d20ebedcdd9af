using System;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.GlobalUsings;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Acceso SQL directo a un archivo CLI_* de Firebird para la fábrica de demos.
///
/// La cadena sale de EmpresaConfig, con los datos del servidor donde vive el archivo.
/// </summary>
public sealed class FirebirdCrudo
{
  /// <summary>Prefijo de los archivos que la fábrica toca: CLI_*.</summary>
  public const string Prefijo = "CLI_";

  private readonly string _cadena;

  public FirebirdCrudo(EmpresaConfig servidor, string archivo)
  {
    // Backslashes become slashes so GetFileName finds the bare name on Linux too, where a Windows
    // path like C:\DB\CLI_X.FDB would otherwise be one long name.
    string solo = System.IO.Path.GetFileName(archivo.Replace('\\', '/'));
    // Guard for every method here: any file whose name lacks the CLI_ prefix is refused before a
    // connection string even exists.
    if (!solo.StartsWith(Prefijo, StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException(
        $"La fábrica de demos sólo trabaja sobre archivos {Prefijo}*: se negó a tocar {solo}.");

    Archivo = archivo;
    // Pooling is off so each call really closes its attachment; pooled connections would linger as
    // attachments on the client file.
    _cadena = new FbConnectionStringBuilder
    {
      DataSource = servidor.Server,
      Port = servidor.Port,
      UserID = servidor.User,
      Password = servidor.Pass,
      Database = archivo,
      Charset = "ISO8859_1",
      Pooling = false
    }.ToString();
  }

  /// <summary>El archivo donde se abre la base.</summary>
  public string Archivo { get; }
  /// <summary>
  /// Exposed so callers can open their own connection with the same server, charset and pooling
  /// settings.
  /// </summary>
  public string Cadena => _cadena;

  /// <summary>Ejecuta un bloque de SQL en una transacción: devuelve las filas afectadas.</summary>
  public async Task<int> EjecutarAsync(string sql, CancellationToken ct)
  {
    // Each call opens its own connection and transaction, so no state is shared between calls.
    await using FbConnection cn = new FbConnection(_cadena);
    await cn.OpenAsync(ct);
    await using FbTransaction tx = await cn.BeginTransactionAsync(ct);

    // CommandTimeout 0 means no limit: bulk statements on large client files may run long.
    await using FbCommand cmd = new FbCommand(sql, cn, tx) { CommandTimeout = 0 };
    int n = await cmd.ExecuteNonQueryAsync(ct);

    // If the command throws, the commit is skipped and disposing the transaction discards the
    // work.
    await tx.CommitAsync(ct);
    return n;
  }

  /// <summary>
  /// Cierra las conexiones de otros usuarios sobre este archivo, borrando sus filas de
  /// MON$ATTACHMENTS (menos la propia y las del sistema).
  /// </summary>
  public Task<int> CerrarOtrasConexionesAsync(CancellationToken ct)
    => EjecutarAsync(
      "DELETE FROM MON$ATTACHMENTS " +
      "WHERE MON$ATTACHMENT_ID <> CURRENT_CONNECTION AND MON$SYSTEM_FLAG = 0", ct);

  /// <summary>Igual que EjecutarAsync, pero en vez de lanzar devuelve la primera línea del error (null si salió bien).</summary>
  public async Task<string?> IntentarAsync(string sql, CancellationToken ct)
  {
    // Only FbException is turned into text; cancellation and other errors still propagate.
    try { await EjecutarAsync(sql, ct); return null; }
    catch (FbException ex) { return ex.Message.Split('\n')[0].Trim(); }
  }

  /// <summary>La primera columna de un SELECT, recortada: para listar generadores o tablas sin armar una clase por cada una.</summary>
  public async Task<List<string>> ColumnaAsync(string sql, CancellationToken ct)
  {
    List<string> filas = new List<string>();
    await using FbConnection cn = new FbConnection(_cadena);
    await cn.OpenAsync(ct);
    await using FbTransaction tx = await cn.BeginTransactionAsync(ct);
    await using FbCommand cmd = new FbCommand(sql, cn, tx) { CommandTimeout = 0 };
    await using FbDataReader r = await cmd.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct))
      filas.Add(r.IsDBNull(0) ? "" : (Convert.ToString(r.GetValue(0)) ?? "").Trim());
    return filas;
  }

  /// <summary>Todas las columnas de un SELECT, como texto recortado ("" para los nulos).</summary>
  public async Task<List<string[]>> FilasAsync(string sql, CancellationToken ct)
  {
    List<string[]> filas = new List<string[]>();
    await using FbConnection cn = new FbConnection(_cadena);
    await cn.OpenAsync(ct);
    await using FbTransaction tx = await cn.BeginTransactionAsync(ct);
    await using FbCommand cmd = new FbCommand(sql, cn, tx) { CommandTimeout = 0 };
    await using FbDataReader r = await cmd.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct))
    {
      string[] fila = new string[r.FieldCount];
      for (int i = 0; i < r.FieldCount; i++)
        fila[i] = r.IsDBNull(i) ? "" : (Convert.ToString(r.GetValue(i)) ?? "").Trim();
      filas.Add(fila);
    }
    return filas;
  }

  /// <summary>
  /// Recorre un SELECT y llama a <paramref name="porFila"/> con el lector posicionado en cada fila.
  /// </summary>
  public async Task LeerAsync(string sql, Func<FbDataReader, Task> porFila, CancellationToken ct)
  {
    await using FbConnection cn = new FbConnection(_cadena);
    await cn.OpenAsync(ct);
    await using FbTransaction tx = await cn.BeginTransactionAsync(ct);
    await using FbCommand cmd = new FbCommand(sql, cn, tx) { CommandTimeout = 0 };
    // The callback runs while the reader and transaction are still open; it must finish reading
    // before returning and must not keep the reader.
    await using FbDataReader r = await cmd.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct))
      await porFila(r);
  }

  /// <summary>
  /// Cada fila como un arreglo de objetos sin convertir (null para los nulos).
  /// </summary>
  public async Task<List<object?[]>> ValoresAsync(string sql, CancellationToken ct)
  {
    List<object?[]> filas = new List<object?[]>();
    await LeerAsync(sql, r =>
    {
      object?[] fila = new object?[r.FieldCount];
      for (int i = 0; i < r.FieldCount; i++)
        fila[i] = r.IsDBNull(i) ? null : r.GetValue(i);
      filas.Add(fila);
      return Task.CompletedTask;
    }, ct);
    return filas;
  }

  /// <summary>
  /// Reemplaza en <paramref name="columna"/> todo lo que case con algún texto de
  /// <paramref name="textos"/> por <paramref name="por"/>, sin distinguir mayúsculas.
  /// Devuelve las filas cambiadas.
  /// </summary>
  public async Task<int> ReemplazarAsync(string tabla,
                                         string columna,
                                         IReadOnlyList<string> textos,
                                         string por,
                                         CancellationToken ct)
  {
    // Longer texts go first in the alternation so that a text containing a shorter one is replaced
    // whole; with "ANA" and "ANALIA", "ANALIA" must win.
    var patron = new Regex(string.Join("|", textos.OrderByDescending(t => t.Length).Select(Regex.Escape)),
                           RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // CONTAINING is case-insensitive in Firebird, so the server filter matches the same rows the
    // IgnoreCase regex will change. An empty textos list yields an empty WHERE and the SELECT
    // fails.
    string donde = string.Join(" OR ", textos.Select(t =>
      Id(columna) + " CONTAINING " + Literal(t)));

    await using FbConnection cn = new FbConnection(_cadena);
    await cn.OpenAsync(ct);
    await using FbTransaction tx = await cn.BeginTransactionAsync(ct);

    // All matching rows are read first and updated afterwards, so no UPDATE runs while the reader
    // is still open on the same transaction.
    var filas = new List<(byte[] Key, string Valor)>();
    await using (FbCommand leer = new FbCommand(
      $"SELECT RDB$DB_KEY, {Id(columna)} FROM {Id(tabla)} WHERE {donde}", cn, tx)
      { CommandTimeout = 0 })
    await using (FbDataReader r = await leer.ExecuteReaderAsync(ct))
      while (await r.ReadAsync(ct))
        if (!r.IsDBNull(1))
          filas.Add(((byte[])r.GetValue(0), Convert.ToString(r.GetValue(1)) ?? ""));

    int cambiadas = 0;
    foreach ((byte[] key, string valor) in filas)
    {
      string nuevo = patron.Replace(valor, por);
      // Rows the regex leaves unchanged are not written.
      if (nuevo == valor) continue;

      await using FbCommand upd = new FbCommand(
        $"UPDATE {Id(tabla)} SET {Id(columna)} = @v WHERE RDB$DB_KEY = @k", cn, tx)
      { CommandTimeout = 0 };
      upd.Parameters.AddWithValue("@v", nuevo);
      // RDB$DB_KEY addresses the physical row and stays valid inside this transaction, so tables
      // without a primary key work too.
      upd.Parameters.AddWithValue("@k", key);
      cambiadas += await upd.ExecuteNonQueryAsync(ct);
    }

    await tx.CommitAsync(ct);
    return cambiadas;
  }

  /// <summary>
  /// Un SELECT de un solo número (COUNT, MAX...): 0 si no hay fila o el valor no es un número.
  /// </summary>
  public async Task<long> NumeroAsync(string sql, CancellationToken ct)
  {
    var filas = await ColumnaAsync(sql, ct);
    // A non-numeric first value, such as a decimal with a point, also yields 0.
    return filas.Count > 0 && long.TryParse(filas[0], out long n) ? n : 0;
  }

  /// <summary>
  /// Literal SQL de un texto, con las comillas duplicadas.
  /// </summary>
  public static string Literal(string valor)
    => "'" + (valor ?? "").Replace("'", "''") + "'";

  /// <summary>Nombre entrecomillado para armar las sentencias.</summary>
  public static string Id(string nombre)
    => "\"" + nombre.Replace("\"", "\"\"") + "\"";
}
