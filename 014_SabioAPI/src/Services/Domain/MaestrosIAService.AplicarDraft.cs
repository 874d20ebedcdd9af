/*
 * Applies a stored draft proposal to the data it targets. The draft is loaded, its target data
 * alias is resolved, a cross-write loan is obtained, and the draft is made current in a new write
 * session before AplicarAsync does the write. AplicarLoteCuentasAsync unpacks a batch of account
 * rows from an item's JSON payload and saves them through the admin service. It builds a readable
 * summary and records the outcome in the preview store. Any rows left unsaved are repacked into
 * the same item, so a later confirmation continues the batch in the same version.
 */
using System.Text;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
    public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
    {
        public async Task<MaestroAplicarResultadoDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, CancellationToken ct)
        {
            MaestroPreviaPropuestaDTO draft = ObtenerDraft(aliasClaims, usuario, id);
            if (draft == null)
                return new MaestroAplicarResultadoDTO { Success = false, Mensaje = "El borrador ya no está. Pedilo de nuevo en el chat." };
            // An already-applied draft returns success with the draft and writes nothing again, so
            // repeating the call is harmless.
            if (draft.Aplicado)
                return new MaestroAplicarResultadoDTO { Success = true, Mensaje = "Ese borrador ya se grabó.", Previa = draft };

            // A blank AliasDatos means the draft targets the same alias as the caller's claims.
            string aliasDatos = string.IsNullOrWhiteSpace(draft.AliasDatos) ? aliasClaims : draft.AliasDatos;
            (EscrituraCruzada.Prestamo prestamo, string error) = await EscrituraCruzada.ParaGrabarAsync(aliasClaims, aliasDatos, ct).ConfigureAwait(false);
            if (error != null)
                return new MaestroAplicarResultadoDTO { Success = false, Mensaje = error };

            // prestamo may be null, and using accepts a null resource. Whatever Abrir returns is
            // disposed on both return paths below.
            using (prestamo?.Abrir())
            {
                var sesion = new MaestroWriteSesion(id, "portal-grabar", usuario);
                string rechazo = PonerVigente(sesion, aliasDatos, aliasClaims, draft);
                // A non-null rejection from PonerVigente stops before AplicarAsync runs.
                if (rechazo != null)
                    return new MaestroAplicarResultadoDTO { Success = false, Mensaje = rechazo };
                return await AplicarAsync(aliasDatos, sesion, false, ct).ConfigureAwait(false);
            }
        }

        private async Task<(string, int?, int)> AplicarLoteCuentasAsync(MaestrosIAPreviaStore.Item item, MaestroWriteSesion sesion, string @alias, CancellationToken ct)
        {
            LoteCuentasPayload payload = MaestrosIAPreviaStore.Desempaquetar<LoteCuentasPayload>(item.PayloadJson);
            // An unreadable or empty payload is recorded as a failure and reports no version and a
            // count of 0.
            if (payload == null || payload.Filas.Count == 0)
            {
                _previa.AnotarResultado(sesion, @alias, item, false, "no pude rearmar las filas del lote.");
                return ("ERROR · " + item.Titulo + " — no pude rearmar las filas del lote.", null, 0);
            }

            // estado carries the version and running totals from earlier rounds. Its fields are
            // read back after the call for the summary, the repacked payload and the returned
            // count.
            var estado = new LoteEstado { Version = payload.Version, Altas = payload.Altas, Cambios = payload.Cambios };
            (LoteResultado resultado, List<CuentaGrabarRequestDTO> pendientes) = await _admin.GrabarLoteCuentasAsync(@alias, payload.Filas, estado, null, ct);

            var sb = new StringBuilder();
            // The prefix is OK as soon as at least one row was saved, even if others failed.
            sb.Append(resultado.Grabados.Count > 0 ? "OK · " : "ERROR · ").Append(item.Titulo)
                .Append($" — grabé {resultado.Grabados.Count:N0} de {payload.Filas.Count:N0} filas");
            if (payload.Version.HasValue)
                sb.Append($" (con lo de antes, el lote lleva {estado.Altas:N0} altas y {estado.Cambios:N0} cambios)");
            if (resultado.Fallas.Count > 0)
            {
                // Failures are grouped by the text after their first ": ". For example, "fila 7:
                // duplicada" and "fila 9: duplicada" become "2× duplicada (fila 7, fila 9)". At
                // most 8 groups are shown, largest first, each listing up to 3 labels.
                sb.Append($". No entraron {resultado.Fallas.Count:N0}: ").Append(string.Join("; ", resultado.Fallas
                    .GroupBy(f => f.Contains(": ") ? f.Substring(f.IndexOf(": ", StringComparison.Ordinal) + 2) : f)
                    .OrderByDescending(g => g.Count())
                    .Take(8)
                    .Select(g => $"{g.Count():N0}× {g.Key} ({string.Join(", ", g.Take(3).Select(f => f.Split(": ", StringSplitOptions.None)[0]))})")));
            }
            if (resultado.Error != null)
                sb.Append(". Se frenó: ").Append(resultado.Error);

            // Unsaved rows replace the payload with the updated state. The result is then forced
            // to ERROR, so "OK · X" becomes "ERROR · X".
            if (pendientes.Count > 0)
            {
                item.PayloadJson = MaestrosIAPreviaStore.Empaquetar(new LoteCuentasPayload
                {
                    Filas = pendientes, Version = estado.Version, Altas = estado.Altas, Cambios = estado.Cambios,
                });
                item.Resumen = $"faltan {pendientes.Count:N0} filas";
                sb.Append($". Faltan {pendientes.Count:N0}: quedan en el borrador y se graban con otro sí, en la misma versión.");
                string parcial = sb.ToString();
                if (parcial.StartsWith("OK", StringComparison.Ordinal))
                    parcial = "ERROR" + parcial.Substring(2);
                _previa.AnotarResultado(sesion, @alias, item, false, parcial);
                return (parcial, estado.Version, estado.Altas + estado.Cambios);
            }

            string texto = sb.Append('.').ToString();
            bool ok = texto.StartsWith("OK", StringComparison.Ordinal);
            // Only a failed outcome records its text as the error.
            _previa.AnotarResultado(sesion, @alias, item, ok, ok ? null : texto);
            return (texto, estado.Version, estado.Altas + estado.Cambios);
        }
    }
}
