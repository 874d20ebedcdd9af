using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using SabioAPI.Services.Agenda;
using SabioAPI.SabioIA.ConfigModels;
using RalbeTia.Sdk.Configuration;

namespace SabioAPI.SabioIA.Services.Empresas;

/// <summary>IA de la empresa: lee lo que esa empresa tocó en "Settings:SabioIA:Empresas" y, lo que no, cae al servidor.</summary>
/// <remarks>
/// Los valores de la empresa son secretos: se guardan cifrados con <c>AgendaOAuth</c> y llevan el
/// prefijo <c>enc:</c>. Un valor sin prefijo se toma tal cual está escrito.
///
/// La concordancia del alias es exacta salvo mayúsculas y espacios de los extremos.
/// </remarks>
public sealed class IaEmpresaConfig
{
   public const string Seccion = "Settings:SabioIA:Empresas";
   public const string CampoClaveAnthropic = "ClaveAnthropic";
   public const string CampoClaveElevenLabs = "ClaveElevenLabs";

   /// <summary>Prefijo de un valor ya cifrado. Sin él es plano.</summary>
   public const string PrefijoCifrado = "enc:";

   /// <summary>Separa el uso de los secretos de agenda en la llave derivada — no la cambies o todo lo guardado dejará de abrirse.</summary>
   private const string UsoCifrado = "ia-empresa";

   /// <summary>Lo que se devuelve en vez de una clave que no se pudo descifrar.</summary>
   public const string ClaveIlegible = "clave-de-la-empresa-ilegible-volver-a-cargarla";

   /// <summary>Respuesta de <see cref="OpenAIApiKeyEnLugarDeLaDelServidor"/> cuando la empresa no tiene clave de OpenAI propia.</summary>
   public const string SinClave = "la-empresa-no-tiene-clave-de-openai-cargar-la-suya";

   private readonly IConfiguration _configuration;
   private readonly AgendaOAuth _cifrado;

   /// <summary>Generación de la configuración que se leyó: si cambia mientras se lee, no se guarda, porque la lectura es de la configuración vieja.</summary>
   private long _generacion;

   /// <summary>La resolución por empresa, una vez hecha: así no se abre una sección por cada consulta.</summary>
   private readonly ConcurrentDictionary<string, Pisado> _leidas = new(StringComparer.OrdinalIgnoreCase);

   /// <summary>Los avisos ya dados, para no repetirlos.</summary>
   private readonly ConcurrentDictionary<string, byte> _avisadas = new(StringComparer.OrdinalIgnoreCase);

   public IaEmpresaConfig(IConfiguration configuration, AgendaOAuth cifrado)
   {
      _configuration = configuration;
      _cifrado = cifrado;

      // Al recargarse la configuración se olvida lo leído y los avisos dados.
      ChangeToken.OnChange(configuration.GetReloadToken, () =>
      {
         // The generation is bumped before clearing, so a read already under way sees a different
         // number and does not store a value taken from the old configuration.
         Interlocked.Increment(ref _generacion);
         _leidas.Clear();
         _avisadas.Clear();
      });
   }

   private static bool EsDelServidor(string? alias) => string.IsNullOrWhiteSpace(alias);

   /// <summary>La llave sk-… de OpenAI: la del servidor sin empresa; con empresa, la suya. "" = este chat no puede abrirse.</summary>
   public string OpenAIApiKey(string? alias)
      => EsDelServidor(alias)
            ? _configuration["Settings:SabioIA:OpenAIApiKey"] ?? string.Empty
            : Leer(alias)?.OpenAIApiKey ?? string.Empty;

   /// <summary>La llave de OpenAI de la empresa, o <see cref="SinClave"/> si no tiene una propia.</summary>
   /// <remarks>Sin empresa resuelta, null.</remarks>
   public string OpenAIApiKeyEnLugarDeLaDelServidor(string? alias)
   {
      if (EsDelServidor(alias)) return null!;
      string? propia = Leer(alias)?.OpenAIApiKey;
      return propia is { Length: > 0 } ? propia : SinClave;
   }

   /// <summary>La llave de la voz de la empresa, descifrada. "" = no hay voz.</summary>
   public string ElevenLabsApiKey(string? alias)
      => string.IsNullOrWhiteSpace(alias) ? string.Empty : Descifrar(alias.Trim(), CampoClaveElevenLabs, _configuration[$"Settings:Empresas:{alias.Trim()}:{CampoClaveElevenLabs}"]);

   /// <summary>La llave sk-ant de Anthropic: la del servidor sin empresa; con empresa, la suya. "" = este chat no puede abrirse.</summary>
   public string AnthropicApiKey(string? alias)
      => EsDelServidor(alias)
            ? _configuration["Settings:SabioIA:Agents:AnthropicApiKey"] ?? string.Empty
            : Leer(alias)?.AnthropicApiKey ?? string.Empty;

   /// <summary>Si la empresa tiene su propia llave de Anthropic.</summary>
   public bool TieneAnthropicPropia(string? alias) => Leer(alias)?.AnthropicApiKey is { Length: > 0 };

   /// <summary>Dónde vive la llave de Anthropic de la empresa, para explicar el motivo; "" si no tiene.</summary>
   /// <remarks>
   /// Nombra la clave guardada sin descifrarla ni devolverla: solo reporta si su valor lleva el prefijo enc:.
   /// </remarks>
   public string OrigenAnthropicApiKey(string? alias)
   {
      if (string.IsNullOrWhiteSpace(alias)) return string.Empty;

      string clave = $"Settings:Empresas:{alias.Trim()}:{CampoClaveAnthropic}";
      if (string.IsNullOrWhiteSpace(_configuration[clave])) return string.Empty;

      // Only the prefix is checked. The key is never decrypted here, so this text can be logged
      // without exposing it.
      string cifrada = _configuration[clave]!.Trim().StartsWith(PrefijoCifrado, StringComparison.Ordinal)
          ? ", cifrada (en el archivo empieza con enc:, no con sk-ant)"
          : string.Empty;
      return $"appsettings.json, en {clave}{cifrada}";
   }

   /// <summary>True sin empresa; con empresa, si tiene alguna llave propia (OpenAI, Anthropic o xAI).</summary>
   public bool TieneIa(string? alias)
   {
      if (EsDelServidor(alias)) return true;

      Pisado? empresa = Leer(alias);
      // The company needs at least one usable key of its own. An unreadable key still counts,
      // because it is not empty.
      return empresa is not null && (empresa.OpenAIApiKey.Length > 0 || empresa.AnthropicApiKey.Length > 0 || empresa.XaiApiKey.Length > 0);
   }

   /// <summary>Las opciones de RalbeTia para este alias; sin empresa, las del servidor tal y como están.</summary>
   /// <remarks>Una copia con las llaves de la empresa y lo que deje en sus Agents encima — lo demás no se toca.</remarks>
   public RalbeTiaOptions Agents(string? alias, RalbeTiaOptions @global)
   {
      // With no company, the server object itself is returned, not a copy, so callers must not
      // modify it.
      if (EsDelServidor(alias)) return @global;

      Pisado? empresa = Leer(alias);
      // Work on a copy, because the shared server options must not pick up one company's keys.
      RalbeTiaOptions copia = @global.Copiar();

      // Las llaves se fijan siempre desde la empresa: si no tiene, quedan vacías.
      copia.OpenAIApiKey = empresa?.OpenAIApiKey ?? string.Empty;
      copia.AnthropicApiKey = empresa?.AnthropicApiKey ?? string.Empty;
      copia.XaiApiKey = empresa?.XaiApiKey ?? string.Empty;

      // With no company entry the keys stay empty, so this chat cannot use the server's keys as a
      // fallback.
      if (empresa is null) return copia;

      // An empty model or a MaxTokens of zero or less means the server value is kept. For example,
      // MaxTokens 0 leaves the server budget, and 4000 replaces it.
      if (empresa.ModeloAgente.Length > 0) copia.Modelos.Agente = empresa.ModeloAgente;
      if (empresa.ModeloAuxiliar.Length > 0) copia.Modelos.Auxiliar = empresa.ModeloAuxiliar;
      if (empresa.MaxTokens > 0) copia.Presupuestos.MaxTokens = empresa.MaxTokens;
      return copia;
   }

   /// <summary>Cifra una clave para guardarla: "enc:" + el cifrado ligado al campo y la empresa.</summary>
   public string Cifrar(string? alias, string campo, string clave)
      => PrefijoCifrado + _cifrado.Cifrar(clave, UsoCifrado, Fila(alias, campo));

   /// <summary>
   /// Cifra las llaves de OpenAI y xAI de cada empresa que llegaron planas; las ya cifradas y las vacías quedan como están.
   /// </summary>
   public void CifrarClaves(SabioIASettings settings)
   {
      // A null Empresas map is treated as empty. The loop changes the settings objects in place.
      foreach (var (alias, empresa) in settings.Empresas ?? [])
      {
         empresa.OpenAIApiKey = CifrarSiHace(alias, nameof(empresa.OpenAIApiKey), empresa.OpenAIApiKey);
         (empresa.Agents ??= new()).XaiApiKey = CifrarSiHace(alias, $"Agents:{nameof(RalbeTiaOptions.XaiApiKey)}", empresa.Agents.XaiApiKey);
      }
   }

   private string CifrarSiHace(string alias, string campo, string? clave)
   {
      string limpia = (clave ?? string.Empty).Trim();
      // A value that already starts with "enc:" is left alone, so running this twice never
      // encrypts a key twice. Whitespace is trimmed even when nothing is encrypted.
      if (limpia.Length == 0 || limpia.StartsWith(PrefijoCifrado, StringComparison.Ordinal)) return limpia;

      return Cifrar(alias, campo, limpia);
   }

   /// <summary>Descifra una clave leída; "" si no hay nada. Un valor sin prefijo vuelve tal cual. Si un valor cifrado no se puede abrir (Settings:Llave cambió, o se cifró a mano) NO vuelve crudo: manda <see cref="ClaveIlegible"/>.</summary>
   public string Descifrar(string? alias, string campo, string? guardada)
   {
      string valor = (guardada ?? string.Empty).Trim();
      // A value without the prefix is returned as it is. It is never run through decryption.
      if (!valor.StartsWith(PrefijoCifrado, StringComparison.Ordinal)) return valor;

      // The associated data is built from the alias and the field. A value encrypted under another
      // company or field fails here, which prevents moving a key from one to another.
      try { return _cifrado.Descifrar(valor[PrefijoCifrado.Length..], UsoCifrado, Fila(alias, campo)); }
      catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
      {
         // La IA de la empresa queda sin esta clave hasta que se vuelva a cargar; se avisa una vez.
         if (_avisadas.TryAdd($"{alias}|{campo}", 0))
            MyLogger.logger.Warning("SabioIA: la clave {Campo} de la empresa {Alias} no se puede descifrar (¿cambió Settings:Llave?): su IA va a fallar hasta que se vuelva a cargar.", campo, alias);
         // The marker text is not empty, so callers that check for a key treat this company as
         // having one. The provider then rejects it.
         return ClaveIlegible;
      }
   }

   /// <summary>
   /// Lo que la empresa puso de sí misma; null si no tocó nada.
   ///
   /// Se lee de la Configuration y se GUARDA la resolución. Si la configuración se recargó durante la
   /// lectura, el resultado no se guarda.
   /// </summary>
   private Pisado? Leer(string? alias)
   {
      if (string.IsNullOrWhiteSpace(alias)) return null;

      string clave = alias.Trim();
      // The cache also holds null results, so a company without settings is not read from
      // configuration again.
      if (_leidas.TryGetValue(clave, out Pisado? cacheada)) return cacheada;

      // Read the generation before reading configuration. If a reload happens in between, the
      // numbers differ and the result is returned without being cached.
      long version = Interlocked.Read(in _generacion);
      Pisado? pisado = LeerDeConfiguracion(clave);
      // TryAdd keeps the first stored value if two threads resolve the same alias at once.
      if (Interlocked.Read(in _generacion) == version) _leidas.TryAdd(clave, pisado);
      return pisado;
   }

   private Pisado? LeerDeConfiguracion(string clave)
   {
      IConfigurationSection empresa = _configuration.GetSection($"{Seccion}:{clave}");
      string? claveAnthropicLegada = _configuration[$"Settings:Empresas:{clave}:ClaveAnthropic"];
      // A company counts as present if it has its own section or only an Anthropic key stored
      // elsewhere. With neither, the result is null.
      if (!empresa.Exists() && string.IsNullOrWhiteSpace(claveAnthropicLegada)) return null;

      // Each field name passed here must match the one used when encrypting. If it does not,
      // decryption fails and returns the unreadable-key marker.
      return new Pisado(
          Descifrar(clave, nameof(Pisado.OpenAIApiKey), empresa["OpenAIApiKey"]),
          Descifrar(clave, $"Agents:{nameof(Pisado.AnthropicApiKey)}", claveAnthropicLegada),
          Descifrar(clave, $"Agents:{nameof(Pisado.XaiApiKey)}", empresa["Agents:XaiApiKey"]),
          (empresa["Agents:Modelos:Agente"] ?? string.Empty).Trim(),
          (empresa["Agents:Modelos:Auxiliar"] ?? string.Empty).Trim(),
          int.TryParse(empresa["Agents:Presupuestos:MaxTokens"], out var tokens) ? tokens : 0);
   }

   /// <summary>Lo que la empresa pisa, ya resuelto. Las llaves llegan YA DESCIFRADAS.</summary>
   private sealed record Pisado(string OpenAIApiKey, string AnthropicApiKey, string XaiApiKey, string ModeloAgente, string ModeloAuxiliar, int MaxTokens)
   {
      /// <summary>True si la empresa no pisa nada: ninguna llave, ningún modelo ni presupuesto.</summary>
      public bool SinAgents => OpenAIApiKey.Length == 0 && AnthropicApiKey.Length == 0 && XaiApiKey.Length == 0 &&
                               ModeloAgente.Length == 0 && ModeloAuxiliar.Length == 0 && MaxTokens <= 0;
   }

   /// <summary>El dato asociado al cifrado: alias en minúsculas y campo.</summary>
   private static string Fila(string? alias, string campo) => $"{alias!.Trim().ToLowerInvariant()}|{campo}";
}
