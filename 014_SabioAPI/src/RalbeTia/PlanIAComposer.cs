using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// Compone el plan a partir de las sesiones “previa” de las cuatro pestañas (comprobantes, configuración, maestros y usuarios):
    /// los renglones, las tarjetas que faltan grabar, el plan público y su documento Markdown completo.
    /// </summary>
    public sealed class PlanIAComposer
    {
        private readonly ComprobantesIAPreviaStore              comprobantes;
        private readonly ConfiguracionIAPreviaStore             configuracion;
        private readonly UsuariosIAPreviaStore                  usuarios;
        private readonly MaestrosIAPreviaStore                  maestros;

        public PlanIAComposer(
            ComprobantesIAPreviaStore comprobantes, ConfiguracionIAPreviaStore configuracion, UsuariosIAPreviaStore usuarios, MaestrosIAPreviaStore maestros)
        {
            this.comprobantes  = comprobantes;
            this.configuracion = configuracion;
            this.usuarios      = usuarios;
            this.maestros      = maestros;
        }

        // --------- las cuatro pestañas que entran en el plan ------

        /// <summary>Si el tipo de propuesta es una de las cuatro pestañas que entran en el plan.</summary>
        public static bool EntraEnElPlan(string tipo) =>
            tipo == "comprobantes" || tipo == "configuracion"
            || tipo == "maestros"  || tipo == "usuarios";

        // --------- los renglones ----------

        /// <summary>
        /// Los renglones de las cuatro sesiones de <i>esta</i> empresa, en el orden del plan: comprobantes, configuración, maestros, usuarios.
        /// </summary>
        public List<PlanIARenglon> Renglones(string aliasDatos, string usuario)
        {
            var renglones = new List<PlanIARenglon>();

            // Each session is loaded by user and data alias with empty placeholder fields. The
            // load order fixes the plan order that DelHilo, Resumen and Cuerpo group by.
            var comp = comprobantes.CargarSesion(new ComprobanteWriteSesion("", "", usuario), aliasDatos);
            renglones.AddRange(comp.Items.Select(i => Renglon("comprobantes", comp.PropuestaId, i.Tipo, i.Destino, i.Accion,
                i.Titulo, i.Resumen, i.Advertencias, i.Detalles, i.Hecho, i.Error, i.PayloadJson)));

            var conf = configuracion.CargarSesion(new ConfiguracionWriteSesion("", "", usuario), aliasDatos);
            renglones.AddRange(conf.Items.Select(i => Renglon("configuracion", conf.PropuestaId, i.Tipo, i.Destino, i.Accion,
                i.Titulo, i.Resumen, i.Advertencias, i.Detalles, i.Hecho, i.Error, i.PayloadJson)));

            var maes = maestros.CargarSesion(new MaestroWriteSesion("", "", usuario), aliasDatos);
            renglones.AddRange(maes.Items.Select(i => Renglon("maestros", maes.PropuestaId, i.Tipo, i.Destino, i.Accion,
                i.Titulo, i.Resumen, i.Advertencias, i.Detalles, i.Hecho, i.Error, i.PayloadJson)));

            var usr = usuarios.CargarSesion(new UsuarioWriteSesion("", "", usuario), aliasDatos);
            // User rows carry no action, summary, warnings or details. The summary is used as the
            // title instead, so these rows render with an empty action and no "Qué cambia" line.
            renglones.AddRange(usr.Items.Select(i => Renglon("usuarios", usr.PropuestaId, i.Tipo, i.Destino, "", i.Resumen, "", Array.Empty<string>(),
                Array.Empty<string>(), i.Hecho, i.Error, i.PayloadJson)));

            return renglones;
        }

        /// <summary>
        /// Las tarjetas indicadas (tipo → id de propuesta) cuyo borrador vivo sigue siendo esa propuesta, no está aplicado
        /// y todavía tiene renglones sin grabar.
        /// </summary>
        public List<TarjetaPorGrabar> TarjetasPorGrabar(string aliasDatos, string usuario, IReadOnlyDictionary<string, string> tarjetas)
        {
            var porGrabar = new List<TarjetaPorGrabar>();
            foreach (var (tipo, propuesta) in tarjetas)
            {
                if (!EntraEnElPlan(tipo)) continue;
                var (borrador, revision, aplicado, renglones) = Borrador(tipo, aliasDatos, usuario);
                // A card counts only when its live draft is still the proposal named in the plan
                // and has not been applied. A card whose session was replaced by a newer proposal
                // is skipped here, not reported as pending.
                if (aplicado || !string.Equals(borrador, propuesta, StringComparison.Ordinal)) continue;
                // The card is listed when any of its rows is unsaved, but the count is the total
                // number of rows, saved ones included. The label is the single title when there is
                // one row, otherwise for example "3 cambios".
                if (renglones.Any(r => !r.hecho)) porGrabar.Add(new TarjetaPorGrabar(tipo, propuesta, revision,
                    renglones.Count, renglones.Count == 1 ? renglones[0].titulo : renglones.Count + " cambios"));
            }
            return porGrabar;
        }

        /// <summary>El borrador vivo de una tarjeta del plan: la propuesta de su sesión, su revisión, si ya se grabó, y sus renglones para nombrarlo en el plan.</summary>
        private (string propuestaId, int revision, bool aplicado, List<(string titulo, bool hecho)> renglones) Borrador(
            string tipo, string aliasDatos, string usuario)
        {
            switch (tipo)
            {
                case "comprobantes":
                    {
                        var s = comprobantes.CargarSesion(new ComprobanteWriteSesion("", "", usuario), aliasDatos);
                        return (s.PropuestaId, s.Revision, s.Aplicado, s.Items.Select(i => (i.Titulo, i.Hecho)).ToList());
                    }
                case "configuracion":
                    {
                        var s = configuracion.CargarSesion(new ConfiguracionWriteSesion("", "", usuario), aliasDatos);
                        return (s.PropuestaId, s.Revision, s.Aplicado, s.Items.Select(i => (i.Titulo, i.Hecho)).ToList());
                    }
                case "maestros":
                    {
                        var s = maestros.CargarSesion(new MaestroWriteSesion("", "", usuario), aliasDatos);
                        return (s.PropuestaId, s.Revision, s.Aplicado, s.Items.Select(i => (i.Titulo, i.Hecho)).ToList());
                    }
                default:
                    {
                        // Any type that is not one of the other three loads the users session. The
                        // caller filters with EntraEnElPlan first, so only "usuarios" reaches this
                        // branch.
                        var s = usuarios.CargarSesion(new UsuarioWriteSesion("", "", usuario), aliasDatos);
                        // The users tab has no title, so the summary stands in as the name. This
                        // matches Renglones, which passes the summary as the title for user rows.
                        return (s.PropuestaId, s.Revision, s.Aplicado, s.Items.Select(i => (i.Resumen, i.Hecho)).ToList());
                    }
            }
        }

        /// <summary>Las tarjetas vivas: tipo → id de la propuesta de sus renglones (sólo los que tienen propuesta).</summary>
        public Dictionary<string, string> TarjetasVivas(IEnumerable<PlanIARenglon> vivos) =>
            vivos.Where(r => r.PropuestaId.Length > 0)
                 .GroupBy(r => r.Tarjeta)
                 .ToDictionary(g => g.Key, g => g.First().PropuestaId, StringComparer.Ordinal);

        /// <summary>
        /// Los renglones del hilo: sin tarjetas, todos los vivos; con tarjetas, por cada una los vivos de esa propuesta
        /// o, si no queda ninguno, los de la foto de ese tipo.
        /// </summary>
        public static List<PlanIARenglon> DelHilo(
            IReadOnlyDictionary<string, string> tarjetas, IReadOnlyList<PlanIARenglon> foto, IReadOnlyList<PlanIARenglon> vivos)
        {
            // With no cards requested, the thread is every live row of the company, whatever
            // proposal it belongs to.
            if (tarjetas.Count == 0) return vivos.ToList();
            var renglones = new List<PlanIARenglon>();
            foreach (var (tipo, id) in tarjetas)
            {
                // A card keeps its live rows only while the session still holds that same proposal
                // id. Once the session moves to another proposal or is emptied, the frozen
                // snapshot of that type is shown instead, so the plan keeps describing what it was
                // built for.
                var propios = vivos.Where(v => v.Tarjeta == tipo && string.Equals(v.PropuestaId, id, StringComparison.Ordinal)).ToList();
                // The snapshot fallback filters by type only, so it brings every snapshot row of
                // that type whatever its proposal.
                renglones.AddRange(propios.Count > 0 ? propios : foto.Where(f => f.Tarjeta == tipo));
            }
            return renglones;
        }

        // --------- el plan -----

        /// <summary>
        /// El plan público del registro. <c>Titulo</c>, <c>Revision</c>, <c>CreadoUtc</c>, <c>Decisiones</c> y <c>NoSeHace</c> vienen del plan guardado;
        /// el resumen y el cuerpo se componen de los renglones del hilo.
        /// </summary>
        public AgentPlanDTO Componer(PlanIARegistro registro)
        {
            // A record without a saved plan still composes: the title, revision, decisions and "no
            // se hace" come from an empty DTO with only the id set.
            var plan = registro.Plan ?? new AgentPlanDTO { Id = registro.Id };
            // The rows are recomputed on every call from the live sessions, so the summary and
            // body reflect the current save state, not the state when the plan was stored.
            var renglones = DelHilo(registro.Tarjetas, registro.Foto, Renglones(registro.AliasDatos, registro.Usuario));
            return new AgentPlanDTO
            {
                Id         = registro.Id,
                Titulo     = plan.Titulo,
                Revision   = plan.Revision,
                CreadoUtc  = plan.CreadoUtc,
                NoSeHace   = plan.NoSeHace,
                Decisiones = plan.Decisiones,
                Resumen    = Resumen(renglones, plan.NoSeHace),
                Markdown   = Cuerpo(renglones, plan.NoSeHace),
            };
        }

        // --------- el plan entero en un documento ---

        /// <summary>
        /// El plan entero en un documento Markdown: encabezado, resumen, plan, decisiones pendientes, el detalle de cada renglón
        /// (incluido el JSON de lo que se va a grabar) y el historial de revisiones. Sólo compone el texto; no graba nada.
        /// </summary>
        public string MarkdownCompleto(PlanIARegistro registro)
        {
            var plan     = Componer(registro);
            // The rows are recomputed rather than taken from Componer, so the sessions are loaded
            // twice. Between the two loads the plan section and the detail section could show
            // different states.
            var renglones = DelHilo(registro.Tarjetas, registro.Foto, Renglones(registro.AliasDatos, registro.Usuario));
            var s        = new StringBuilder();

            s.Append("# ").AppendLine(string.IsNullOrWhiteSpace(plan.Titulo) ? "Plan de Selrovik" : plan.Titulo.Trim());
            s.AppendLine();
            s.Append("- Plan: `").Append(registro.Id).Append("` · revisión ").Append(plan.Revision).AppendLine();
            s.Append("- Empresa: `").Append(registro.Alias).Append('`');
            // The data base is shown only when it differs from the company alias, ignoring case.
            if (!string.Equals(registro.Alias, registro.AliasDatos, StringComparison.OrdinalIgnoreCase))
                s.Append(" · base `").Append(registro.AliasDatos).Append('`');
            s.AppendLine();
            s.Append("- Usuario: `").Append(registro.Usuario).AppendLine("`");
            s.Append("- Chat: `").Append(registro.SesionId).AppendLine("`");
            s.Append("- Creado: ").Append(Fecha(registro.CreadoUtc)).Append(" · última modificación: ").AppendLine(Fecha(registro.ActualizadoUtc));
            s.Append("- Descargado: ").AppendLine(Fecha(DateTime.UtcNow));
            s.AppendLine();
            s.AppendLine("## Resumen");
            s.AppendLine(plan.Resumen);
            s.AppendLine();
            s.AppendLine("## Plan");
            s.AppendLine(string.IsNullOrWhiteSpace(plan.Markdown) ? "_(sin renglones)_" : plan.Markdown);
            s.AppendLine();
            if (plan.Decisiones.Count > 0)
            {
                s.AppendLine("## Decisiones pendientes");
                foreach (var d in plan.Decisiones)
                {
                    s.Append("- ").Append(d.Texto);
                    if (!string.IsNullOrWhiteSpace(d.Sobre)) s.Append(" _(sobre `").Append(d.Sobre).Append("`)_");
                    // A decision without options is shown as a yes/no choice.
                    s.Append(" → ").AppendLine(d.Opciones.Count > 0 ? string.Join(" / ", d.Opciones) : "Sí / No");
                }
                s.AppendLine();
            }

            s.AppendLine("## Detalle de cada renglón");
            if (renglones.Count == 0) s.AppendLine("_(sin renglones)_");
            // GroupBy keeps the order in which each card first appears, so sections follow the
            // DelHilo order.
            foreach (var grupo in renglones.GroupBy(r => r.Tarjeta))
            {
                s.AppendLine();
                s.Append("### ").Append(AgentPropuestaTipos.TituloCanvas(grupo.Key));
                var id0 = grupo.First().PropuestaId;
                if (id0.Length > 0) s.Append(" · tarjeta `").Append(id0).Append('`');
                s.AppendLine();
                foreach (var r in grupo) DetalleRenglon(s, r);
            }

            s.AppendLine();
            s.AppendLine("## Historial de revisiones");
            // An empty history means the plan was never closed into a revision; revisions are
            // listed in ascending order no matter how they are stored.
            if (registro.Historial.Count == 0) s.AppendLine("_(el plan todavía no se cerró)_");
            foreach (var h in registro.Historial.OrderBy(h => h.Revision))
            {
                s.AppendLine();
                s.Append("### Revisión ").Append(h.Revision).Append(" — ").AppendLine(Fecha(h.CreadoUtc));
                s.Append("**").Append(h.Titulo).AppendLine("**");
                s.AppendLine();
                foreach (var v in h.Renglones)
                {
                    // A saved row is shown as saved even when it also has an error; only unsaved
                    // rows check the error.
                    s.Append("- [").Append(v.Hecho ? "grabado" : string.IsNullOrWhiteSpace(v.Error) ? "pendiente" : "error").Append("] ").Append(v.Titulo.Trim());
                    if (!string.IsNullOrWhiteSpace(v.Resumen) && v.Resumen.Trim() != v.Titulo.Trim())
                        s.Append(" — ").Append(v.Resumen.Trim());
                    s.AppendLine();
                }
                foreach (var n in h.NoSeHace) s.Append("- No se hace: **").Append(n.Que).Append("** — ").AppendLine(n.Motivo);
                foreach (var d in h.Decisiones) s.Append("- Decisión: ").Append(d.Texto).Append(" (").Append(string.Join(" / ", d.Opciones)).AppendLine(")");
            }
            // Trailing blank lines are trimmed and exactly one newline is added, so the file
            // always ends in a single "\n".
            return s.ToString().TrimEnd() + "\n";
        }

        /// <summary>Si <paramref name="sobre"/> nombra un renglón sin grabar: por su destino o por parte de su título.</summary>
        public static bool NombraRenglon(IEnumerable<PlanIARenglon> renglones, string sobre)
        {
            var s = (sobre ?? string.Empty).Trim();
            // Only unsaved rows count. The destination must match exactly, ignoring case, while
            // the title only needs to contain the text; empty or whitespace input never matches.
            return s.Length > 0 && renglones.Any(r => !r.Hecho
                && (string.Equals(r.Destino, s, StringComparison.OrdinalIgnoreCase) || r.Titulo.Contains(s, StringComparison.OrdinalIgnoreCase)));
        }

        // --------- armado de renglones y texto ---

        private static PlanIARenglon Renglon(string tarjeta, string propuestaId, string tipo, string destino, string accion, string titulo, string resumen,
            IEnumerable<string> advertencias, IEnumerable<string> detalles, bool hecho, string error, string payload) =>
            new PlanIARenglon
            {
                Tarjeta      = tarjeta,
                PropuestaId  = propuestaId ?? "",
                Tipo         = tipo,
                Destino      = destino,
                Accion       = accion,
                Titulo       = titulo,
                Resumen      = resumen,
                Advertencias = advertencias.ToList(),
                Detalles     = detalles.ToList(),
                Hecho        = hecho,
                Error        = error,
                PayloadJson  = payload,
            };

        /// <summary>El detalle de un renglón en el documento: tipo, acción, destino, estado, qué cambia, avisos, detalles y el JSON legible.</summary>
        private static void DetalleRenglon(StringBuilder sb, PlanIARenglon r)
        {
            sb.AppendLine();
            sb.Append("#### ").AppendLine(r.Titulo.Trim());
            sb.Append("- Renglón: `").Append(r.Tipo).Append('`');
            if (r.Accion.Length > 0) sb.Append(" · ").Append(r.Accion);
            sb.Append(" · destino `").Append(r.Destino).AppendLine("`");
            sb.Append("- Estado: ").AppendLine(r.Hecho ? "grabado" : string.IsNullOrWhiteSpace(r.Error) ? "pendiente" : "falló: " + r.Error);
            if (!string.IsNullOrWhiteSpace(r.Resumen) && r.Resumen.Trim() != r.Titulo.Trim())
                sb.Append("- Qué cambia: ").AppendLine(r.Resumen.Trim());
            foreach (var a in r.Advertencias.Where(a => !string.IsNullOrWhiteSpace(a)))
                sb.Append("- OJO: ").AppendLine(a.Trim());
            if (r.Detalles.Count > 0)
            {
                sb.AppendLine("- Detalle:");
                foreach (var d in r.Detalles) sb.Append("  - ").AppendLine(d);
            }
            var json = PedidoLegible(r.PayloadJson);
            if (json.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("```json");
                sb.AppendLine(json);
                sb.AppendLine("```");
            }
        }

        /// <summary>El payload indentado y con los campos sensibles tapados; si no es JSON, tal cual.</summary>
        private static string PedidoLegible(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return "";
            try
            {
                // JsonNode.Parse returns null for the literal "null"; Tapar ignores a null node
                // and the ?? below turns the result into an empty string, so no JSON block is
                // written.
                var nodo = JsonNode.Parse(payload);
                Tapar(nodo);
                return nodo?.ToJsonString(JsonLegible) ?? "";
            }
            catch (JsonException)
            {
                return payload.Trim();
            }
        }

        /// <summary>Reemplaza por <c>***</c> los valores no vacíos de las propiedades cuyo nombre parece una credencial.</summary>
        private static void Tapar(JsonNode nodo)
        {
            if (nodo is JsonObject obj)
            {
                // Iterates over a snapshot from ToList because the loop assigns obj[nombre];
                // changing a JsonObject while enumerating it directly would throw.
                foreach (var (nombre, valor) in obj.ToList())
                {
                    // Only leaf values are masked, and the name match is a case-insensitive
                    // substring, so "ClaveFiscal" or "accessToken" match too. An object or array
                    // under a sensitive name is walked into rather than replaced, and an empty
                    // value stays empty, so the document still shows which credentials were left
                    // blank.
                    if (valor is JsonValue && CamposSensibles.Any(s => nombre.Contains(s, StringComparison.OrdinalIgnoreCase))
                        && !string.IsNullOrEmpty(valor.ToString()))
                        obj[nombre] = "***";
                    else
                        Tapar(valor);
                }
            }
            else if (nodo is JsonArray arr)
            {
                foreach (var item in arr) Tapar(item);
            }
        }

        /// <summary>
        /// default(DateTime) means the value was never set and is shown as a dash. Other values are
        /// converted to the server's local time zone, not the reader's.
        /// </summary>
        private static string Fecha(DateTime utc) =>
            utc == default ? "—" : utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

        /// <summary>El resumen del plan: cuántos cambios se aplican si se graba y en qué tarjetas, cuántos ya estaban grabados y cuántos puntos no se hacen.</summary>
        private static string Resumen(List<PlanIARenglon> renglones, IReadOnlyList<AgentPlanNoSeHaceDTO> noSeHace)
        {
            var pendientes = renglones.Where(r => !r.Hecho).ToList();
            var grabados   = renglones.Count - pendientes.Count;
            var partes     = new List<string>();
            if (pendientes.Count == 0)
                partes.Add(grabados > 0 ? $"Ya se grabaron los {grabados} cambio(s)." : "No hay nada para grabar.");
            else
            {
                var porTarjeta = pendientes.GroupBy(r => r.Tarjeta)
                    .Select(g => $"{g.Count()} en {AgentPropuestaTipos.TituloCanvas(g.Key).ToLowerInvariant()}");
                partes.Add($"Si grabás, se aplican {pendientes.Count} cambio(s): {string.Join(", ", porTarjeta)}.");
                if (grabados > 0) partes.Add($"{grabados} ya estaban grabados.");
            }
            if (noSeHace.Count > 0)
                partes.Add($"{noSeHace.Count} punto(s) del pedido no se configuran y quedan anotados abajo.");
            return string.Join(" ", partes);
        }

        /// <summary>El cuerpo del plan: los renglones numerados por tarjeta, con su estado y sus avisos, y lo que no se hace.</summary>
        private static string Cuerpo(List<PlanIARenglon> renglones, IReadOnlyList<AgentPlanNoSeHaceDTO> noSeHace)
        {
            var s = new StringBuilder();
            // The numbering continues across cards instead of restarting, so numbers are unique in
            // the whole body: 2 rows in comprobantes and 1 in maestros give 1, 2, 3.
            var n = 1;
            foreach (var g in renglones.GroupBy(r => r.Tarjeta))
            {
                s.Append("### ").AppendLine(AgentPropuestaTipos.TituloCanvas(g.Key));
                foreach (var r in g)
                {
                    s.Append(n++).Append(". **").Append(r.Titulo.Trim()).Append("**");
                    // The summary is added only when it differs from the title after trimming, so
                    // user rows, whose title is their summary, don't repeat it.
                    if (!string.IsNullOrWhiteSpace(r.Resumen) && !string.Equals(r.Resumen.Trim(), r.Titulo.Trim(), StringComparison.Ordinal))
                        s.Append(" — ").Append(r.Resumen.Trim());
                    if (r.Hecho) s.Append(" _(ya grabado)_");
                    else if (!string.IsNullOrWhiteSpace(r.Error)) s.Append(" _(falló: ").Append(r.Error.Trim()).Append(")_");
                    s.AppendLine();
                    foreach (var a in r.Advertencias.Where(a => !string.IsNullOrWhiteSpace(a)))
                        s.Append("   - OJO: ").AppendLine(a.Trim());
                }
                s.AppendLine();
            }

            if (noSeHace.Count > 0)
            {
                s.AppendLine("### No se hace");
                foreach (var x in noSeHace) s.Append("- **").Append(x.Que.Trim()).Append("**: ").AppendLine(x.Motivo.Trim());
            }
            // TrimEnd drops the blank line after the last group. MarkdownCompleto checks for an
            // empty body to print "(sin renglones)".
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Substring fragments, not whole names: "pass" already covers "password", and "contras"
        /// covers "contraseña".
        /// </summary>
        private static readonly string[] CamposSensibles = { "clave", "password", "pass", "contras", "token", "secret", "pfx" };

        private static readonly JsonSerializerOptions JsonLegible = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder       = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
    }
}
