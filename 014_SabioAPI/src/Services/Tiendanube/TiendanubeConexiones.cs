/*
 * Keeps each tenant's Tiendanube connection and its operating rules in one Parametros row whose
 * Codigo is TNUBE01. The connection is serialized to JSON, encrypted through AgendaOAuth and bound
 * to the tenant alias. The rules are stored as plain JSON. Reads go through per-alias in-memory
 * caches that only the save and delete methods of this class overwrite. After every write,
 * TiendanubeActivas is told whether the tenant should count as active: the rules must say Activa
 * and the row must hold a connection.
 */
using Comunes;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Tiendanube;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SabioAPI.Services.Tiendanube;

/// <summary>Credenciales de una tienda conectada — lo que guarda el trueque OAuth.</summary>
public sealed class TiendanubeConexion
{
    /// <summary>ID numérico de la tienda.</summary>
    public long TiendaId { get; set; }
    /// <summary>Token de acceso, en claro — sólo existe dentro de SabioAPI.</summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>Datos de la tienda — nombre, URL, fecha de conexión.</summary>
    public TiendanubeTiendaDTO Tienda { get; set; } = new();
    public bool Suspendida { get; set; }
    public int UsuarioId { get; set; }
}

/// <summary>
/// Respaldo de las tiendas conectadas: la fila <c>Parametros</c>
/// {C=TNUBE01} de cada tenant.
///  · <c>Memo1</c> — el JSON <see cref="TiendanubeConexion"/> del
///    trueque, cifrado con <see cref="AgendaOAuth"/>.
///  · <c>Memo2</c> — las reglas operativas de <see cref="TiendanubeReglasDTO"/>.
///  · <c>Texto1</c> — nombre · URL de la tienda.
///  · <c>Numer1</c> — el ID de la tienda.
///  · <c>Fecha1</c> — cuándo se conectó.
///  · <c>Boole1</c> — <c>Suspendida</c>, en claro.
/// </summary>
public sealed class TiendanubeConexiones
{
    /// <summary>
    /// The save and delete methods look the row up by this code, so each tenant database gets at
    /// most the first matching row.
    /// </summary>
    public const string Codigo = "TNUBE01";
    /// <summary>
    /// Passed with the alias-based binding to both Cifrar and Descifrar, so both calls must use the
    /// same pair.
    /// </summary>
    const string Uso = "tiendanube";

    readonly ISabioDbContextFactory DbFactory;
    readonly AgendaOAuth OAuth;
    readonly TiendanubeActivas Activas;

    /// <summary>
    /// A cached null is a real answer: a tenant with no connection, or one that could not be
    /// decrypted, does not hit the database again.
    /// </summary>
    readonly ConcurrentDictionary<string, TiendanubeConexion?> _leidas =
        new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, TiendanubeReglasDTO> _reglas =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Web defaults write camelCase names and match property names case-insensitively on read, so
    /// stored JSON keeps that shape.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public TiendanubeConexiones(ISabioDbContextFactory dbFactory, AgendaOAuth oauth, TiendanubeActivas activas)
    {
        DbFactory = dbFactory;
        OAuth = oauth;
        Activas = activas;
    }

    public async Task<TiendanubeConexion?> LeerAsync(string alias, CancellationToken ct = default)
    {
        if (_leidas.TryGetValue(alias, out var leido))
        {
            return leido;
        }

        // The factory opens the database of the tenant named by the alias, so each alias reads its
        // own Parametros table.
        await using SabioDbContext.SabioDbContext db = DbFactory.CreateDbContext(alias);
        var cifrado = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == Codigo)
            .Select(p => p.Memo1)
            .FirstOrDefaultAsync(ct);

        TiendanubeConexion? conexion = null;
        // An empty or whitespace Memo1 means there is no connection, and null is cached without
        // trying to decrypt.
        if (!string.IsNullOrWhiteSpace(cifrado))
        {
            try
            {
                // Si no se puede descifrar, la tienda hay que volver a conectarla;
                // no tumba la request.
                var textoJson = OAuth.Descifrar(cifrado, Uso, Atadura(alias));
                conexion = JsonSerializer.Deserialize<TiendanubeConexion>(textoJson, Json);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
            {
                MyLogger.logger.Warning(
                    "Tiendanube: la conexión de " + alias + " no se pudo leer (¿cambió Settings:Llave?); hay que volver a conectar la tienda.");
            }
        }

        // A failed decrypt or parse also lands here as null. The tenant stays disconnected until
        // GuardarAsync or BorrarAsync replaces the cached entry.
        _leidas[alias] = conexion;
        return conexion;
    }

    public async Task GuardarAsync(string alias, TiendanubeConexion conexion, CancellationToken ct = default)
    {
        await using SabioDbContext.SabioDbContext db = DbFactory.CreateDbContext(alias);
        // The row is loaded tracked, without AsNoTracking, so the changes below are saved by
        // SaveChangesAsync.
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila is null)
        {
            // The company number comes from the first Empresas row. When that table is empty the
            // number falls back to 1.
            var empresa = await db.Empresas.AsNoTracking()
                .Select(e => (short?)e.Numero)
                .FirstOrDefaultAsync(ct);
            fila = new ParametrosModel
            {
                Empres = empresa ?? 1,
                Codigo = Codigo,
                Descri = "Tiendanube: tienda conectada"
            };
            db.Parametros.Add(fila);
        }

        fila.Memo1 = OAuth.Cifrar(JsonSerializer.Serialize(conexion, Json), Uso, Atadura(alias));
        var huella = conexion.Tienda.Nombre + " · " + conexion.Tienda.Url;
        // The summary is cut to 500 characters. For example, a 620-character name and URL is
        // stored as its first 500.
        fila.Texto1 = huella.Length > 500 ? huella[..500] : huella;
        fila.Numer1 = conexion.TiendaId;
        fila.Fecha1 = conexion.Tienda.ConectadaEl;
        fila.Boole1 = conexion.Suspendida;

        await db.SaveChangesAsync(ct);
        _leidas[alias] = conexion;
        // The connection was just saved, so activity depends only on the rules. With no stored
        // rules, the defaults from a new TiendanubeReglasDTO decide.
        Activas.Marcar(alias, (await LeerReglasAsync(alias, ct)).Activa);
    }

    /// <summary>Olvida la tienda de este tenant: se vacían sus columnas, o se borra la fila si no tiene reglas.</summary>
    public async Task BorrarAsync(string alias, CancellationToken ct = default)
    {
        await using SabioDbContext.SabioDbContext db = DbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila is not null)
        {
            // A row that still holds rules is kept and only its connection columns are cleared, so
            // reconnecting later finds the same rules.
            if (string.IsNullOrWhiteSpace(fila.Memo2))
            {
                db.Parametros.Remove(fila);
            }
            else
            {
                fila.Memo1 = fila.Texto1 = null;
                fila.Numer1 = null;
                fila.Boole1 = null;
            }
            await db.SaveChangesAsync(ct);
        }
        // Caching null rather than removing the entry stops the next read from going to the
        // database.
        _leidas[alias] = null;
        Activas.Marcar(alias, false);
    }

    public async Task<TiendanubeReglasDTO> LeerReglasAsync(string alias, CancellationToken ct = default)
    {
        // Cached defaults are returned too, so a tenant without stored rules queries the database
        // only once.
        if (_reglas.TryGetValue(alias, out var leidas)) return leidas;

        await using SabioDbContext.SabioDbContext db = DbFactory.CreateDbContext(alias);
        var json = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == Codigo)
            .Select(p => p.Memo2)
            .FirstOrDefaultAsync(ct);

        TiendanubeReglasDTO? reglas = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Only JsonException is caught here. A JSON null literal deserializes to null and also
            // falls through to the defaults.
            try { reglas = JsonSerializer.Deserialize<TiendanubeReglasDTO>(json, Json); }
            catch (JsonException ex)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: las reglas de {Alias} no se pudieron leer; quedan las de fábrica", alias);
            }
        }

        // Missing or unreadable rules become a fresh TiendanubeReglasDTO, so callers never receive
        // null.
        reglas ??= new TiendanubeReglasDTO();
        _reglas[alias] = reglas;
        return reglas;
    }

    public async Task GuardarReglasAsync(string alias, TiendanubeReglasDTO reglas, CancellationToken ct = default)
    {
        await using SabioDbContext.SabioDbContext db = DbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila is null)
        {
            var empresa = await db.Empresas.AsNoTracking()
                .Select(e => (short?)e.Numero)
                .FirstOrDefaultAsync(ct);
            // Saving rules before any connection creates the row with the same defaults as
            // GuardarAsync, leaving Memo1 empty.
            fila = new ParametrosModel
            {
                Empres = empresa ?? 1,
                Codigo = Codigo,
                Descri = "Tiendanube: tienda conectada"
            };
            db.Parametros.Add(fila);
        }

        fila.Memo2 = JsonSerializer.Serialize(reglas, Json);
        await db.SaveChangesAsync(ct);
        _reglas[alias] = reglas;
        // Rules marked Activa on a row with no encrypted connection still leave the tenant marked
        // inactive.
        Activas.Marcar(alias, reglas.Activa && !string.IsNullOrWhiteSpace(fila.Memo1));
    }

    // Atadura propia del tenant y de la fila para el cifrado del token.
    static string Atadura(string alias) => "tiendanube|" + alias.Trim().ToLowerInvariant() + "|" + Codigo;
}
