// Stand-in for FastReport (not served): reads a .frx layout into the report's objects. Elements named after
// a report type become that object (unknown ones a plain component, so their children are still found);
// attributes set the properties of the same name (text, numbers, flags, enums, "Border.Lines"-style paths);
// the dictionary's data sources, totals and parameters are read; DataSource/Evaluator/PrintOn names are
// resolved once everything is read.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Format;

namespace FastReport
{
    internal static class FrxLector
    {
        private static readonly Dictionary<string, Type> Tipos = typeof(Report).Assembly.GetTypes()
            .Where(t => typeof(ComponentBase).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .GroupBy(t => t.Name)
            .ToDictionary(g => g.Key, g => g.First());

        public static void Cargar(Report report, string fastre)
        {
            if (string.IsNullOrWhiteSpace(fastre))
                throw new ArgumentException("FastReport: the layout text is empty.", nameof(fastre));

            XDocument doc = XDocument.Parse(fastre.TrimStart('\uFEFF'));
            XElement raiz = doc.Root!;
            if (raiz.Name.LocalName != "Report")
                throw new FormatException("FastReport: the layout's root element is <" + raiz.Name.LocalName + ">, not <Report>.");

            report.Pages.Clear();
            // Of the root element's attributes only InitialPageNumber is read here, while
            // FastReport sets the report's other properties from the root's attributes as well.
            if (raiz.Attribute("InitialPageNumber") is { } inicial && int.TryParse(inicial.Value, out int n))
                report.InitialPageNumber = n;

            var pendientes = new List<Action>();
            foreach (XElement hijo in raiz.Elements())
            {
                if (hijo.Name.LocalName == "Dictionary")
                    LeerDiccionario(report, hijo, pendientes);
                else if (Crear(hijo, pendientes) is PageBase pagina)
                    report.Pages.Add(pagina);
            }
            foreach (Action resolver in pendientes)
                resolver();
        }

        private static void LeerDiccionario(Report report, XElement dic, List<Action> pendientes)
        {
            foreach (XElement e in dic.Elements())
            {
                string nombre = (string?)e.Attribute("Name") ?? "";
                switch (e.Name.LocalName)
                {
                    // Only top-level parameters are read; a parameter element nested inside
                    // another is skipped here, though FastReport parameters can hold child
                    // parameters.
                    case "Parameter":
                        var p = report.Parameters.FindByName(nombre) ?? new Parameter(nombre);
                        p.Expression = (string?)e.Attribute("Expression") ?? "";
                        p.Description = (string?)e.Attribute("Description") ?? "";
                        if (e.Attribute("DataType")?.Value is { } tipo && Type.GetType(tipo) is { } t) p.DataType = t;
                        if (!report.Parameters.Contains(p)) report.Parameters.Add(p);
                        break;
                    case "Total":
                        var total = new Total { Name = nombre, Expression = (string?)e.Attribute("Expression") ?? "" };
                        if (Enum.TryParse((string?)e.Attribute("TotalType"), out TotalType tt)) total.TotalType = tt;
                        string? evaluador = (string?)e.Attribute("Evaluator");
                        string? imprime = (string?)e.Attribute("PrintOn");
                        pendientes.Add(() =>
                        {
                            if (!string.IsNullOrEmpty(evaluador)) total.Evaluator = report.FindObject(evaluador) as DataBand;
                            if (!string.IsNullOrEmpty(imprime)) total.PrintOn = report.FindObject(imprime) as BandBase;
                        });
                        report.Dictionary.Totals.Add(total);
                        break;
                    default:
                        // Data sources (possibly inside a connection element): a registered source of that
                        // name keeps its data and takes the layout's settings.
                        foreach (XElement fuenteXml in e.DescendantsAndSelf().Where(x => x.Name.LocalName.EndsWith("DataSource")))
                        {
                            string fuenteNombre = (string?)fuenteXml.Attribute("Name") ?? "";
                            if (fuenteNombre.Length == 0) continue;
                            if (report.Dictionary.FindDataSource(fuenteNombre) is not DataSourceBase fuente)
                            {
                                fuente = new TableDataSource { Name = fuenteNombre, Alias = fuenteNombre };
                                report.Dictionary.DataSources.Add(fuente);
                            }
                            if ((string?)fuenteXml.Attribute("Alias") is { Length: > 0 } alias) fuente.Alias = alias;
                            if ((string?)fuenteXml.Attribute("ReferenceName") is { Length: > 0 } referencia) fuente.ReferenceName = referencia;
                            if (bool.TryParse((string?)fuenteXml.Attribute("Enabled"), out bool habilitada)) fuente.Enabled = habilitada;
                        }
                        break;
                }
            }
        }

        private static Base? Crear(XElement e, List<Action> pendientes)
        {
            Base objeto = Tipos.TryGetValue(e.Name.LocalName, out Type? tipo)
                ? (Base)Activator.CreateInstance(tipo)!
                : new ReportComponentBase();

            foreach (XAttribute a in e.Attributes())
            {
                string nombre = a.Name.LocalName;
                if (nombre == "DataSource" && objeto is DataBand banda)
                {
                    string valor = a.Value;
                    pendientes.Add(() =>
                    {
                        Report? report = banda.Report;
                        if (report != null && banda.DataSource == null) banda.DataSource = report.GetDataSource(valor);
                    });
                    continue;
                }
                if (nombre == "Format" && objeto is TextObjectBase texto)
                {
                    // FastReport also has Percent, Time, Boolean and Custom formats; any such name
                    // falls to a general format here.
                    texto.Format = a.Value switch
                    {
                        "Number" => new NumberFormat(),
                        "Currency" => new CurrencyFormat(),
                        "Date" => new DateFormat(),
                        _ => new GeneralFormat()
                    };
                    continue;
                }
                Asignar(objeto, nombre.Split('.'), a.Value);
            }

            foreach (XElement hijo in e.Elements())
            {
                if (Crear(hijo, pendientes) is Base h)
                    h.Parent = objeto;
            }
            return objeto;
        }

        /// <summary>Sets a property from its .frx text; a value the stand-in cannot read (fonts, colours, images) is left at its default.</summary>
        private static void Asignar(object destino, string[] ruta, string valor)
        {
            for (int i = 0; i < ruta.Length - 1; i++)
            {
                PropertyInfo? paso = destino.GetType().GetProperty(ruta[i]);
                destino = paso?.GetValue(destino)!;
                if (destino == null) return;
            }
            PropertyInfo? prop = destino.GetType().GetProperty(ruta[^1]);
            if (prop == null || !prop.CanWrite) return;
            Type tipo = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            object? convertido;
            try
            {
                if (tipo == typeof(string)) convertido = valor;
                else if (tipo.IsEnum) convertido = Enum.Parse(tipo, valor, true);
                else if (tipo == typeof(bool) || tipo.IsPrimitive || tipo == typeof(decimal))
                    convertido = Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
                else return;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return;
            }
            prop.SetValue(destino, convertido);
        }
    }
}
