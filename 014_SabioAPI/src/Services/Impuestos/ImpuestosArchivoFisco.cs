/*
 * Parses a delimited tax-withholding export into FilaDelFisco rows. Leer guesses the separator
 * from the header, normalizes header cells with Normal and finds each column with Buscar by label.
 * Each later line is split with Partir, and a row whose amount does not parse is counted as
 * skipped instead of failing the file. Error is set only when there is no data line or the CUIT or
 * amount column is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SabioAPI.Services.Impuestos;

/// <summary>
/// Only Cuit and Importe are always filled; the other fields are null when their column is absent,
/// the row is short, or the date does not parse.
/// </summary>
public sealed record FilaDelFisco(DateTime? Fecha, string Cuit, string? Agente, string? Impuesto, string? Certificado, decimal Importe);

public static class ImpuestosArchivoFisco
{
    // Los organismos cambian el nombre de la columna de cada cosa. Se matchea por etiqueta, no por posición.
    private static readonly string[] ColCuit = ["cuit"];
    /// <summary>
    /// Labels are tried in list order, so specific ones come before generic ones. With both "fecha
    /// emision" and "fecha de retencion" columns, the retention date wins, and bare "fecha" is the
    /// last resort.
    /// </summary>
    private static readonly string[] ColFecha = ["fecha de retencion", "fecha retencion", "fecha de percepcion", "fecha emision", "fecha de emision", "fecha"];
    private static readonly string[] ColImporte = ["importe retenido", "importe de la retencion", "monto retenido", "importe", "monto", "retenido", "percibido"];
    private static readonly string[] ColCertificado = ["numero de certificado", "nro certificado", "certificado", "numero comprobante", "comprobante", "constancia"];
    private static readonly string[] ColImpuesto = ["impuesto", "jurisdiccion", "regimen"];
    private static readonly string[] ColAgente = ["denominacion", "razon social", "agente", "apellido y nombre", "nombre"];

    public static (List<FilaDelFisco> Filas, int Omitidas, string? Error) Leer(string contenido)
    {
        // The byte order mark is dropped, CRLF becomes LF and blank lines are removed, so a
        // trailing newline adds no empty row.
        List<string> lineas = (contenido ?? string.Empty).TrimStart('\uFEFF')
                                                .Replace("\r\n", "\n").Split('\n')
                                                .Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (lineas.Count < 2)
        {
            return ([], 0, "El archivo está vacío o no tiene encabezado.");
        }

        char sep = DeducirSeparador(lineas[0]);
        List<string> encabezado = Partir(lineas[0], sep).Select(Normal).ToList();

        int iCuit = Buscar(encabezado, ColCuit);
        int iImporte = Buscar(encabezado, ColImporte);
        if (iCuit < 0 || iImporte < 0)
        {
            return ([], 0, "No encuentro las columnas de CUIT e importe. Mandá el archivo tal cual lo baja el organismo.");
        }
        int iFecha = Buscar(encabezado, ColFecha);
        int iCertif = Buscar(encabezado, ColCertificado);
        int iImpues = Buscar(encabezado, ColImpuesto);
        int iAgente = Buscar(encabezado, ColAgente);

        List<FilaDelFisco> filas = new();
        int omitidas = 0;
        foreach (string linea in lineas.Skip(1))
        {
            List<string> celdas = Partir(linea, sep);
            // The row must reach both required columns: with CUIT at 0 and amount at 4, it needs
            // at least 5 cells.
            if (celdas.Count <= Math.Max(iCuit, iImporte) || !LeerImporte(celdas[iImporte], out decimal importe))
            {
                omitidas++; continue;
            }

            filas.Add(new FilaDelFisco(
                iFecha >= 0 && iFecha < celdas.Count ? LeerFecha(celdas[iFecha]) : null,
                celdas[iCuit].Trim(),
                iAgente >= 0 && iAgente < celdas.Count ? celdas[iAgente].Trim() : null,
                iImpues >= 0 && iImpues < celdas.Count ? celdas[iImpues].Trim() : null,
                iCertif >= 0 && iCertif < celdas.Count ? celdas[iCertif].Trim() : null,
                importe));
        }
        return (filas, omitidas, null);
    }

    private static char DeducirSeparador(string encabezado)
    {
        char[] candidatos = [';', '\t', '|', ','];
        // OrderByDescending is stable, so on a tie the earlier candidate wins, and a header with
        // none of them yields ';'.
        return candidatos.OrderByDescending(c => encabezado.Count(x => x == c)).First();
    }

    private static List<string> Partir(string linea, char separador)
    {
        List<string> celdas = new();
        StringBuilder actual = new();
        bool comillas = false;
        foreach (char c in linea)
        {
            if (c == '"')
            {
                comillas = !comillas;
            }
            else if (c == separador && !comillas)
            {
                celdas.Add(actual.ToString()); actual.Clear();
            }
            else
            {
                actual.Append(c);
            }
        }
        // The last cell is added after the loop, so a line always gives at least one cell. Quote
        // characters are never kept, and a doubled quote toggles twice and vanishes.
        celdas.Add(actual.ToString());
        return celdas;
    }

    private static int Buscar(List<string> encabezado, string[] nombres)
    {
        foreach (string n in nombres)
        {
            // This is a substring match on the normalized header, so "cuit del agente" matches
            // "cuit", and the leftmost matching header wins.
            int i = encabezado.FindIndex(e => e.Contains(n, StringComparison.Ordinal));
            if (i >= 0)
            {
                return i;
            }
        }
        return -1;
    }

    private static DateTime? LeerFecha(string texto)
    {
        // Only these exact formats are accepted, with no time part. Anything else gives a null
        // date and the row is still kept.
        return DateTime.TryParseExact(texto.Trim(), new[] { "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yy" },
                                      System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d)
               ? d : (DateTime?)null;
    }

    private static bool LeerImporte(string texto, out decimal valor)
    {
        string t = texto.Trim().Replace("$", "").Replace(" ", "");
        int ult_coma = t.LastIndexOf(',');
        int ult_punto = t.LastIndexOf('.');
        // When the last comma comes after the last dot, the comma is the decimal mark, so "$
        // 1.234,56" becomes "1234.56". Otherwise commas are dropped as thousands separators, so
        // "1,234.56" becomes "1234.56", while "1.234" stays 1.234.
        t = ult_coma > ult_punto ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
        return decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor);
    }

    // Minúsculas y sin tildes, para comparar los encabezados con las etiquetas conocidas.
    private static string Normal(string texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the loop
        // drops the marks, so "Número" becomes "numero".
        string s = texto.Trim().Normalize(System.Text.NormalizationForm.FormD);
        StringBuilder sb = new(s.Length);
        foreach (char c in s)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }
}
