/*
 * Lets an operator browse a company's menu screens, then apply, show and retouch a staged set of
 * user-admin changes (the previa) that `_previa` holds per session and alias. `AplicarPreviaAsync`
 * walks the staged items type by type. `AplicarItemAsync` skips finished items, turns each outcome
 * or exception into an "OK ·" or "ERROR ·" line and records it back on the item.
 * `ResolverItemAsync` rebuilds each item's request from its JSON payload and calls the matching
 * write method. `ArmarVista`/`MapearItemVista` project the stored session into the panel view,
 * `MezclarRetoque` merges panel edits into pending items, and `PublicarAplicado` stores the
 * applied snapshot through `_propuestas`.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.RalbeTia;
using Microsoft.EntityFrameworkCore;
namespace SabioAPI.Services.Domain;
public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// With a blank search it returns top-level menu folders, otherwise the screens matched by the
    /// text. `Success` is true in both paths, even when nothing matched.
    /// </summary>
    public async Task<UsuarioCatalogoPantallasResultDTO> CatalogoPantallasAsync(string alias, string? buscar, CancellationToken ct = default)
    {
        // Each call opens its own context for the given alias and disposes it when the method
        // returns.
        await using var db = _dbFactory.CreateDbContext(alias);
        // Null and whitespace-only searches both become empty, which selects the folder listing.
        var texto = (buscar ?? "").Trim();
        if (texto.Length == 0)
        {
            // Root nodes are those whose `Padre` is null or empty; their labels are sorted by the
            // database before any filtering.
            List<string> carpetas = await db.Arbol.AsNoTracking()
                .Where(a => a.Padre == null || a.Padre == "")
                .OrderBy(a => a.Label)
                .Select(a => a.Label)
                .ToListAsync(ct);
            // Labels are filtered with `EtiquetaMenuUtil`, then trimmed before de-duplication, so
            // two labels that differ only in surrounding spaces or letter case collapse into the
            // first one seen.
            return new UsuarioCatalogoPantallasResultDTO
            {
                Success = true,
                Carpetas = carpetas.Where(c => EtiquetaMenuUtil(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Mensaje = "Carpetas del menú de esta empresa. Pedí una (Tesorería, Contabilidad) para ver las pantallas."
            };
        }
        // The trimmed text is passed as a one-element collection. Only `Item1` of the returned
        // tuple, the screen list, is used, and its count selects the message.
        var pantallas = await ResolverPantallasEmpresaAsync(db, [texto], ct);
        return new UsuarioCatalogoPantallasResultDTO
        {
            Success = true,
            Pantallas = pantallas.Item1,
            Mensaje = pantallas.Item1.Count == 0
                ? $"Nada en el menú de esta empresa coincide con «{texto}»."
                : $"{pantallas.Item1.Count} pantalla(s) de esta empresa para «{texto}»."
        };
    }
    // ----- Aplicar la previa: graba de verdad lo que se intentó -----
    // Aplica en orden GRUPOS → ALTAS/EDICIONES → CLAVES → PANTALLAS → SUPERVISOR → BAJAS.
    // Cada ítem ya grabado se saltea; el resto se intenta por separado (uno caído no tira
    // abajo a los demás).
    public async Task<UsuarioAplicarPreviaResultDTO> AplicarPreviaAsync(string alias, UsuarioWriteSesion sesion, CancellationToken ct = default)
    {
        // The items are read once. The loop below works on this list while each applied item is
        // recorded through `AnotarResultado`.
        IReadOnlyList<UsuariosIAPreviaStore.Item> items = _previa.Items(sesion, alias);
        // An empty previa is the only case reported as `Success`=false without trying anything.
        if (items.Count == 0)
        {
            return new UsuarioAplicarPreviaResultDTO
            {
                Success = false,
                Mensaje = "No hay previa. Primero armá los cambios (altas, pantallas) y después pedí grabar."
            };
        }
        // When `PuedeAplicar` refuses, nothing is written. The reply is `Success`=true but
        // `Aplicado`=false and carries the current previa text, so the operator can check it and
        // ask again in a later message.
        if (!_previa.PuedeAplicar(sesion, alias))
        {
            return new UsuarioAplicarPreviaResultDTO
            {
                Success = true,
                Aplicado = false,
                Mensaje = "Esta previa se acaba de retocar en este mensaje. Mirála y, si está bien, pedí grabar en el siguiente.\n" + _previa.Texto(sesion, alias, 0)
            };
        }
        // `ok` starts true and only ever turns false, so a single failed item makes the whole
        // batch report `Success` and `Aplicado` false, although every other item was still
        // attempted.
        var lineas = new List<string>();
        var ok = true;
        // Inside each type, items keep their stored order. An item whose `Tipo` is not one of
        // these six is never picked up by this loop.
        foreach (var tipo in new[] { "grupo", "grabar", "preparar", "otorgar", "deroot", "eliminar" })
        {
            foreach (var item in items.Where(i => i.Tipo.Equals(tipo, StringComparison.OrdinalIgnoreCase)))
            {
                var linea = await AplicarItemAsync(alias, sesion, item, ct);
                lineas.Add(linea);
                if (EsLineaError(linea)) ok = false;
            }
        }
        // Publication runs only after every item was tried, and receives the aggregated flag.
        PublicarTrasAplicar(sesion, alias, ok);
        // `HayAltas` is evaluated over the whole item list, including items that were already
        // recorded as done before this call.
        return new UsuarioAplicarPreviaResultDTO
        {
            Success = ok,
            Aplicado = ok,
            Lineas = lineas,
            Mensaje = MensajeLote(lineas, ok, HayAltas(items))
        };
    }
    private async Task<string> AplicarItemAsync(string alias, UsuarioWriteSesion sesion, UsuariosIAPreviaStore.Item item, CancellationToken ct)
    {
        // An item already marked `Hecho` is reported as OK without running its write again and
        // without a new `AnotarResultado`. This lets a partly failed batch be re-applied without
        // repeating the writes that succeeded.
        if (item.Hecho) return $"OK · {EtiquetaItem(item)} — ya estaba grabado, no se tocó.";
        string texto;
        try
        {
            texto = await ResolverItemAsync(alias, sesion, item, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown ahead of the generic catch, so it aborts the whole batch
            // and no result is recorded for this item.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the item type and becomes an ERROR line whose
            // text comes from `ErrorBaseDatos.Describir`. That line then flows into
            // `AnotarResultado` like any other failure.
            MyLogger.logger.Error(ex, "No se pudo aplicar el ítem {Tipo} de usuarios", item.Tipo);
            texto = $"ERROR · {EtiquetaItem(item)} — {ErrorBaseDatos.Describir(ex)}";
        }
        // The line's prefix decides the outcome. A success marks the item done; a failure stores
        // the whole line as the item's error, which `MapearItemVista` later shows with estado
        // "error".
        _previa.AnotarResultado(sesion, alias, item, !EsLineaError(texto), EsLineaError(texto) ? texto : null);
        return texto;
    }
    private async Task<string> ResolverItemAsync(string alias, UsuarioWriteSesion sesion, UsuariosIAPreviaStore.Item item, CancellationToken ct)
    {
        // Every case follows the same pattern. It rebuilds the request from `PayloadJson`, reports
        // an ERROR naming `Destino` if that fails, calls the write method with the trailing true
        // flag, and maps `Success` to an OK or ERROR line, using "no se pudo grabar." when the
        // write gives no message.
        switch (item.Tipo)
        {
            case "grabar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar el alta/edición.";
                var p = await GrabarAsync(alias, req, sesion, ct, true);
                // Si era un alta y el login se derivó (vino del mail), lo guardo en el ítem: así
                // el resumen de la previa, el grabado y el mensaje final traen el login REAL, no "(alta)".
                if (p.Success && !string.IsNullOrWhiteSpace(p.Login))
                {
                    // Only the in-memory item is changed here; `AplicarItemAsync` records the
                    // outcome through `AnotarResultado` right after this returns.
                    req.Login = p.Login;
                    item.PayloadJson = UsuariosIAPreviaStore.Empaquetar(req);
                    item.Resumen = ArmarResumenIdentidad(req.Nombre, p.Login, req.Email, item.Resumen);
                }
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            case "preparar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioPrepararWebRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar el cambio de clave.";
                var p = await PrepararWebAsync(alias, req, sesion, ct, true);
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            case "grupo":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarGrupoRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar el grupo.";
                var p = await GrabarGrupoAsync(alias, req, sesion, ct, true);
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            case "otorgar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioOtorgarPantallasRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar las pantallas.";
                var p = await OtorgarPantallasAsync(alias, req, sesion, ct, true);
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            case "deroot":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioQuitarRootRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar el cambio de supervisor.";
                var p = await QuitarRootConTodosAsync(alias, req, sesion, ct, true);
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            case "eliminar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioEliminarRequestDTO>(item.PayloadJson);
                if (req is null) return $"ERROR · {item.Destino} — no pude rearmar la baja.";
                var p = await EliminarAsync(alias, req, sesion, ct, true);
                return p.Success ? $"OK · {EtiquetaItem(item)} — {CuerpoMensaje(p.Mensaje)}" : $"ERROR · {EtiquetaItem(item)} — {p.Mensaje ?? "no se pudo grabar."}";
            }
            default:
                // An unknown type becomes an error line rather than an exception, so it is
                // recorded as a failed item.
                return $"ERROR · tipo de previa desconocido ({item.Tipo}).";
        }
    }
    // ----- Previa como propuesta (alimenta el panel /propuestas) -----
    private void GuardarPrevia<T>(UsuarioWriteSesion sesion, string alias, string tipo, string destino, string huella, string resumen, T payload)
    {
        // The item is stamped with the session's current `TurnId`, and its payload is stored as
        // JSON that `ResolverItemAsync` and `MapearItemVista` later deserialize according to
        // `Tipo`.
        _previa.Upsert(sesion, alias, new UsuariosIAPreviaStore.Item
        {
            Tipo = tipo,
            Destino = destino,
            Huella = huella,
            TurnId = sesion.TurnId,
            Resumen = resumen,
            PayloadJson = UsuariosIAPreviaStore.Empaquetar(payload)
        });
    }
    private UsuarioPreviaPropuestaDTO ArmarVista(UsuarioWriteSesion sesion, string alias, string id, bool aplicado)
    {
        UsuariosIAPreviaStore.Sesion s = _previa.CargarSesion(sesion, alias);
        // `Revision` and the item list come from the stored session. `Id` is the propuesta id the
        // caller passes in.
        return new UsuarioPreviaPropuestaDTO
        {
            Id = id,
            SessionId = sesion.SessionId,
            Operador = sesion.Usuario,
            // El dueño REAL de la previa (la empresa de lo que se grababa), no el alias con el
            // que volvió el agente: así el panel /propuestas guarda/descarta/limpia sus claims.
            AliasDatos = string.IsNullOrWhiteSpace(s.AliasDatos) ? alias : s.AliasDatos,
            Aplicado = aplicado,
            Revision = s.Revision,
            Items = s.Items.Select(MapearItemVista).ToList()
        };
    }
    private static UsuarioPreviaItemVistaDTO MapearItemVista(UsuariosIAPreviaStore.Item item)
    {
        // `Titulo` starts as `Resumen`, and most cases below replace it. `Estado` is "grabado" for
        // a done item regardless of its error, "error" for an unfinished item with a non-blank
        // error, and otherwise "pendiente". `ErrorItem` is hidden once done.
        var v = new UsuarioPreviaItemVistaDTO
        {
            Tipo = item.Tipo,
            Destino = item.Destino,
            Resumen = item.Resumen,
            Titulo = item.Resumen,
            Estado = item.Hecho ? "grabado" : string.IsNullOrWhiteSpace(item.Error) ? "pendiente" : "error",
            ErrorItem = item.Hecho ? null : item.Error
        };
        // Each branch tolerates a payload that fails to deserialize: null-conditional reads leave
        // fields null and the title falls back to `Destino`. Only grabar and preparar set
        // `Editable`, and an unrecognised `Tipo` keeps the base view.
        switch (item.Tipo)
        {
            case "grabar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
                // `Crear`=true reads as alta. False, or a payload that could not be read, reads as
                // editar.
                v.Accion = req?.Crear == true ? "alta" : "editar";
                v.Editable = !item.Hecho;
                v.Titulo = PrimeroNoVacio(req?.Nombre, req?.Login, item.Destino);
                v.Login = req?.Login;
                v.Nombre = req?.Nombre;
                v.Email = req?.Email;
                v.ClavePlano = req?.ClavePlano;
                v.Deposi = req?.Deposi;
                v.DepositoNombre = req?.DepositoNombre;
                v.CopiarDe = req?.CopiarDe;
                v.PuedeIngresar = req?.PuedeIngresar;
                v.EsRoot = req?.EsRoot;
                // Group names are preferred when present; otherwise the raw `Grupos` list is
                // shown, and an empty list when neither exists.
                v.Grupos = (req?.GruposNombres?.Count ?? 0) > 0 ? req!.GruposNombres : (req?.Grupos ?? new List<string>());
                v.Pantallas = req?.PantallasEtiquetas ?? new List<string>();
                if (req?.EsRoot == true) v.Detalles.Add("Queda SUPERVISOR: ve y puede todo el sistema.");
                if (req?.PuedeIngresar == false) v.Detalles.Add("Queda bloqueado: no va a poder entrar.");
                v.PayloadJson = item.PayloadJson;
                break;
            }
            case "preparar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioPrepararWebRequestDTO>(item.PayloadJson);
                v.Accion = "clave";
                v.Editable = !item.Hecho;
                v.Titulo = PrimeroNoVacio(req?.Login, item.Destino);
                v.Login = req?.Login;
                v.Email = req?.Email;
                v.ClavePlano = req?.ClavePlano;
                v.Deposi = req?.Deposi;
                // `PuedeIngresar` is shown as true only when `HabiliLibre` is true; in every other
                // case it stays null rather than false.
                v.PuedeIngresar = (req?.HabiliLibre == true) ? (bool?)true : null;
                // The expiry shown is always `Activo` plus 90 days. When `Activo` is null, no line
                // is added.
                if (req?.Activo is { } act) v.Detalles.Add($"Activo queda en {act:dd/MM/yyyy}: la clave vence el {act.AddDays(90):dd/MM/yyyy}.");
                v.PayloadJson = item.PayloadJson;
                break;
            }
            case "eliminar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioEliminarRequestDTO>(item.PayloadJson);
                v.Accion = req?.Deshabilitar == true ? "deshabilitar" : "baja";
                v.Titulo = PrimeroNoVacio(req?.Quien, item.Destino);
                v.Deshabilitar = req?.Deshabilitar ?? false;
                v.PayloadJson = item.PayloadJson;
                break;
            }
            case "grupo":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarGrupoRequestDTO>(item.PayloadJson);
                v.Accion = "grupo";
                v.Titulo = PrimeroNoVacio(req?.Nombre, item.Destino);
                v.Pantallas = req?.PantallasEtiquetas ?? new List<string>();
                // For a group, `Grupos` carries the members instead: `Quienes` when non-empty,
                // else the single `Quien` when not blank, else an empty list.
                v.Grupos = (req?.Quienes?.Count ?? 0) > 0 ? req!.Quienes! : (string.IsNullOrWhiteSpace(req?.Quien) ? new List<string>() : new List<string> { req!.Quien! });
                if (req?.Todas == true) v.Detalles.Add("Todas las pantallas de esta empresa, salvo las de supervisor.");
                if ((req?.QuitaEtiquetas?.Count ?? 0) > 0) v.Detalles.Add($"Se le sacan: {Lista(req!.QuitaEtiquetas!)}.");
                if (!string.IsNullOrWhiteSpace(req?.Balance)) v.Detalles.Add(req!.Balance!);
                // A missing `SoloEsteGrupo` counts as true, but the warning appears only when at
                // least one member is named.
                if ((req?.SoloEsteGrupo ?? true) && (req?.Quien is not null || (req?.Quienes?.Count ?? 0) > 0))
                    v.Detalles.Add("Quedan SOLO en este grupo: se les sacan los demás, los particulares y el supervisor.");
                v.PayloadJson = item.PayloadJson;
                break;
            }
            case "otorgar":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioOtorgarPantallasRequestDTO>(item.PayloadJson);
                v.Accion = req?.Quitar == true ? "quitar" : "pantallas";
                v.Titulo = PrimeroNoVacio(req?.Quien, item.Destino);
                v.Pantallas = req?.PantallasEtiquetas ?? new List<string>();
                v.PayloadJson = item.PayloadJson;
                break;
            }
            case "deroot":
            {
                var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioQuitarRootRequestDTO>(item.PayloadJson);
                v.Accion = "supervisor";
                v.Titulo = "Sacar supervisor";
                // `Detalles` is replaced here, not appended to, with the rows being taken off
                // supervisor.
                v.Detalles = req?.FilasEtiquetas ?? new List<string>();
                v.PayloadJson = item.PayloadJson;
                break;
            }
        }
        return v;
    }
    // ----- Retoque del usuario sobre la previa (desde el panel /propuestas) -----
    // Trata de mezclar los campos editados en cada ítem que aún no se grabó; lo ya grabado
    // no se toca (no se agregan ni quitan ítems desde la vista).
    private void MezclarRetoque(UsuarioWriteSesion sesion, string alias, UsuarioPreviaPropuestaDTO editado)
    {
        UsuariosIAPreviaStore.Sesion s = _previa.CargarSesion(sesion, alias);
        foreach (var vista in editado.Items)
        {
            // View rows are matched to stored items by `Tipo` and `Destino`, both ignoring case.
            // The first match wins, and a row with no match is ignored.
            UsuariosIAPreviaStore.Item? item = s.Items.Find(i => i.Tipo.Equals(vista.Tipo, StringComparison.OrdinalIgnoreCase) && i.Destino.Equals(vista.Destino, StringComparison.OrdinalIgnoreCase));
            if (item is null || item.Hecho) continue;
            item.Error = null; // el usuario lo retocó: hay algo nuevo que intentar
            switch (item.Tipo)
            {
                case "grabar":
                {
                    var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
                    // If the payload cannot be rebuilt, the item keeps everything except its
                    // cleared error.
                    if (req is null) break;
                    req.Login = CoalesceTexto(vista.Login, req.Login);
                    req.Nombre = CoalesceTexto(vista.Nombre, req.Nombre);
                    req.Email = CoalesceTexto(vista.Email, req.Email);
                    req.ClavePlano = CoalesceClave(vista.ClavePlano, req.ClavePlano);
                    // `Deposi` and `PuedeIngresar` are overwritten only when the view sends a
                    // value, so a null keeps the staged setting.
                    if (vista.Deposi is not null) req.Deposi = vista.Deposi;
                    req.DepositoNombre = CoalesceTexto(vista.DepositoNombre, req.DepositoNombre);
                    if (vista.PuedeIngresar is not null) req.PuedeIngresar = vista.PuedeIngresar;
                    item.PayloadJson = UsuariosIAPreviaStore.Empaquetar(req);
                    // `Huella` is rebuilt from `Destino`, `Email` and `Nombre` under a "retocado|"
                    // prefix, so a retouched item gets a new fingerprint.
                    item.Huella = "retocado|" + item.Destino + "|" + req.Email + "|" + req.Nombre;
                    item.Resumen = ArmarResumenIdentidad(req.Nombre, req.Login, req.Email, item.Resumen);
                    break;
                }
                case "preparar":
                {
                    var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioPrepararWebRequestDTO>(item.PayloadJson);
                    if (req is null) break;
                    req.Email = CoalesceTexto(vista.Email, req.Email);
                    req.ClavePlano = CoalesceClave(vista.ClavePlano, req.ClavePlano);
                    if (vista.Deposi is not null) req.Deposi = vista.Deposi;
                    // Only true carries across. False or null from the view leaves `HabiliLibre`
                    // as staged.
                    if (vista.PuedeIngresar == true) req.HabiliLibre = true;
                    item.PayloadJson = UsuariosIAPreviaStore.Empaquetar(req);
                    item.Huella = "retocado|" + item.Destino + "|" + req.Email + "|" + req.ClavePlano;
                    break;
                }
                case "eliminar":
                {
                    var req = UsuariosIAPreviaStore.Desempaquetar<UsuarioEliminarRequestDTO>(item.PayloadJson);
                    if (req is null) break;
                    // Unlike the other fields, `Deshabilitar` is always taken from the view. False
                    // turns the item into a plain baja, and the summary switches between
                    // Deshabilitar and Borrar to match.
                    req.Deshabilitar = vista.Deshabilitar;
                    item.PayloadJson = UsuariosIAPreviaStore.Empaquetar(req);
                    item.Resumen = req.Deshabilitar ? $"Deshabilitar {PrimeroNoVacio(req.Quien, item.Destino)}" : $"Borrar {PrimeroNoVacio(req.Quien, item.Destino)}";
                    break;
                }
            }
        }
        // The session is saved once after the loop, including items of other types whose error was
        // only cleared.
        _previa.GuardarSesion(sesion, alias, s);
    }
    // Arma la foto con Aplicado=true y la guarda bajo su propio id.
    private void PublicarAplicado(UsuarioWriteSesion sesion, string alias)
    {
        UsuariosIAPreviaStore.Sesion s = _previa.CargarSesion(sesion, alias);
        var id = s.PropuestaId;
        // A missing id is created through `AsegurarPropuestaId`, so the snapshot is always stored
        // under some id.
        if (string.IsNullOrWhiteSpace(id)) id = _previa.AsegurarPropuestaId(sesion, alias);
        // The view is built before `MarcarAplicado` runs, so the snapshot shows the items as they
        // stood when publication started.
        var dto = ArmarVista(sesion, alias, id, aplicado: true);
        // Claims are keyed by `AliasClaims` when it is set, falling back to the alias this call
        // arrived with.
        var claveClaims = string.IsNullOrWhiteSpace(s.AliasClaims) ? alias : s.AliasClaims;
        _previa.MarcarAplicado(sesion, alias);
        _propuestas.Guardar(claveClaims, sesion.Usuario, "usuarios", dto, id);
    }
    /// <summary>
    /// A blank nota yields only the cuerpo; otherwise the nota comes first, on its own line.
    /// </summary>
    private static string Unir(string nota, string cuerpo) => string.IsNullOrWhiteSpace(nota) ? cuerpo : $"{nota}\n{cuerpo}";
}
