using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Comunes;

namespace SabioAPI.Services.Domain;

#region Clases auxiliares

/// <summary>
/// Describe una columna del informe tabular: qué campo del DataTable usa y cómo se presenta.
/// </summary>
public sealed class ColumnaReporteTabular
{
    /// <summary>Nombre de la columna en el DataTable.</summary>
    public required string Nombre { get; init; }

    /// <summary>Texto que se muestra en la cabecera de la columna.</summary>
    public required string Etiqueta { get; init; }

    /// <summary>Ancho relativo de la columna, en 1/100 del espacio útil de informe.</summary>
    public required int Ancho { get; init; }

    /// <summary>
    /// Formato de presentación del campo de datos. Valores habituales:
    /// "n2" (número, 2 decimales), "c2" (cantidad/dinero), "dd/MM/yyyy" (fecha).
    /// Cualquier otro valor no vacío se presenta como número.
    /// </summary>
    public string? Formato { get; init; }

    /// <summary>Si es <c>true</c>, la columna no se suma en el pie (códigos, secuenciales).</summary>
    public bool NoSumar { get; init; }

    /// <summary>Si es <c>true</c>, la columna agrupa y se excluye de la tabla de datos.</summary>
    public bool Grupo { get; init; }
}

/// <summary>
/// Parámetros opcionales del informe tabular.
/// </summary>
public sealed class OpcionesReporteTabular
{
    /// <summary>Título del informe.</summary>
    public string? Titulo { get; init; }

    /// <summary>
    /// Subtitulo del encabezado.
    /// Si no se informa, se arma solo a partir de <see cref="Filtros"/>.
    /// </summary>
    public string? Subtitulo { get; init; }

    /// <summary>
    /// Texto de la izquierda del pie de página. Si no se informa, se usa la fecha y hora actual.
    /// </summary>
    public string? PieDePagina { get; init; }

    /// <summary>Si es <c>true</c>, el informe se imprime en formato apaisado.</summary>
    public bool Apaisada { get; init; }

    /// <summary>Tamaño de fuente de la tabla, en puntos. Si no es positivo, se usa 7.</summary>
    public float FontSize { get; init; }

    /// <summary>Si es <c>true</c>, no se imprime la banda de totales.</summary>
    public bool SinTotales { get; init; }

    /// <summary>
    /// Filtros de la corrida para armar el Subtitulo cuando no se informa uno.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Filtros { get; init; } = [];

    /// <summary>
    /// Número de hoja en el que arranca la paginación (el <c>InitialPageNumber</c> del reporte).
    /// Cuando es mayor a cero, el Subtitulo se precede con la leyenda
    /// "<c>Hoja [Page#]</c>", que FastReport sustituye en runtime por el número de cada hoja,
    /// empezando en este valor.
    /// </summary>
    public int HojaInicial { get; init; }

    /// <summary>
    /// Diseño del sistema asociado al informe.
    /// </summary>
    public FuncionesComunes.EReportesSistema? DisenoGuardado { get; init; }

    /// <summary>
    /// Parámetros propios del informe, con los valores ya calculados.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Parametros { get; init; } =
        new Dictionary<string, object?>();
}

#endregion

/// <summary>
/// Arma la definición XML de un informe tabular genérico de FastReport Open, a partir de un
/// <see cref="DataTable"/>. La salida es el texto del .frx.
/// </summary>
/// <remarks>
/// El informe tiene una banda de encabezado con título, logo y Subtitulo, una banda de datos
/// para el DataTable, una banda de totales calculada por FastReport, y un pie de página con
/// la numeración.
/// </remarks>
public static class ReporteTabularBuilder
{
    private const float Centimetro = 37.795277f;
    private const float Milimetro = 3.7795277f;
    private const float A4Ancho = 210f;   // mm
    private const float A4Alto = 297f;    // mm
    private static readonly float Margen = 3f * Milimetro;

    private static readonly HashSet<Type> Numericos = new() { typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(float), typeof(short), typeof(byte) };
    private static readonly HashSet<Type> Sumables = new() { typeof(decimal), typeof(double) };

    /// <summary>
    /// Columna del DataTable que nunca se totaliza aunque su tipo lo permita.
    /// </summary>
    private const string ColumnaSinTotalPorNombre = "ALICU";

    /// <summary>Construye el XML de un informe tabular. El DataTable se intercala tal cual viene.</summary>
    public static string Construir(DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas, OpcionesReporteTabular? opciones)
    {
        // Null inputs fail here, before any XML is written. A null `opciones` gets all defaults
        // instead: portrait, 7 pt font, totals shown, no page counter.
        ArgumentNullException.ThrowIfNull(tabla);
        ArgumentNullException.ThrowIfNull(columnas);
        opciones ??= new OpcionesReporteTabular();

        // A zero or negative FontSize falls back to 7 pt. Headings use the font size plus 1, group
        // values plus 2 and group labels plus 3.
        float fuente = opciones.FontSize > 0 ? opciones.FontSize : 7f;
        // Landscape just swaps the A4 sides, so page width is 297 and height 210.
        float anchoPagina = opciones.Apaisada ? A4Alto : A4Ancho;
        float altoPagina = opciones.Apaisada ? A4Ancho : A4Alto;
        // Subtracting both margins gives the band width. Portrait: 210 − 2 × 11.3386 ≈ 187.32;
        // landscape: 297 − 22.68 ≈ 274.32.
        float anchoBanda = anchoPagina - Margen * 2f;
        // Multiplying by Milimetro turns the band width into report units. Portrait: 187.32 ×
        // 3.7795 ≈ 708 units, used as the Width of every band.
        float anchoBandaGralCm = anchoBanda * Milimetro;
        // This is the budget the column `Ancho` percentages share. Portrait: 187.32 / 10 ≈ 18.73,
        // so a column with Ancho 30 gets about 5.62 cm. ColumnasImprimibles repeats this formula,
        // and both must stay equal or the totals and the printed columns drift apart.
        float anchoUtilCm = anchoBanda / 10f;
        string subtituloArmado = ArmarSubtitulo(opciones);
        bool conHoja = opciones.HojaInicial > 0;
        // `[Page#]` is a FastReport macro filled in on each page. `InitialPageNumber`, written
        // below under the same condition, makes it start at HojaInicial.
        string subtitulo = conHoja ? $"<b>Hoja [Page#] - {subtituloArmado}</b>" : subtituloArmado;
        // This value goes unscaled into the Top of the column headings, so it is 1 or 2 report
        // units, not centimetres.
        float topeEncabezado = string.IsNullOrEmpty(subtituloArmado) ? 1f : 2f;

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
        sb.Append("<Report ScriptLanguage=\"CSharp\"");
        if (conHoja) sb.Append($" InitialPageNumber=\"{opciones.HojaInicial}\"");
        sb.Append(">\r\n");

        // The Dictionary must come before the page. Its Total names (`tot<Nombre>`) are what the
        // footer cells in EscribirDatos refer to.
        EscribirDiccionario(sb, tabla, columnas, opciones);

        sb.Append("  <ReportPage Name=\"Page1\"");
        Atributo(sb, "Landscape", opciones.Apaisada ? "true" : null);
        Numero(sb, "PaperWidth", anchoPagina);
        Numero(sb, "PaperHeight", altoPagina);
        Numero(sb, "LeftMargin", Margen);
        Numero(sb, "RightMargin", Margen);
        Numero(sb, "TopMargin", Margen);
        Numero(sb, "BottomMargin", Margen);
        sb.Append(">\r\n");

        EscribirEncabezado(sb, anchoBandaGralCm, subtitulo, opciones);
        EscribirDatos(sb, tabla, columnas, opciones, anchoBandaGralCm, anchoUtilCm, fuente, topeEncabezado);
        EscribirPie(sb, anchoBandaGralCm, opciones);

        sb.Append("  </ReportPage>\r\n");
        sb.Append("</Report>");

        return sb.ToString();
    }

    #region Secciones del XML

    /// <summary>Declara la fuente de datos con las columnas del DataTable y los totales de las columnas totalizables.</summary>
    private static void EscribirDiccionario(StringBuilder sb, DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas, OpcionesReporteTabular opciones)
    {
        sb.Append("  <Dictionary>\r\n");
        sb.Append("    <TableDataSource Name=\"dt\" ReferenceName=\"Data.dt\" DataType=\"System.Int32\" Enabled=\"true\">\r\n");
        foreach (DataColumn col in tabla.Columns)
            sb.Append($"      <Column Name=\"{Esc(col.ColumnName)}\" DataType=\"{col.DataType.FullName}\"/>\r\n");
        sb.Append("    </TableDataSource>\r\n");

        if (!opciones.SinTotales)
        {
            // Grouping counts only when a column marked Grupo exists in the DataTable. This is the
            // same test EscribirDatos uses, so PrintOn points at DataFooter1 exactly when the
            // group band exists.
            bool hayGrupo = columnas.Any(c => c.Grupo && tabla.Columns.Contains(c.Nombre));
            string printOn = hayGrupo ? " PrintOn=\"DataFooter1\"" : string.Empty;

            // Totals are declared only for columns that actually print. Otherwise a Total could
            // exist for a column cut off by the right margin.
            foreach (ColumnaReporteTabular col in ColumnasImprimibles(tabla, columnas, opciones))
            {
                if (!EsTotalizable(tabla, col)) continue;
                // The name `tot<Nombre>` must match the `[tot<Nombre>]` text built in
                // EscribirDatos. Evaluator Data1 makes the total count one value per data row.
                sb.Append($"    <Total Name=\"tot{Esc(col.Nombre)}\" Expression=\"[dt.{Esc(col.Nombre)}]\" Evaluator=\"Data1\"{printOn}/>\r\n");
            }
        }

        sb.Append("  </Dictionary>\r\n");
    }

    /// <summary>
    /// Banda de encabezado: título a la derecha y logo a la izquierda,
    /// con el Subtitulo debajo cuando lo hay.
    /// </summary>
    private static void EscribirEncabezado(StringBuilder sb, float anchoBanda, string subtitulo, OpcionesReporteTabular opciones)
    {
        // An empty or null Titulo shows "Informe Genérico".
        string titulo = string.IsNullOrEmpty(opciones.Titulo) ? "Informe Genérico" : opciones.Titulo;

        sb.Append("    <PageHeaderBand Name=\"PageHeader1\"");
        Numero(sb, "Width", anchoBanda);
        Numero(sb, "Height", 3.5f * Centimetro);
        sb.Append(" CanGrow=\"true\">\r\n");

        sb.Append("      <TextObject Name=\"tituloReporte\"");
        Numero(sb, "Left", 5f * Centimetro);
        Numero(sb, "Top", 0f);
        Numero(sb, "Width", 14f * Centimetro);
        Numero(sb, "Height", 2f * Centimetro);
        sb.Append($" Text=\"{Esc(titulo)}\"");
        sb.Append(" HorzAlign=\"Center\" VertAlign=\"Center\" Border.Lines=\"Bottom\" CanGrow=\"true\"");
        sb.Append(" Font=\"Arial, 12pt, style=Bold\"/>\r\n");

        sb.Append("      <PictureObject Name=\"logo\"");
        Numero(sb, "Left", 0f);
        Numero(sb, "Top", 0f);
        Numero(sb, "Width", 5f * Centimetro);
        Numero(sb, "Height", 2f * Centimetro);
        sb.Append(" SizeMode=\"Zoom\" Image=\"\"/>\r\n");

        if (!string.IsNullOrEmpty(subtitulo))
        {
            sb.Append("      <TextObject Name=\"subtituloReporte\"");
            Numero(sb, "Left", 0f);
            Numero(sb, "Top", 2f * Centimetro);
            Numero(sb, "Width", 19f * Centimetro);
            Numero(sb, "Height", 1.5f * Centimetro);
            // Esc turns the `<b>` tags into entities inside the attribute. The XML reader restores
            // them, and TextRenderType="HtmlTags" then renders them as bold.
            sb.Append($" Text=\"{Esc(subtitulo)}\"");
            sb.Append(" HorzAlign=\"Center\" VertAlign=\"Center\" Border.Lines=\"Bottom\"");
            sb.Append(" TextRenderType=\"HtmlTags\" CanGrow=\"true\" Font=\"Arial, 10pt\"/>\r\n");
        }

        sb.Append("    </PageHeaderBand>\r\n");
    }

    /// <summary>
    /// Banda de datos con la tabla. El ancho de cada columna se toma del valor 1/100 que
    /// recibe, pero acotado a la página: una columna que se
    /// pasa del margen derecho rompe el diseño por completo.
    /// </summary>
    private static void EscribirDatos(StringBuilder sb, DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas, OpcionesReporteTabular opciones, float anchoBanda, float anchoUtilCm, float fuente, float topeEncabezado)
    {
        // This is the same filter and width cap the Dictionary used, so the `tot<Nombre>` cells
        // line up with the declared Totals.
        List<ColumnaReporteTabular> visibles = ColumnasImprimibles(tabla, columnas, opciones).ToList();
        // Group columns keep their order in `columnas`. That order fixes both the Condition and
        // the layout of the group header.
        List<ColumnaReporteTabular> grupos = columnas.Where(c => c.Grupo && tabla.Columns.Contains(c.Nombre)).ToList();

        var cabeceras = new StringBuilder();
        var celdas = new StringBuilder();
        var totales = new StringBuilder();

        float posicionCm = 0f;
        int i = 0;
        foreach (ColumnaReporteTabular col in visibles)
        {
            float anchoCm = anchoUtilCm / 100f * col.Ancho;
            // This clamp keeps the last column inside the right edge. Example: at 15 cm used of
            // 18.73, an Ancho of 30 (5.62 cm) is cut to 3.73 cm. Later columns were already
            // dropped by ColumnasImprimibles.
            if (posicionCm + anchoCm > anchoUtilCm)
                anchoCm = anchoUtilCm - posicionCm;

            // Indexing is safe because ColumnasImprimibles only yields names the DataTable
            // contains.
            Type tipo = tabla.Columns[col.Nombre].DataType;
            string alineacionCab = Numericos.Contains(tipo) ? "Right" : tipo == typeof(DateTime) ? "Center" : "Left";
            string alineacionDato = Numericos.Contains(tipo) ? "Right" : tipo == typeof(DateTime) || tipo == typeof(bool) ? "Center" : "Left";

            cabeceras.Append($"      <TextObject Name=\"cab{i}\"");
            Numero(cabeceras, "Left", Centimetro * posicionCm);
            Numero(cabeceras, "Top", topeEncabezado);
            Numero(cabeceras, "Width", Centimetro * anchoCm);
            Numero(cabeceras, "Height", 0.8f * Centimetro);
            cabeceras.Append($" Text=\"{Esc(col.Etiqueta)}\"");
            cabeceras.Append($" HorzAlign=\"{alineacionCab}\" VertAlign=\"Center\"");
            cabeceras.Append(" WordWrap=\"false\" CanGrow=\"false\" CanShrink=\"true\" Fill.Color=\"Beige\"");
            cabeceras.Append($" Font=\"Arial, {Fmt(fuente + 1f)}pt, style=Bold\"/>\r\n");

            celdas.Append($"      <TextObject Name=\"dato{i}\"");
            Numero(celdas, "Left", Centimetro * posicionCm);
            Numero(celdas, "Top", 0f);
            Numero(celdas, "Width", Centimetro * anchoCm);
            Numero(celdas, "Height", 0.5f * Centimetro);
            celdas.Append($" Text=\"[dt.{Esc(col.Nombre)}]\"");
            celdas.Append(Formato(col.Formato));
            celdas.Append($" HorzAlign=\"{alineacionDato}\" VertAlign=\"Center\"");
            celdas.Append(" WordWrap=\"false\" CanGrow=\"false\" CanShrink=\"true\"");
            celdas.Append($" Font=\"Arial, {Fmt(fuente)}pt\"/>\r\n");

            // Total cells are only emitted for columns that also got a Total in the Dictionary
            // (same SinTotales and EsTotalizable checks). A cell referring to an undeclared Total
            // would break the report.
            if (!opciones.SinTotales && EsTotalizable(tabla, col))
            {
                totales.Append($"      <TextObject Name=\"tot{i}\"");
                Numero(totales, "Left", Centimetro * posicionCm);
                Numero(totales, "Top", 0f);
                Numero(totales, "Width", Centimetro * anchoCm);
                Numero(totales, "Height", 1f * Centimetro);
                totales.Append($" Text=\"[tot{Esc(col.Nombre)}]\"");
                totales.Append(" Format=\"Number\" Format.UseLocale=\"true\"");
                totales.Append(" HorzAlign=\"Right\" VertAlign=\"Center\" WordWrap=\"true\" CanBreak=\"false\" AutoShrink=\"FontWidth\"");
                totales.Append($" Font=\"Arial, {Fmt(fuente)}pt, style=Bold\"/>\r\n");
            }

            // `i` numbers the objects so their names stay unique across the heading, data and
            // total cells of the same column.
            posicionCm += anchoCm;
            i++;
        }

        // When there are groups, this opens a GroupHeaderBand that stays open. The DataBand is
        // written inside it and the band is closed at the end of this method.
        if (grupos.Count > 0)
            EscribirCabeceraGrupo(sb, tabla, grupos, anchoBanda, fuente);

        sb.Append("    <DataBand Name=\"Data1\" DataSource=\"dt\"");
        Numero(sb, "Width", anchoBanda);
        Numero(sb, "Height", 0.4f * Centimetro);
        sb.Append(">\r\n");

        // When grouping, rows are sorted by the first printed column.
        if (grupos.Count > 0 && visibles.Count > 0)
            sb.Append($"      <Sort>\r\n        <Sort Expression=\"[dt.{Esc(visibles[0].Nombre)}]\"/>\r\n      </Sort>\r\n");

        sb.Append(celdas);

        sb.Append("      <DataHeaderBand Name=\"DataHeader1\"");
        Numero(sb, "Width", anchoBanda);
        Numero(sb, "Height", 0.8f * Centimetro);
        sb.Append(" Border.Lines=\"Bottom\" RepeatOnEveryPage=\"true\">\r\n");
        sb.Append(cabeceras);
        sb.Append("      </DataHeaderBand>\r\n");

        if (!opciones.SinTotales)
        {
            sb.Append("      <DataFooterBand Name=\"DataFooter1\"");
            Numero(sb, "Width", anchoBanda);
            Numero(sb, "Height", 1f * Centimetro);
            // Without groups the footer is pushed to the bottom of the page. With groups it
            // follows each group's data.
            sb.Append(grupos.Count > 0
                ? " Border.Lines=\"Top, Bottom\" RepeatOnEveryPage=\"true\">\r\n"
                : " Border.Lines=\"Top, Bottom\" PrintOnBottom=\"true\" RepeatOnEveryPage=\"true\">\r\n");
            sb.Append("        <TextObject Name=\"lblTotales\"");
            Numero(sb, "Left", 0f);
            Numero(sb, "Top", 0f);
            Numero(sb, "Width", 2f * Centimetro);
            Numero(sb, "Height", 1f * Centimetro);
            sb.Append(" Text=\"TOTALES\" HorzAlign=\"Left\" VertAlign=\"Center\"");
            sb.Append($" Font=\"Arial, {Fmt(fuente)}pt, style=Bold\"/>\r\n");
            sb.Append(totales);
            sb.Append("      </DataFooterBand>\r\n");
        }

        sb.Append("    </DataBand>\r\n");

        if (grupos.Count > 0)
            sb.Append("    </GroupHeaderBand>\r\n");
    }

    /// <summary>
    /// Cabecera de grupo: muestra la etiqueta y el valor de cada columna marcada como grupo.
    /// </summary>
    private static void EscribirCabeceraGrupo(StringBuilder sb, DataTable tabla, IReadOnlyList<ColumnaReporteTabular> grupos, float anchoBanda, float fuente)
    {
        // Every group field is concatenated into one condition, so a new group starts whenever any
        // of them changes. Example: `Convert.ToString([dt.A]) + "|" + Convert.ToString([dt.B])`.
        string condicion = string.Join(" + \"|\" + ", grupos.Select(g => $"Convert.ToString([dt.{g.Nombre}])"));

        sb.Append("    <GroupHeaderBand Name=\"CabeceraGrupo\"");
        Numero(sb, "Width", anchoBanda);
        Numero(sb, "Height", 1.5f * Centimetro);
        sb.Append($" CanGrow=\"true\" Condition=\"{Esc(condicion)}\">\r\n");

        float posicionCm = 0f;
        int i = 0;
        foreach (ColumnaReporteTabular grupo in grupos)
        {
            Type tipo = tabla.Columns[grupo.Nombre].DataType;
            string alineacionCab = Numericos.Contains(tipo) ? "Right" : tipo == typeof(DateTime) ? "Center" : "Left";
            string alineacionDato = Numericos.Contains(tipo) ? "Right" : tipo == typeof(DateTime) || tipo == typeof(bool) ? "Center" : "Left";

            sb.Append($"      <TextObject Name=\"grpCab{i}\"");
            Numero(sb, "Left", Centimetro * posicionCm);
            Numero(sb, "Top", 0.5f * Centimetro);
            Numero(sb, "Width", 3f * Centimetro);
            Numero(sb, "Height", 1f * Centimetro);
            sb.Append($" Text=\"{Esc(grupo.Etiqueta)}\"");
            sb.Append($" HorzAlign=\"{alineacionCab}\" VertAlign=\"Center\"");
            sb.Append(" WordWrap=\"false\" CanGrow=\"false\" CanShrink=\"true\" Fill.Color=\"Beige\"");
            sb.Append($" Font=\"Arial, {Fmt(fuente + 3f)}pt, style=Bold\"/>\r\n");

            // Each label takes 3 cm and its value starts 0.5 cm later. With several groups, the
            // next label begins after the 10 cm value box of the previous group.
            posicionCm += 3f;

            sb.Append($"      <TextObject Name=\"grpDato{i}\"");
            Numero(sb, "Left", Centimetro * (posicionCm + 0.5f));
            Numero(sb, "Top", 0.5f * Centimetro);
            Numero(sb, "Width", 10f * Centimetro);
            Numero(sb, "Height", 1f * Centimetro);
            sb.Append($" Text=\"[dt.{Esc(grupo.Nombre)}]\"");
            sb.Append(Formato(grupo.Formato));
            sb.Append($" HorzAlign=\"{alineacionDato}\" VertAlign=\"Center\" CanGrow=\"true\" CanShrink=\"true\"");
            sb.Append($" Font=\"Arial, {Fmt(fuente + 2f)}pt, style=Bold\"/>\r\n");

            posicionCm += 10.5f;
            i++;
        }
    }

    /// <summary>
    /// Pie de página: texto a la izquierda (o la fecha y hora actual si no se pasó) y la
    /// fecha y el número de hoja a la derecha.
    /// </summary>
    private static void EscribirPie(StringBuilder sb, float anchoBanda, OpcionesReporteTabular opciones)
    {
        // The fallback uses the server's current culture and the time at which the XML is built,
        // not the time it is printed.
        string piePagina = string.IsNullOrEmpty(opciones.PieDePagina)
            ? DateTime.Now.ToString("g", CultureInfo.CurrentCulture)
            : opciones.PieDePagina;

        sb.Append("    <PageFooterBand Name=\"PageFooter1\"");
        Numero(sb, "Width", anchoBanda);
        Numero(sb, "Height", 1f * Centimetro);
        sb.Append(">\r\n");

        sb.Append("      <TextObject Name=\"pieIzq\"");
        Numero(sb, "Left", 0f);
        Numero(sb, "Top", 0f);
        Numero(sb, "Width", 8f * Centimetro);
        Numero(sb, "Height", 1f * Centimetro);
        sb.Append($" Text=\"{Esc(piePagina)}\"");
        sb.Append(" HorzAlign=\"Left\" VertAlign=\"Center\" Font=\"Arial, 7pt, style=Italic\"/>\r\n");

        sb.Append("      <TextObject Name=\"pieDer\"");
        Numero(sb, "Left", anchoBanda - 10f * Centimetro);
        Numero(sb, "Top", 0f);
        Numero(sb, "Width", 10f * Centimetro);
        Numero(sb, "Height", 1f * Centimetro);
        // `[Date]`, `[Page#]` and `[TotalPages#]` are FastReport macros. `[TotalPages#]` makes
        // FastReport run two passes.
        sb.Append(" Text=\"Fecha: [Date]                    Hoja [Page#] / [TotalPages#]\"");
        sb.Append(" HorzAlign=\"Right\" VertAlign=\"Center\" Font=\"Arial, 7pt, style=Italic\"/>\r\n");

        sb.Append("    </PageFooterBand>\r\n");
    }

    #endregion

    #region Utilitarios

    /// <summary>
    /// Columnas que de verdad se imprimen: las que el DataTable trae y caben dentro del margen.
    /// Compartido por el diccionario (totales) y la banda de datos, para que ambos coincidan.
    /// </summary>
    private static IEnumerable<ColumnaReporteTabular> ColumnasImprimibles(DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas, OpcionesReporteTabular opciones)
    {
        // This must match anchoUtilCm in Construir. The two are computed separately.
        float anchoUtilCm = ((opciones.Apaisada ? A4Alto : A4Ancho) - Margen * 2f) / 10f;
        float linea = 0f;
        foreach (ColumnaReporteTabular col in columnas)
        {
            // Group columns and names missing from the DataTable are skipped without error.
            if (col.Grupo || !tabla.Columns.Contains(col.Nombre)) continue;
            // Once the line is full, every remaining column is dropped. A column that only partly
            // fits is still returned, and its width is cut to the remaining space.
            if (linea >= anchoUtilCm) continue;

            float ancho = anchoUtilCm / 100f * col.Ancho;
            if (linea + ancho > anchoUtilCm) ancho = anchoUtilCm - linea;

            yield return col;
            // This adds the clamped width, so `linea` never goes past anchoUtilCm and the check
            // above ends the list exactly at the margin.
            linea += ancho;
        }
    }

    /// <summary>
    /// Si una columna totaliza o no. Se excluyen las columnas marcadas con
    /// <see cref="ColumnaReporteTabular.NoSumar"/>, la columna <see cref="ColumnaSinTotalPorNombre"/>
    /// y los tipos que no admiten suma.
    /// </summary>
    private static bool EsTotalizable(DataTable tabla, ColumnaReporteTabular col)
    {
        if (col.NoSumar) return false;
        // The name is compared ignoring case, so "alicu" is excluded as well.
        if (string.Equals(col.Nombre, ColumnaSinTotalPorNombre, StringComparison.OrdinalIgnoreCase)) return false;
        // Only decimal and double are totalled. Integer columns such as codes or sequence numbers
        // never get a total even without NoSumar.
        return tabla.Columns.Contains(col.Nombre) && Sumables.Contains(tabla.Columns[col.Nombre].DataType);
    }

    /// <summary>
    /// Unknown non-empty formats fall back to Number. Both date patterns become the locale's short
    /// date ("d"), so the given pattern itself is not applied.
    /// </summary>
    private static string Formato(string? formato) => formato switch
    {
        null or "" => string.Empty,
        "n2" or "n" => " Format=\"Number\" Format.UseLocale=\"true\"",
        "n4" => " Format=\"Number\" Format.UseLocale=\"true\" Format.DecimalDigits=\"4\"",
        "c2" or "c" => " Format=\"Currency\" Format.UseLocale=\"true\"",
        "c4" => " Format=\"Currency\" Format.UseLocale=\"true\" Format.DecimalDigits=\"4\"",
        "dd/MM/yyyy" or "dd/MM/yy" => " Format=\"Date\" Format.Format=\"d\"",
        _ => $" Format=\"Number\" Format.UseLocale=\"true\"",
    };

    /// <summary>
    /// A null or empty value leaves the attribute out entirely, so FastReport's default applies.
    /// </summary>
    private static void Atributo(StringBuilder sb, string nombre, string? valor)
    {
        if (!string.IsNullOrEmpty(valor))
            sb.Append($" {nombre}=\"{valor}\"");
    }

    private static void Numero(StringBuilder sb, string nombre, float valor)
    {
        sb.Append($" {nombre}=\"{Fmt(valor)}\"");
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the server locale; four
    /// decimals at most. Example: 11.33858 becomes "11.3386".
    /// </summary>
    private static string Fmt(float valor) => valor.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// El Subtitulo del informe. Se devuelve exactamente tal como lo armó el caller con
    /// <see cref="OpcionesReporteTabular.Subtitulo"/>, sin reemplazar nada.
    /// 
    /// Si no se pasó Subtitulo, cae al <see cref="OpcionesReporteTabular.Filtros"/> como
    /// fallback, separados por <c>|</c>. Los filtros sin valor se muestran sin los dos puntos.
    /// </summary>
    internal static string ArmarSubtitulo(OpcionesReporteTabular opciones)
    {
        // A non-empty Subtitulo wins, and Filtros are then ignored completely.
        if (!string.IsNullOrEmpty(opciones.Subtitulo))
            return opciones.Subtitulo;

        return TextoFiltros(opciones.Filtros);
    }

    public static string TextoFiltros(IReadOnlyList<KeyValuePair<string, string>>? filtros)
    {
        if (filtros is null || filtros.Count == 0) return string.Empty;

        // Keys and values are escaped here because the result is HTML for HtmlTags rendering. The
        // whole string is escaped again when it goes into the XML attribute. A filter with an
        // empty value shows only its bold key, without the colon.
        IEnumerable<string> items = filtros.Select(f => $"<b>{Esc(f.Key)}{(string.IsNullOrEmpty(f.Value) ? "" : ":")}</b> {Esc(f.Value)}");
        return string.Join(" <b>|</b> ", items);
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ', which makes the text usable
    /// inside the double-quoted attributes written here. Null becomes empty.
    /// </summary>
    private static string Esc(string? texto) => SecurityElement.Escape(texto ?? string.Empty) ?? string.Empty;

    #endregion
}
