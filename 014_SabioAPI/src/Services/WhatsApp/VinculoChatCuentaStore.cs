/*
 * Keeps, for each alias, a map from WhatsApp chat id to account number in memory, backed by a JSON
 * file. The file is loaded once in the constructor and rewritten whole after each change. Every
 * read and write of the nested dictionaries happens under one lock. Alias keys are trimmed and
 * lowercased, and chat ids compare case-insensitively.
 */
using Comunes;
using System.Text.Json;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Recuerda qué conversación de WhatsApp (el id del chat) corresponde a cada
/// cuenta, separado por alias.
///
/// Memoria + archivo JSON en la carpeta pública: si el archivo no se puede leer,
/// se arranca sin vínculos y se vuelven a anotar a medida que llegan mensajes.
/// </summary>
public class VinculoChatCuentaStore : IVinculoChatCuentaStore
{
    private readonly string _filePath;
    /// <summary>
    /// The outer key is the normalized alias and the inner map goes from chat id to account number;
    /// both levels use OrdinalIgnoreCase.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _porAlias;
    private readonly object _lock = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public VinculoChatCuentaStore()
    {
        _filePath = Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-whatsapp-vinculos.json");
        _porAlias = Cargar(_filePath);
    }

    public int? ObtenerCuenta(string alias, string chatId)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            return null;

        lock (_lock)
        {
            // Returns null when either the alias or the chat id is unknown.
            return _porAlias.TryGetValue(Clave(alias), out var porChat) &&
                   porChat.TryGetValue(chatId, out var numint)
                ? numint
                : null;
        }
    }

    public string? ObtenerChatId(string alias, int cuentaNumint)
    {
        lock (_lock)
        {
            // The reverse lookup scans the chats in order and takes the first chat linked to the
            // account. When none match, FirstOrDefault yields a default pair whose Key is null.
            return _porAlias.TryGetValue(Clave(alias), out var porChat)
                ? porChat.FirstOrDefault(v => v.Value == cuentaNumint).Key
                : null;
        }
    }

    public void Vincular(string alias, string chatId, int cuentaNumint)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            return;

        lock (_lock)
        {
            var claveAlias = Clave(alias);

            if (!_porAlias.TryGetValue(claveAlias, out var porChat))
            {
                porChat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _porAlias[claveAlias] = porChat;
            }

            // If the chat is already linked to this account, it returns early so the file is not
            // rewritten.
            if (porChat.TryGetValue(chatId, out var actual) && actual == cuentaNumint)
                return;

            // A chat linked to another account is overwritten. Saving inside the lock keeps file
            // writes in step with the change.
            porChat[chatId] = cuentaNumint;
            Guardar();
        }
    }

    /// <summary>
    /// A null alias becomes the empty key, so " Ventas " and "ventas" share one map.
    /// </summary>
    private static string Clave(string alias) => (alias ?? string.Empty).Trim().ToLowerInvariant();

    private static Dictionary<string, Dictionary<string, int>> Cargar(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

            var json = File.ReadAllText(filePath);
            var datos = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(json);

            // The deserialized dictionaries use the default case-sensitive comparer, so both
            // levels are rebuilt with OrdinalIgnoreCase. If two keys differ only in case, this
            // throws and the catch below leaves the store empty.
            return datos is null
                ? new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Dictionary<string, int>>(
                    datos.Select(a => new KeyValuePair<string, Dictionary<string, int>>(
                        a.Key, new Dictionary<string, int>(a.Value, StringComparer.OrdinalIgnoreCase))),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[CRM-WhatsApp] No se pudo leer {Archivo}, se arranca sin vínculos", filePath);
            return new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Guardar()
    {
        try
        {
            var carpeta = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(carpeta) && !Directory.Exists(carpeta))
                Directory.CreateDirectory(carpeta);

            // Failures are only logged, and the new link stays in memory, so memory and file can
            // differ until the next save succeeds.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_porAlias, JsonOptions));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[CRM-WhatsApp] No se pudo guardar {Archivo}", _filePath);
        }
    }
}
