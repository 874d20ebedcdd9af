/*
 * Lets an agent change one server's configuration, either this server's own or a client's reached
 * through `_central`. Each call does exactly one thing: test changes, write changes, register a
 * company, or undo a version. `ExecuteAsync` checks the arguments, resolves the target server and
 * reads the change list. Testing then goes straight to the server. Every other mode is refused in
 * background jobs and needs either autonomous mode or a confirmation tied to the exact request.
 * All four paths send a `PedidoRemotoDTO` through `PedirAsync` and turn the returned
 * `ConfiguracionGrabadoDTO` into result text plus a data dictionary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Configuration;
using QuataTia.DTOs.Configuration;
using static SabioAPI.RalbeTia.Tools.ServidoresSelrovik;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Cambia la Configuración de un servidor. Puede ser el propio, o el de un cliente por el canal de la
/// <i>central</i>; ese cliente no necesita tener a Selrovik. Hace una cosa por llamada: probar o grabar
/// cambios, dar de alta una empresa o deshacer una versión. Los cambios se prueban en ese servidor y, si
/// uno no pasa, <i>no se graba ninguno</i>. Lo grabado muestra lo que cambió y deja <i>el número con que
/// se deshace</i>. Grabar, deshacer o dar de alta pide la confirmación del usuario, salvo en modo autónomo.
/// </summary>
public sealed class ServidorConfigurarTool : IAgentTool
{
   /// <summary>
   /// Set once in the constructor and only handed to the shared helpers (`PedirAsync`,
   /// `VersionAsync`, `Elegir`), never used directly here.
   /// </summary>
   private ConfiguracionServidorService _local;
   private ConfiguracionRemotaCentral _central;
   /// <summary>
   /// Only used to ask the user for confirmation before a write, alta or undo.
   /// </summary>
   private IEleccionPendiente _elecciones;

   /// <summary>
   /// Serves both as the descriptor name and as the prefix of the confirmation key built in
   /// `ExecuteAsync`.
   /// </summary>
   public const string ToolName = "servidor_configurar";

   public ServidorConfigurarTool(ConfiguracionServidorService local, ConfiguracionRemotaCentral central, IEleccionPendiente elecciones)
   {
      _local = local;
      _central = central;
      _elecciones = elecciones;
   }

   /// <summary>
   /// Only `servidor` is required by the schema, so the rule of one mode per call is enforced in
   /// `ExecuteAsync`, not here. Results are capped at 8000 characters and calls at 150 seconds.
   /// </summary>
   public ToolDescriptor Descriptor { get; } = new()
   {
      Name = ToolName,
      Description =
         """
         Cambia la Configuración del servidor de este servidor o del de un cliente (por el canal de la central; no hace
         falta que ese cliente tenga a Selrovik). Una de tres cosas por llamada:
         - `cambios`: lista de {"clave": ruta exacta del dato (de servidor_ver), "valor": el nuevo} o
           {"clave": …, "borrar": true}. Los sí/no van como true/false y los números con punto. Se prueban todos (el
           tipo de cada dato y, una clave de Anthropic, contra Anthropic) y se graban juntos en una versión, o ninguno.
           Con `probar: true` sólo se prueban, sin grabar ni pedir confirmación.
         - `alta_empresa`: el alias de una empresa nueva (letras, números, guion o guion bajo). Nace con los valores de
           fábrica: después cargale la conexión a su base y sus funciones con `cambios`.
         - `deshacer`: el número de una versión del historial; vuelve sus datos a como estaban, en una versión nueva.
         Lo grabado rige al instante, sin reiniciar ese servidor. Cada cambio lleva una confirmación del usuario: si no
         la hay, te digo cómo pedírsela con una tarjeta. No repitas en el texto el valor de un secreto.
         Sacar una empresa de un servidor y cambiarle la dirección de su API no se hacen desde acá: van en la pantalla.
         """,
      ParametersSchema = new JsonObject
      {
         ["type"] = "object",
         ["properties"] = new JsonObject
         {
            ["servidor"] = Texto("En qué servidor: su código, el alias de una empresa suya, parte de su nombre o dirección, o `central` para éste. Obligatorio."),
            ["cambios"] = new JsonObject
            {
               ["type"] = "array",
               ["description"] = "Los datos a cambiar.",
               ["items"] = new JsonObject
               {
                  ["type"] = "object",
                  ["properties"] = new JsonObject
                  {
                     ["clave"] = Texto("La ruta completa del dato (Settings:Empresas:acme:Funciones:Planner)."),
                     ["valor"] = Texto("El valor nuevo, como texto (true/false, números con punto). Vacío deja el dato vacío."),
                     ["borrar"] = new JsonObject { ["type"] = "boolean", ["description"] = "true: borra el dato." }
                  },
                  ["required"] = new JsonArray("clave")
               }
            },
            ["probar"] = new JsonObject { ["type"] = "boolean", ["description"] = "Con `cambios`: true sólo los prueba, no graba." },
            ["alta_empresa"] = Texto("Alias de la empresa a dar de alta en ese servidor."),
            ["deshacer"] = new JsonObject { ["type"] = "integer", ["description"] = "Versión del historial a deshacer." }
         },
         ["required"] = new JsonArray("servidor")
      },
      Category = ToolCategory.External,
      RequiredCapability = "agent.servidores",
      Grupo = GruposDeTools.Servidores,
      Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 150)
   };

   /// <summary>
   /// Builds the progress label with priority alta, then deshacer, then probar, then write. For
   /// example, a call with both `alta_empresa` and `deshacer` is labelled as an alta, even though
   /// `ExecuteAsync` will reject it.
   /// </summary>
   public string DescribeCall(JsonElement arguments)
   {
      // A missing or empty `servidor` reads as "el servidor" in the label.
      string servidor = ToolArguments.GetString(arguments, "servidor") is { Length: > 0 } s ? s : "el servidor";
      string? @alias = ToolArguments.GetString(arguments, "alta_empresa");
      if (!string.IsNullOrEmpty(@alias)) return $"Dando de alta {@alias} en {servidor}";
      if (ToolArguments.GetInt(arguments, "deshacer") is int v) return $"Deshaciendo la versión {v} en {servidor}";
      return ToolArguments.GetBool(arguments, "probar") == true
         ? $"Probando cambios en {servidor}" : $"Grabando la configuración de {servidor}";
   }

   public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
   {
      // A non-null message from `Guardia` refuses the call before any argument is looked at.
      if (Guardia(context) is { } negado) return ToolResult.Error(negado);
      // The value is trimmed, so a whitespace-only `servidor` counts as missing.
      if (ToolArguments.GetString(arguments, "servidor")?.Trim() is not { Length: > 0 } quien)
         return ToolResult.Error("Falta `servidor`: `central` para éste, o el código o una empresa de uno de clientes (servidor_ver los lista).");
      (Destino? destino, string alcance) = Elegir(_central, quien);
      if (destino is null) return ToolResult.Error(alcance);
      // A non-null result from `SinConectar` means the target can't be used now; its text becomes
      // the error.
      if (SinConectar(destino) is { } sin) return ToolResult.Error(sin);
      string? alta = ToolArguments.GetString(arguments, "alta_empresa")?.Trim();
      int? version = ToolArguments.GetInt(arguments, "deshacer");
      (List<ConfiguracionCambioDTO> cambios, string? error) = LeerCambios(arguments);
      // A malformed change aborts the whole call, so a partial list is never tested or written.
      if (error is not null) return ToolResult.Error(error);
      // Counts how many modes were sent. For example, two changes plus `deshacer: 3` gives 2 and
      // is rejected. An empty `cambios` array counts as 0, and `probar` alone is not a mode.
      uint modos = (cambios.Count > 0 ? 1u : 0) + (!string.IsNullOrEmpty(alta) ? 1u : 0) + (version is not null ? 1u : 0);
      if (modos != 1) return ToolResult.Error("Mandá una sola cosa por llamada: `cambios`, `alta_empresa` o `deshacer`.");
      // probar sólo prueba: no deja nada escrito, así que no se pregunta ni se piden versiones.
      if (cambios.Count > 0 && ToolArguments.GetBool(arguments, "probar") == true)
         return await ProbarAsync(destino, cambios, context, cancellationToken);
      // This check comes after the `probar` path on purpose, so background jobs can still test
      // changes; only operations that write are stopped.
      if (TrabajoDeFondoTool.EsDeFondo(context))
         return ToolResult.Error("En un trabajo de fondo no se cambia la configuración de un servidor: dejá dicho qué habría que cambiar (servidor, ruta y valor) y que lo confirme el usuario en la charla.");
      // todo lo que sigue cambia algo: un cambio, dar de alta o deshacer. Aparte de probar, que no escribe.
      (string descripcion, string huella) = cambios.Count > 0
         ? ($"grabar en {destino.Nombre}: {string.Join("; ", cambios.Take(6).Select(c => $"{c.Clave} → {ValorParaMostrar(c.Clave, c.Valor, c.Borrar)}"))}{(cambios.Count > 6 ? $" y {cambios.Count - 6} más" : string.Empty)}",
           string.Join("|", cambios.Select(c => c.Clave + "=" + c.Valor + (c.Borrar ? "!" : string.Empty))))
         : version is { } atras ? ($"deshacer la versión {atras} de la configuración de {destino.Nombre}", $"deshacer:{atras}")
         : ($"dar de alta la empresa {alta} en {destino.Nombre}", "alta:" + alta);
      // Autonomous mode skips the question entirely. Otherwise an earlier user confirmation in the
      // context lets the call through.
      bool confirmado = context.Autonomo || ConfirmacionHumana.ConfirmoElUsuario(context, null);
      // The key joins the tool name with `Huella` of the target id and the request footprint (for
      // example `Settings:X=1|Settings:Y=!` for a set and a delete). A confirmation therefore only
      // covers the same server with the same changes. The summary shows at most six changes; with
      // nine it ends in "y 3 más". When `Exigir` returns a result, that result is returned instead
      // of writing.
      if (!confirmado && ConfirmacionHumana.Exigir(_elecciones, context, ToolName + ":" + Huella(destino.Id + "|" + huella), descripcion) is { } pedir) return pedir;
      // Exactly one mode is set at this point, so when there is neither a version nor changes,
      // `alta` is non-empty and the `!` holds.
      return version is { } deshacer
         ? await DeshacerAsync(destino, deshacer, context, cancellationToken)
         : cambios.Count > 0
            ? await GrabarAsync(destino, cambios, context, cancellationToken)
            : await AltaAsync(destino, alta!, context, cancellationToken);
   }

   /// <summary>La lista de cambios salida de la charla: rutas y textos tal cual, sin reparar.
   /// Lo que no cabe se avisa, para no borrar ni grabar lo que no se dijo.</summary>
   private static (List<ConfiguracionCambioDTO> Cambios, string? Error) LeerCambios(JsonElement arguments)
   {
      // On the first bad item this returns the items read so far along with the error. The caller
      // only looks at the error.
      List<ConfiguracionCambioDTO> lista = [];
      // A missing or non-array `cambios` yields an empty list with no error, and the mode count
      // then decides.
      if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("cambios", out JsonElement lista0) || lista0.ValueKind != JsonValueKind.Array)
         return (lista, null);
      int i = 0;
      foreach (JsonElement c in lista0.EnumerateArray())
      {
         // Numbering starts at 1 so the error text matches the position the user sees.
         i++;
         if (c.ValueKind != JsonValueKind.Object || ToolArguments.GetString(c, "clave")?.Trim() is not { Length: > 0 } clave)
            return (lista, $"Cambio {i}: falta `clave`, la ruta completa del dato (sale de servidor_ver).");
         // Only a literal true deletes; false or absent means set.
         bool borrar = ToolArguments.GetBool(c, "borrar") == true;
         // Strings pass as they are, JSON booleans become "true"/"false", and null becomes no
         // value. Numbers and objects keep their raw JSON text, so 1.5 becomes "1.5".
         string? valor = c.TryGetProperty("valor", out JsonElement v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.True => "true", JsonValueKind.False => "false", JsonValueKind.Null or JsonValueKind.Undefined => null, _ => v.GetRawText() }
            : null;
         // valor ausente pero sin `borrar`: se cae acá
         if (!borrar && valor is null)
            return (lista, $"Cambio {i} ({clave}): falta `valor` (vacío para dejarlo vacío) o `borrar: true`.");
         // un `valor` vacío NO borra: para borrar, borrar: true.
         lista.Add(new ConfiguracionCambioDTO { Clave = clave, Valor = borrar ? null : valor, Borrar = borrar });
      }
      // The returned list is empty only when `cambios` was absent, not an array, or an empty
      // array.
      return (lista, null);
   }

   // ─── los caminos: probar, grabar, dar de alta, deshacer ───────────────────────────────────

   private async Task<ToolResult> ProbarAsync(Destino destino, List<ConfiguracionCambioDTO> cambios, ToolExecutionContext context, CancellationToken ct)
   {
      (ConfiguracionGrabadoDTO? r, string? error) = await PedirAsync<ConfiguracionGrabadoDTO>(_local, _central, destino,
         new PedidoRemotoDTO { Operacion = "probar", Cambios = new ConfiguracionGrabarDTO { Cambios = cambios } }, context, ct);
      // The message prefers the transport error and falls back to the server's own detail when
      // there is a response.
      if (r is not { Success: true }) return ToolResult.Error($"No se pudieron probar los cambios en {destino.Nombre}: {error ?? r?.Error?.Detail}");
      // Failed tests still give an `Ok` result; the count goes into `fallas` so the caller can
      // tell which case it was.
      int fallas = r.Pruebas.Count(p => !p.Ok);
      return ToolResult.Ok(
         (fallas == 0 ? $"Los {cambios.Count} cambio(s) pasan las pruebas en {destino.Nombre}: no se grabó nada todavía." : $"{fallas} cambio(s) no pasan las pruebas en {destino.Nombre}; no se grabó nada.") + Pruebas(r),
         new Dictionary<string, object?> { ["fallas"] = fallas });
   }

   /// <summary>
   /// Reads the current version first and sends it along with the changes, so the server receives
   /// which version the write is based on.
   /// </summary>
   private async Task<ToolResult> GrabarAsync(Destino destino, List<ConfiguracionCambioDTO> cambios, ToolExecutionContext context, CancellationToken ct)
   {
      (long version, string? noHay) = await VersionAsync(_local, _central, destino, context, ct);
      // If no version can be obtained, nothing is sent.
      if (noHay is not null) return ToolResult.Error($"No se grabó nada en {destino.Nombre}: {noHay}");
      (ConfiguracionGrabadoDTO? r, string? error) = await PedirAsync<ConfiguracionGrabadoDTO>(_local, _central, destino,
         new PedidoRemotoDTO { Operacion = "grabar", Cambios = new ConfiguracionGrabarDTO { Version = version, Cambios = cambios } }, context, ct);
      // sin respuesta no se sabe si se grabó: NO se repite a ciegas, se manda a mirar el historial
      if (r is null) return ToolResult.Error($"No se sabe si se grabó en {destino.Nombre}: {error} Mirá el historial con servidor_ver antes de repetirlo.");
      // The server answered but refused; its detail and any test lines are shown.
      if (!r.Success) return ToolResult.Error($"No se grabó nada en {destino.Nombre}: {r.Error?.Detail}{Pruebas(r)}");
      // `Success` without `Grabado` means the server ran the tests and at least one failed, so
      // none of the changes were kept.
      if (!r.Grabado) return ToolResult.Error($"No se grabó nada en {destino.Nombre}: algún dato no pasó la prueba.{Pruebas(r)}");
      System.Text.StringBuilder texto = new(
         $"Grabado en {destino.Nombre}, versión {r.Version}. Rige ya, sin reiniciar el servidor.\n");
      // Echoes the changes as they were requested, with values passed through `ValorParaMostrar`
      // rather than printed raw.
      foreach (ConfiguracionCambioDTO c in cambios)
         texto.AppendLine($"- {c.Clave} → {ValorParaMostrar(c.Clave, c.Valor, c.Borrar)}");
      texto.Append(Pruebas(r));
      // Extra text from the server is only appended when it holds something besides whitespace.
      if (!string.IsNullOrWhiteSpace(r.EnDemos)) texto.AppendLine(r.EnDemos);
      // The new version number returned by the server is the one to pass to `deshacer` to revert
      // this write.
      texto.AppendLine($"Para volver atrás: servidor_configurar con deshacer: {r.Version}.");
      return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["version"] = r.Version, ["cambios"] = cambios.Count });
   }

   /// <summary>
   /// Follows the same order as `GrabarAsync`: fetch the version first, then send the `alta`
   /// operation with that version.
   /// </summary>
   private async Task<ToolResult> AltaAsync(Destino destino, string alias, ToolExecutionContext context, CancellationToken ct)
   {
      (long version, string? noHay) = await VersionAsync(_local, _central, destino, context, ct);
      if (noHay is not null) return ToolResult.Error($"No se dio de alta en {destino.Nombre}: {noHay}");
      (ConfiguracionGrabadoDTO? r, string? error) = await PedirAsync<ConfiguracionGrabadoDTO>(_local, _central, destino,
         new PedidoRemotoDTO { Operacion = "alta", Alias = alias, Version = version }, context, ct);
      // Success requires both `Success` and `Grabado`. When neither a transport error nor a server
      // detail exists, a fixed message is used.
      if (r is not { Success: true, Grabado: true })
         return ToolResult.Error($"No se dio de alta {alias} en {destino.Nombre}: {error ?? r?.Error?.Detail ?? "el servidor no la grabó."}");
      // The section hint lowercases the alias, so `Acme` points to `@empresa:acme`.
      return ToolResult.Ok(
         $"Di de alta la empresa {alias} en {destino.Nombre}, versión {r.Version}, con los valores de fábrica. Todavía no anda: " +
         $"le falta la conexión a su base y prender sus funciones. Mirá sus datos con servidor_ver (seccion: @empresa:{alias.ToLowerInvariant()}) y " +
         $"cargalos con `cambios`. Para volver atrás: deshacer: {r.Version}.",
         new Dictionary<string, object?> { ["version"] = r.Version, ["alias"] = alias });
   }

   /// <summary>
   /// Unlike write and alta, this path sends no current version, only the number of the version to
   /// undo.
   /// </summary>
   private async Task<ToolResult> DeshacerAsync(Destino destino, int version, ToolExecutionContext context, CancellationToken ct)
   {
      (ConfiguracionGrabadoDTO? r, string? error) = await PedirAsync<ConfiguracionGrabadoDTO>(_local, _central, destino,
         new PedidoRemotoDTO { Operacion = "deshacer", Version = version }, context, ct);
      if (r is not { Success: true })
         return ToolResult.Error($"No se deshizo la versión {version} en {destino.Nombre}: {error ?? r?.Error?.Detail}");
      // A successful answer with `Grabado` false means that version had nothing left to revert, so
      // it is reported as an error.
      return r.Grabado
         ? ToolResult.Ok($"Deshice la versión {version} en {destino.Nombre}: sus datos volvieron a como estaban, en la versión {r.Version}.{Pruebas(r)}",
            new Dictionary<string, object?> { ["version"] = r.Version })
         : ToolResult.Error($"La versión {version} de {destino.Nombre} no tenía nada para deshacer.{Pruebas(r)}");
   }

   /// <summary>Lo probado, para que el usuario — y el modelo, en lo que diga — lo vea sin pedirlo.</summary>
   private static string Pruebas(ConfiguracionGrabadoDTO r) => r.Pruebas.Count == 0 ? string.Empty
      : "\n" + string.Join("\n", r.Pruebas.Select(p => $"- {(p.Ok ? "bien" : "FALLA")} · {p.Clave}: {p.Texto}")) + "\n";
}
