/*
 * Saves a draft from the chat when the portal asks for it, and turns each draft row into one call
 * on the type-admin or cash-box service. AplicarDraftAsync reads the stored draft and resolves the
 * target data alias. It then opens a cross-write loan for that alias, marks the draft as current
 * in a new write session and hands the session to AplicarAsync. AplicarRenglonAsync maps one row
 * to one service call and reduces every result, including exceptions, to an (Error, Aviso) pair.
 * Behaviour rows and edit rows are applied over the type as it is read at save time.
 */
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>Graba el borrador pedido desde el portal.</summary>
    public async Task<ComprobanteBorradorResultDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, CancellationToken ct)
    {
        // A missing draft is a failure, but a draft already applied returns Ok with the draft as
        // Previa, so a repeated save request writes nothing again.
        var draft = ObtenerDraft(aliasClaims, usuario, id); if (draft == null) return Fallo("El borrador ya no está. Pedilo de nuevo en el chat."); if (draft.Aplicado) return new() { Ok = true, Mensaje = "Ese borrador ya se grabó.", Previa = draft };
        // The draft may target a different data alias than the caller's claims; a blank AliasDatos
        // falls back to the claims alias.
        var alias = string.IsNullOrWhiteSpace(draft.AliasDatos) ? aliasClaims : draft.AliasDatos;
        // An error from opening the loan stops the method before any write. When prestamo is null,
        // srv is null and the using disposes nothing. Otherwise the opened value stays alive until
        // this method returns, which covers the whole AplicarAsync call.
        var (prestamo, abrirErr) = await EscrituraCruzada.ParaGrabarAsync(aliasClaims, alias, ct).ConfigureAwait(false); if (abrirErr != null) return Fallo(abrirErr); using var srv = prestamo?.Abrir();
        var sesión = new ComprobanteWriteSesion(id, "portal-grabar", usuario);
        // PonerVigente runs on the session before AplicarAsync receives it, and any error it
        // returns ends the save as a failure.
        var errVigente = PonerVigente(sesión, alias, aliasClaims, draft); if (errVigente != null) return Fallo(errVigente);
        return await AplicarAsync(alias, sesión, false, ct).ConfigureAwait(false);
    }

    /// <summary>Aplica un renglón del borrador según su tipo.</summary>
    async Task<(string? Error, string? Aviso)> AplicarRenglonAsync(ComprobantesIAPreviaStore.Item item, CancellationToken ct)
    {
        // Any exception from unpacking the payload or from a service call becomes the row's Error,
        // using the exception's message, so a bad row is reported instead of being thrown to the
        // caller.
        try
        {
            switch (item.Tipo)
            {
                case RenglonComportamientos:
                {
                    var c = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteComportamientoPayload>(item.PayloadJson);
                    if (c == null) return (Error: "El renglón quedó sin datos.", Aviso: null);
                    return await AplicarComportamientosAsync(c, ct).ConfigureAwait(false);
                }
                case RenglonTipo:
                {
                    // Only the action "editar" patches an existing type. Any other Accion,
                    // including null, unpacks a full ComprobanteTipoDTO and creates a new type.
                    if (item.Accion == "editar")
                    {
                        var payload = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteEdicionPayload>(item.PayloadJson);
                        if (payload == null) return (Error: "El renglón quedó sin datos.", Aviso: null);
                        return await AplicarEdicionAsync(payload, ct).ConfigureAwait(false);
                    }
                    var tipo = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(item.PayloadJson);
                    if (tipo == null) return (Error: "El renglón quedó sin datos.", Aviso: null);
                    var r = await _admin.CrearAsync(tipo, ct).ConfigureAwait(false);
                    return r.Success ? (Error: null, Aviso: r.Aviso) : (Error: r.Error?.Detail ?? "No se pudo crear.", Aviso: null);
                }
                case RenglonCircuito:
                {
                    var regla = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteReglaPayload>(item.PayloadJson);
                    // A circuit row needs a non-blank Circuito, and only that string is passed to
                    // GrabarCircuitoAsync.
                    if (regla == null || string.IsNullOrWhiteSpace(regla.Circuito)) return (Error: "El renglón quedó sin circuito.", Aviso: null);
                    var r = await _admin.GrabarCircuitoAsync(regla.Circuito, ct).ConfigureAwait(false);
                    return r.Success ? (Error: null, Aviso: r.Aviso) : (Error: r.Error?.Detail ?? "No se pudo grabar el circuito.", Aviso: null);
                }
                case "talonario":
                {
                    var talonario = ComprobantesIAPreviaStore.Desempaquetar<TalonarioSaveDTO>(item.PayloadJson);
                    if (talonario == null) return (Error: "El renglón quedó sin datos.", Aviso: null);
                    var r = await _admin.GrabarTalonarioAsync(talonario, ct).ConfigureAwait(false);
                    return r.Success ? (Error: null, Aviso: r.Aviso) : (Error: r.Error?.Detail ?? "No se pudo grabar el talonario.", Aviso: null);
                }
                case "caja":
                {
                    var caja = ComprobantesIAPreviaStore.Desempaquetar<CajaSaveDTO>(item.PayloadJson);
                    if (caja == null) return (Error: "El renglón quedó sin datos.", Aviso: null);
                    // "alta" creates the cash box and "baja" deletes it using only its Numero. Any
                    // other action, including an unknown one, modifies it.
                    var r = item.Accion switch
                    {
                        "alta" => await _cajas.CrearAsync(caja, ct).ConfigureAwait(false),
                        "baja" => await _cajas.EliminarAsync(caja.Numero, ct).ConfigureAwait(false),
                        _ => await _cajas.ModificarAsync(caja, ct).ConfigureAwait(false)
                    };
                    // Cash-box results report through Exito and Mensaje, not through Success and
                    // Error.Detail like the admin calls.
                    return r.Exito ? (Error: null, Aviso: r.Aviso) : (Error: r.Mensaje ?? "No se pudo grabar la caja.", Aviso: null);
                }
                default:
                    return (Error: $"No sé aplicar un renglón de tipo '{item.Tipo}'.", Aviso: null);
            }
        }
        catch (Exception ex) { return (Error: ex.Message, Aviso: null); }
    }

    /// <summary>Graba un parche de comportamientos sobre lo que el tipo tiene hoy.</summary>
    private async Task<(string? Error, string? Aviso)> AplicarComportamientosAsync(ComprobanteComportamientoPayload payload, CancellationToken ct)
    {
        // The behaviours are read fresh so that FusionarComportamientos merges the requested
        // changes into today's values rather than replacing them.
        var dto = await _admin.ObtenerComportamientosAsync(payload.Codigo, ct).ConfigureAwait(false);
        if (dto == null) return (Error: $"{payload.Codigo} ya no existe.", Aviso: null);
        var nuevo = FusionarComportamientos(dto.Compor, payload.Cambios);
        // An empty merge result is stored as null, not as an empty array.
        dto.Compor = nuevo.Length == 0 ? null : nuevo;
        var r = await _admin.GrabarComportamientosAsync(dto, ct).ConfigureAwait(false);
        return r.Success ? (Error: null, Aviso: r.Aviso) : (Error: r.Error?.Detail ?? "No se pudieron grabar los comportamientos.", Aviso: null);
    }

    /// <summary>Graba la edición de un tipo: los campos pedidos sobre el tipo como está hoy.</summary>
    private async Task<(string? Error, string? Aviso)> AplicarEdicionAsync(ComprobanteEdicionPayload payload, CancellationToken ct)
    {
        var dto = await _admin.ObtenerAsync(payload.Codigo, ct).ConfigureAwait(false);
        if (dto == null) return (Error: $"{payload.Codigo} ya no existe.", Aviso: null);
        // Changes are written in order onto the fetched dto. The first unknown key or rejected
        // value returns before ModificarAsync, so a partly applied set of changes is never saved.
        foreach (var (clave, valor) in payload.Cambios)
        {
            if (!CamposEditables.TryGetValue(clave, out var campo)) return (Error: $"No conozco el campo '{clave}'.", Aviso: null);
            var error = campo.Escribir(dto, valor);
            if (error != null) return (Error: $"{campo.Nombre}: {error}", Aviso: null);
        }
        var r = await _admin.ModificarAsync(dto, ct).ConfigureAwait(false);
        return r.Success ? (Error: null, Aviso: r.Aviso) : (Error: r.Error?.Detail ?? "No se pudo modificar.", Aviso: null);
    }
}
