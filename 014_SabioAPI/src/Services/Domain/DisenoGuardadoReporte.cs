using System.Data;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport;
using FastReport.Data;

namespace SabioAPI.Services.Domain
{
    // Arma un informe a partir de un diseño guardado: fuente "dt" con el resultado actual, cabecera
    // viva del clásico (txtTitulo/txtSubtitulo/txtPie), filtros y parámetros.
    internal static class DisenoGuardadoReporte
    {
        private const string NombreTabla = "dt";

        // El diseño guardado, el origen de datos sincronizado con el resultado actual, la cabecera viva
        // del clásico y los parámetros.
        public static Report Armar(string xml, DataTable tabla, OpcionesReporteTabular opciones)
        {
            Report report = new();
            try
            {
                report.LoadFromString(AsegurarOrigenDt(xml));
                // The caller's table is copied so that renaming it to "dt" and registering its
                // view leave the original untouched.
                DataTable copia = tabla.Copy();
                copia.TableName = NombreTabla;
                report.RegisterData(copia.DefaultView, NombreTabla);
                EngancharVistaClasica(report);
                AplicarCabeceraViva(report, opciones);
                ReportesSistemaService.EscribirFiltros(report, opciones.Filtros);
                CargarParametros(report, opciones.Parametros);
                return report;
            }
            catch
            {
                report.Dispose();
                throw;
            }
        }

        // Las columnas referenciadas ([dt.campo]) que la consulta no devuelve — el llamador decide si es
        // un error.
        public static IReadOnlyList<string> CamposFaltantes(string xml, DataTable tabla) =>
            Regex.Matches(xml, @"\[dt\.([A-Za-z0-9_]+)\]").Select(m => m.Groups[1].Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !tabla.Columns.Contains(c))
                .ToList();

        // El diseño generado desde el clásico no siempre lleva origen en su banda (al clásico no le hace
        // falta); le enganchamos el "dt" — si ya trae uno, se respeta.
        private static string AsegurarOrigenDt(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return texto;
            texto = RepararTotalesSinBanda(texto);
            // Only the first DataBand tag is checked and patched; any later band without a source
            // is hooked up in EngancharVistaClasica after loading.
            int ini = texto.IndexOf("<DataBand ", StringComparison.Ordinal);
            if (ini < 0) return texto;
            int fin = texto.IndexOf('>', ini);
            if (fin < 0) return texto;
            string etiqueta = texto.Substring(ini, fin - ini);
            return etiqueta.Contains("DataSource=", StringComparison.Ordinal)
                ? texto
                : texto.Insert(ini + "<DataBand ".Length, $"DataSource=\"{NombreTabla}\" ");
        }

        // Los <Total> con Evaluator vacío no se pueden evaluar: les ponemos como Evaluator la banda de
        // datos (nombrada si hace falta) — sólo cuando hay alguno roto, para no reordenar los guardados sanos.
        private static string RepararTotalesSinBanda(string texto)
        {
            // A cheap text check keeps healthy layouts byte-for-byte as saved, because a parse and
            // reserialize would reformat them.
            if (!texto.Contains("Evaluator=\"\"", StringComparison.Ordinal)) return texto;
            XDocument xml;
            // The BOM is trimmed because XDocument.Parse rejects text that starts with one. Text
            // that does not parse is returned unchanged for LoadFromString to handle.
            try { xml = XDocument.Parse(texto.TrimStart('\uFEFF')); }
            catch (System.Xml.XmlException) { return texto; }
            XElement? banda = xml.Descendants("DataBand").FirstOrDefault();
            if (banda == null) return texto;
            string? nombreBanda = (string?)banda.Attribute("Name");
            if (string.IsNullOrEmpty(nombreBanda))
            {
                // Un nombre que no choque con los que ya hay en el diseño.
                HashSet<string> usados = xml.Descendants().Select(e => (string?)e.Attribute("Name")).Where(n => n != null).ToHashSet()!;
                // The name is the first free "DataN": with Data1 and Data2 already used, the band
                // becomes Data3.
                int n = 1; while (usados.Contains("Data" + n)) n++;
                nombreBanda = "Data" + n;
                banda.SetAttributeValue("Name", nombreBanda);
            }
            // ToList snapshots the matches before SetAttributeValue edits them, so the query is
            // not enumerated while the tree changes. Only attributes that are present and empty
            // are repaired; a Total with no Evaluator attribute is left alone.
            foreach (XElement total in xml.Descendants("Total").Where(t => (string?)t.Attribute("Evaluator") == string.Empty).ToList())
            {
                total.SetAttributeValue("Evaluator", nombreBanda);
            }
            // ToString on the document drops the declaration, so it is written back by hand,
            // falling back to a utf-8 prologue when the layout had none.
            string prologo = xml.Declaration?.ToString() ?? "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            return prologo + xml.ToString(SaveOptions.DisableFormatting);
        }

        // Habilita el "dt" registrado y lo engancha a las bandas de datos que no tienen origen.
        private static void EngancharVistaClasica(Report report)
        {
            DataSourceBase? fuente = report.GetDataSource(NombreTabla);
            if (fuente == null) return;
            fuente.Enabled = true;
            foreach (ReportPage pagina in report.Pages.OfType<ReportPage>())
            {
                foreach (DataBand banda in pagina.Bands.OfType<DataBand>())
                {
                    if (banda.DataSource == null) banda.DataSource = fuente;
                }
            }
        }

        // La cabecera viva del clásico: título, subtítulo y pie se reescriben con los valores actuales
        // cuando los hay.
        private static void AplicarCabeceraViva(Report report, OpcionesReporteTabular opciones)
        {
            if (report.FindObject("txtTitulo") is TextObject titulo && !string.IsNullOrEmpty(opciones.Titulo)) titulo.Text = opciones.Titulo;
            if (report.FindObject("txtSubtitulo") is TextObject subtitulo)
            {
                string linea = ReporteTabularBuilder.ArmarSubtitulo(opciones);
                subtitulo.TextRenderType = TextRenderType.HtmlTags;
                // A nonzero starting sheet sets the page numbering and puts the live page number
                // before the line, even when the line is empty.
                if (opciones.HojaInicial != 0)
                {
                    report.InitialPageNumber = opciones.HojaInicial;
                    subtitulo.Text = "<b>Hoja [Page#] - " + linea + "</b>";
                }
                else if (!string.IsNullOrEmpty(linea))
                {
                    subtitulo.Text = linea;
                }
            }
            if (report.FindObject("txtPie") is TextObject pie && !string.IsNullOrEmpty(opciones.PieDePagina)) pie.Text = opciones.PieDePagina;
        }

        // Las variables de usuario ($param) del diseño: se actualizan con los valores actuales; las que
        // el diccionario guardado no declara se añaden.
        private static void CargarParametros(Report report, IReadOnlyDictionary<string, object?> parametros)
        {
            foreach ((string nombre, object? valor) in parametros)
            {
                if (string.IsNullOrWhiteSpace(nombre)) continue;
                // A null value becomes an empty string so GetType has an object, which makes the
                // parameter a string.
                object v = valor ?? string.Empty;
                Parameter? param = report.Parameters.FindByName(nombre);
                if (param == null)
                {
                    param = new Parameter(nombre);
                    report.Parameters.Add(param);
                }
                param.DataType = v.GetType();
                param.Value = v;
                // The expression is cleared so the saved formula cannot override the value just
                // set.
                param.Expression = string.Empty;
            }
        }
    }
}
