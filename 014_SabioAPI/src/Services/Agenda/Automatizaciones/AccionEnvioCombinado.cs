/*
 * Sends several cube and report items as one mail. Each item becomes a standalone config through
 * ConfigDe, which goes to the report action when Tipo is "INFORME" and to the cube action
 * otherwise. The item's HTML body and attachments are collected. Describing follows the same
 * route, gathering the item titles and the first reason an item does not apply. Assembly stops at
 * the first item that returns progress or a failure. It then checks the total attachment size and
 * builds the subject and a single wrapped HTML body that carries the test banner once.
 */
using System.Linq;
using System.Text;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    // Envía varios cubos y varios informes en un mismo mail: cada item se arma con
    // su propia acción y todos llegan juntos, cada uno con su adjunto (un cubo suma
    // su xlsx, un informe su PDF/xlsx/docx).
    // Sigue valiendo el tope de adjuntos del mail (9 MB en total).
    public sealed class AccionEnvioCombinado : IAutomatizacionAccion
    {
        // Solo sirve para leer el título de cada diseño cuando un item no se puede armar.
        private static readonly AutomatizacionUsuario SinPermisos = new()
        {
            Nombre = "quien la creó", EsRoot = true, Habilitado = true
        };

        /// <summary>
        /// Receives every item whose Tipo is not "INFORME", including a null or unknown Tipo.
        /// </summary>
        private readonly AccionEnvioCubo _cubo;
        private readonly AccionEnvioInforme _informe;

        // Tope de los adjuntos del mail: lo que pase, no se manda.
        private const int MaxBytesAdjuntos = 9 * 1024 * 1024;

        public AccionEnvioCombinado(AccionEnvioCubo cubo, AccionEnvioInforme informe)
        {
            _cubo = cubo;
            _informe = informe;
        }

        public string Plantilla => "COMBINADO";

        /// <summary>
        /// The combined template is offered when either delegate's catalog applies. For example,
        /// with no cubes but some reports enabled, Aplica is true and NoAplica is null.
        /// </summary>
        public async Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
        {
            // Aplica si hay cubos o informes habilitados; si no, ofrecerlo es mentir.
            AutomatizacionPlantillaDTO porCubos = await _cubo.CatalogoAsync(alias, usuario);
            AutomatizacionPlantillaDTO porInformes = await _informe.CatalogoAsync(alias, usuario);
            bool aplica = porCubos.Aplica || porInformes.Aplica;

            return new AutomatizacionPlantillaDTO
            {
                Codigo = Plantilla,
                Nombre = "Envío combinado de cubos e informes",
                Descripcion = $"Junta hasta {5} diseños de cubos e informes en un solo mail, cada uno con su "
                    + "adjunto: por ejemplo, las ventas del mes en Excel más el informe de saldos en PDF.",
                Icono = "layers",
                Aplica = aplica,
                NoAplica = aplica ? null : "No tenés cubos ni informes habilitados para mandar."
            };
        }

        /// <summary>
        /// Each item is described with the caller's own user, so a permission problem in any item
        /// surfaces here.
        /// </summary>
        public async Task<AutomatizacionDescripcion> DescribirAsync(
            string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
        {
            var titulos = new List<string>();
            string? noAplica = null;

            List<AutomatizacionItemDTO> items = config.Items ?? new List<AutomatizacionItemDTO>();
            for (int i = 0; i < items.Count; i++)
            {
                AutomatizacionDescripcion elemento = await Accion(items[i]).DescribirAsync(alias, ConfigDe(config, items[i]), usuario);
                titulos.Add(elemento.Titulo);
                // The null-coalescing assignment keeps only the first item's reason. If items 2
                // and 3 both fail, the message names item 2.
                noAplica ??= elemento.NoAplica is null ? null : $"«{elemento.Titulo}»: {elemento.NoAplica}";
            }

            // A custom name wins. Otherwise Unir shortens the list of item titles.
            string titulo = string.IsNullOrWhiteSpace(config.Nombre) ? Unir(titulos) : config.Nombre.Trim();
            // For 1 item this reads "1 adjunto: A". For 3 items it reads "3 adjuntos: A + B + C".
            return new AutomatizacionDescripcion(
                titulo,
                $"{items.Count} adjunto{(items.Count == 1 ? string.Empty : "s")}: {string.Join(" + ", titulos)}",
                null,
                noAplica);
        }

        /// <summary>
        /// The public entry point passes no recipient.
        /// </summary>
        public Task<AutomatizacionArmado> ArmarAsync(
            string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
            => ArmarConAsync(alias, config, turno, prueba, null, ct);

        // Cada item se arma sin marca de prueba: el aviso de prueba va una sola vez,
        // en el cuerpo del mail combinado.
        internal async Task<AutomatizacionArmado> ArmarConAsync(
            string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba,
            AutomatizacionDestinatario? destinatario, CancellationToken ct)
        {
            var cuerpos = new List<string>();
            var adjuntos = new List<AgendaAdjunto>();

            // Queda en true solo si ningún item trajo novedades.
            bool todosVacios = true;

            // With null Items the loop is skipped, the mail has no attachments, and SinNovedades
            // stays true.
            foreach (AutomatizacionItemDTO item in config.Items ?? new List<AutomatizacionItemDTO>())
            {
                // Only report items receive the recipient; the cube action's ArmarAsync takes
                // none. Items are built with prueba false so no per-item test banner appears.
                AutomatizacionArmado armado = item.Tipo == "INFORME"
                    ? await _informe.ArmarConAsync(alias, ConfigDe(config, item), turno, false, destinatario, ct)
                    : await _cubo.ArmarAsync(alias, ConfigDe(config, item), turno, false, ct);

                // While any item is still in progress, the whole send reports that progress and
                // discards the items already built.
                if (armado.Progreso != null)
                    return AutomatizacionArmado.EnProceso(armado.Progreso);

                if (armado.Motivo != null)
                {
                    // The title is read with the root, enabled SinPermisos user, so the failing
                    // item can be named whatever the real user may see.
                    string titulo = (await Accion(item).DescribirAsync(alias, ConfigDe(config, item), SinPermisos)).Titulo;
                    // The item's Apagar flag is passed through unchanged.
                    return AutomatizacionArmado.Falla($"«{titulo}»: {armado.Motivo}", armado.Apagar);
                }

                cuerpos.Add(armado.Html ?? string.Empty);
                adjuntos.AddRange(armado.Adjuntos);

                // A single item with news makes the combined result false.
                todosVacios &= armado.SinNovedades;
            }

            // Each length is cast to long before summing, so a large total cannot overflow an int.
            // The limit is 9,437,184 bytes; a 10 MB total fails with the size shown to one
            // decimal.
            long total = adjuntos.Sum(a => (long)a.Contenido.Length);
            if (total > MaxBytesAdjuntos)
                return AutomatizacionArmado.Falla(
                    $"Los adjuntos juntos pesan {total / 1024d / 1024d:N1} MB y el máximo para mandar por mail es {9} MB. "
                    + "Sacá alguno o acotá el período.", false);

            // The period suffix is added only when the rules say this config uses a period.
            string periodo = AutomatizacionReglas.UsaPeriodo(config)
                ? " (" + CuboEnvioAgenda.NombrePeriodo(config) + ")"
                : string.Empty;
            // cuerpos has one entry per built item, so the default name counts the items.
            string nombre = string.IsNullOrWhiteSpace(config.Nombre)
                ? $"Envío de {cuerpos.Count} cubos e informes"
                : config.Nombre.Trim();
            // The "[Prueba] " prefix is added even to a custom subject. It counts toward the
            // 150-character limit applied below.
            string asunto = (prueba ? "[Prueba] " : string.Empty)
                + (string.IsNullOrWhiteSpace(config.Asunto) ? nombre + periodo : config.Asunto.Trim());

            return new AutomatizacionArmado
            {
                Asunto = asunto.Length > 150 ? asunto.Substring(0, 150) : asunto,
                Html = Cuerpo(config.Mensaje, cuerpos, prueba),
                Adjuntos = adjuntos,
                SinNovedades = todosVacios
            };
        }

        private IAutomatizacionAccion Accion(AutomatizacionItemDTO item)
            => item.Tipo == "INFORME" ? _informe : _cubo;

        /// <summary>
        /// Round-tripping through JSON yields a separate object, so the per-item overrides never
        /// touch the shared config. An empty config is used if reading back returns null.
        /// </summary>
        private static AutomatizacionConfigDTO ConfigDe(AutomatizacionConfigDTO config, AutomatizacionItemDTO item)
        {
            // Se copia la configuración entera y solo se sobreescribe lo del item; el
            // nombre, el asunto y el mensaje son del mail que sale al final.
            AutomatizacionConfigDTO copia = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(
                AutomatizacionJson.Escribir(config)) ?? new AutomatizacionConfigDTO();
            copia.Plantilla = item.Tipo == "INFORME"
                ? "INFORME"
                : "CUBO";
            copia.Diseno = item.Diseno;
            copia.TodoAbierto = item.TodoAbierto;
            copia.Informe = item.Informe;
            copia.Formato = item.Formato;
            copia.Entradas = item.Entradas ?? new List<AutomatizacionEntradaDTO>();
            // Que un item suelto jamás sea un combinado.
            copia.Items = new List<AutomatizacionItemDTO>();
            copia.Mensaje = null;
            copia.Nombre = copia.Asunto = null;
            return copia;
        }

        /// <summary>
        /// The order is test banner, then the user's message, then the item bodies separated by
        /// horizontal rules. Item bodies are inserted as-is because they are HTML built by the
        /// delegates.
        /// </summary>
        private static string Cuerpo(string? mensaje, List<string> cuerpos, bool prueba)
        {
            var html = new StringBuilder("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:680px;'>");
            if (prueba)
                html.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>"
                    + "Esto es una <strong>prueba</strong> del envío.</p>");
            if (!string.IsNullOrWhiteSpace(mensaje))
                html.Append("<p>").Append(Codificar(mensaje).Replace("\n", "<br/>")).Append("</p>");
            html.Append(string.Join("<hr style='border:none;border-top:1px solid #e5e7eb;margin:18px 0;'/>", cuerpos));
            return html.Append("</div>").ToString();
        }

        /// <summary>
        /// For ["Ventas", "Saldos", "Stock"] this returns "Ventas + 2 más". Two titles or fewer are
        /// simply joined.
        /// </summary>
        private static string Unir(List<string> titulos)
        {
            if (titulos.Count == 0) return "Envío combinado";
            return titulos.Count <= 2
                ? string.Join(" + ", titulos)
                : $"{titulos[0]} + {titulos.Count - 1} más";
        }

        /// <summary>
        /// Null becomes an empty string before encoding.
        /// </summary>
        internal static string Codificar(string? t) => System.Net.WebUtility.HtmlEncode(t ?? string.Empty);
    }
}
