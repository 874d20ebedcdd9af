using System.Text.Json;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.Services.Impuestos;

public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
{
    /// <summary>Las salidas ordenadas por el campo Orden y, a igualdad, por número.</summary>
    private static List<SalidaExportacionDTO> Salidas(ArchivoExportacionDTO archivo)
    {
        // Sorting by Numero as well keeps fields with the same Orden in a fixed place, so the
        // cutting of a line does not depend on how the list was loaded.
        return archivo.Salidas.OrderBy(s => s.Orden).ThenBy(s => s.Numero).ToList();
    }

    /// <summary>El ancho de un renglón, que es la suma de los anchos de sus salidas.</summary>
    private static int AnchoDe(ArchivoExportacionDTO archivo)
    {
        return archivo.Salidas.Sum(AnchoDe);
    }

    private static List<SalidaExportacionDTO> SalidasDelRenglon(List<ArchivoExportacionDTO> usados, string linea)
    {
        // A line is matched to the last file whose fields add up to exactly its length. If none
        // fits, the last file is used anyway, and an empty list of files gives no fields.
        ArchivoExportacionDTO? archivo = usados.LastOrDefault(a => AnchoDe(a) == linea.Length)
            ?? usados.LastOrDefault();

        return archivo is null ? new() : Salidas(archivo);
    }

    /// <summary>Corta el renglón salida por salida, que es como lo lee nuestro
    /// generador, y anota en cada uno lo que suele estar mal.</summary>
    private static List<ImpuestosRechazoCampoDTO> PartirRenglon(string linea, List<SalidaExportacionDTO> salidas, DateTime desde, DateTime hasta)
    {
        List<ImpuestosRechazoCampoDTO> campos = new();
        int inicio = 0;

        foreach (SalidaExportacionDTO salida in salidas)
        {
            int ancho = AnchoDe(salida);
            // Short lines are cut off, not padded. A field past the end reads as empty, and a
            // field that starts inside the line takes only what is left. Desde and Hasta still
            // keep their full configured width.
            string trozo = inicio >= linea.Length ? string.Empty : linea.Substring(inicio, Math.Min(ancho, linea.Length - inicio));

            campos.Add(new ImpuestosRechazoCampoDTO
            {
                Campo = (salida.Campo ?? string.Empty).Trim(),
                Desde = inicio + 1,
                Hasta = inicio + ancho,
                Valor = trozo.Trim(),
                Aviso = AvisoDeCampo(salida.Campo, trozo.Trim(), desde, hasta)
            });

            inicio += ancho;
        }

        return campos;
    }

    /// <summary>El aviso de un campo, si lo tiene. Va por el nombre, que es la
    /// única pista: el archivo no dice qué número se espera en cada lugar.</summary>
    private static string? AvisoDeCampo(string? campo, string valor, DateTime desde, DateTime hasta)
    {
        string c = (campo ?? string.Empty).Trim().ToUpperInvariant();

        // The "?" check runs before every other one, so a field with a lost accent gets only that
        // warning, even if its CUIT or date is also wrong.
        if (valor.Contains('?'))
            return "Tiene un «?»: se perdió una ñ o un acento.";

        if (c.Contains("CUIT") && valor.Length > 0 && !CuitValido(valor))
            return "El CUIT no cierra.";

        // Only a date that parses in one of these four layouts is checked against the month. A
        // date that does not parse gets no warning here.
        if (c.Contains("FEC") && DateTime.TryParseExact(valor, new[] { "dd/MM/yyyy", "yyyyMMdd", "ddMMyyyy", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fecha))
        {
            // Hasta is the last day at midnight, and the parsed dates carry no time, so a date on
            // the last day of the month still counts as inside it.
            if (fecha < desde || fecha > hasta)
                return "Es de otro mes.";
        }

        if ((c.Contains("INGBRU") || c.Contains("INSCRIP")) && valor.Length == 0)
            return "Está vacío.";

        // Only the exact name "NOMBRE" is matched here. "CUIT" and "RAZ" are matched anywhere in
        // the name.
        if ((c.Contains("CUIT") || c.Contains("RAZ") || c == "NOMBRE") && valor.Length == 0)
            return "Está vacío.";

        return null;
    }

    /// <summary>El ancho de una salida: Hasta menos Desde más uno.</summary>
    private static int AnchoDe(SalidaExportacionDTO s)
    {
        // A field with no Desde or Hasta, or with Hasta before Desde, gets width 0. It takes up no
        // characters and does not move the start of later fields.
        return Math.Max(0, (s.Hasta ?? 0) - (s.Desde ?? 0) + 1);
    }

    /// <summary>Lee un importe aunque venga con punto de miles y coma decimal, que
    /// es como está hecho el archivo.</summary>
    private static bool LeerImporte(string texto, out decimal valor)
    {
        string t = texto.Trim();
        valor = 0;

        // Blank text counts as read, with an amount of zero, so an empty column adds nothing to a
        // sum and is not an error.
        if (t.Length == 0)
            return true;

        // El separador decimal es el que va al final; el otro, si hay uno antes, es
        // el de miles y no se cuenta.
        int coma = t.LastIndexOf(',');
        int punto = t.LastIndexOf('.');

        // The separator that comes last is the decimal one. For example, "1.234,56" becomes
        // 1234.56 and "1,234.56" also becomes 1234.56. With no comma, every comma is dropped and
        // the dot is read as decimal.
        if (coma > punto)
            t = t.Replace(".", string.Empty).Replace(',', '.');
        else
            t = t.Replace(",", string.Empty);

        return decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor);
    }

    private static List<string> PartirLineas(string texto)
    {
        List<string> lineas = texto.Replace("\r\n", "\n").Split('\n').ToList();

        // Only one trailing empty item is dropped, the one left by a final line break. Blank lines
        // inside the text are kept, so line positions stay the same.
        if (lineas.Count > 0 && lineas[lineas.Count - 1].Length == 0)
            lineas.RemoveAt(lineas.Count - 1);

        return lineas;
    }

    /// <summary>Desde y hasta del mes, con hasta en el último día de ese mes.</summary>
    private static bool LeerPeriodo(string periodo, out DateTime desde, out DateTime hasta)
    {
        hasta = default;

        // The period must be "yyyy-MM". For example, "2024-02" gives a range from the 1st of
        // February through the 29th.
        if (!DateTime.TryParseExact((periodo ?? string.Empty) + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out desde))
            return false;

        hasta = desde.AddMonths(1).AddDays(-1);

        return true;
    }

    /// <summary>El CUIT por el dígito verificador.</summary>
    private static bool CuitValido(string cuit)
    {
        string digitos = new string((cuit ?? string.Empty).Where(char.IsDigit).ToArray());

        if (digitos.Length != 11)
            return false;

        int[] pesos = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
        int suma = pesos.Select((p, i) => p * (digitos[i] - '0')).Sum();
        // Weights 5,4,3,2,7,6,5,4,3,2 apply to the first ten digits; the eleventh is the check
        // digit. If 11 minus the sum mod 11 gives 11, the check digit is 0, and if it gives 10 it
        // is 9.
        int resto = 11 - (suma % 11);
        int esperado = resto == 11 ? 0 : resto == 10 ? 9 : resto;

        return esperado == digitos[10] - '0';
    }

    private T Mal<T>(T respuesta, string mensaje) where T : QuataTia.DTOs.DTOModels.ResponseModelDTO
    {
        respuesta.Success = false;
        respuesta.Error = ServiceErrorBase.CreateParameterError(mensaje);
        return respuesta;
    }

    /// <summary>A dónde se sube el archivo, para no mandar a buscarlo bajo otro nombre.</summary>
    private static string? DondeSeSube(string via)
    {
        return via switch
        {
            "SICORE" => "SIAp › SICORE › Importar",
            "SIRE" => "Mis Aplicaciones Web › F.997",
            "A-122R" => "ARBA › A-122R › Lote de importación",
            "ARWeb" => "ARBA › ARWeb › Importar",
            "e-ARCIBA" => "AGIP › e-ARCIBA › Importar",
            "SIRCAR" => "Comarb › SIRCAR › Importar",
            "SIRCIP" => "Portal Federal Tributario › SIRCIP",
            "SIRETPER" => "Tucumán › SIRETPER",
            "DPIP San Luis" => "DPIP › Sistema tributario › Importar",
            "SIFERE" => "Comarb › SIFERE Web",
            "Portal IVA F.2051" => "ARCA › Portal IVA › Importar",
            _ => null
        };
    }

    /// <summary>El portal en el que está la vía. Es el raíz, sin la ruta del archivo.</summary>
    private static string? EnlaceDe(string via)
    {
        return via switch
        {
            "SICORE" or "SIRE" or "Portal IVA F.2051" => "https://auth.afip.gob.ar/contribuyente_/login.xhtml",
            "A-122R" or "ARWeb" => "https://web.arba.gov.ar/agentes",
            "e-ARCIBA" => "https://www.agip.gob.ar/",
            "SIRCAR" => "https://sircar.comarb.gob.ar/",
            "SIFERE" => "https://sifereweb.comarb.gob.ar/",
            "DPIP San Luis" => "https://sistematributario.dpip.sanluis.gov.ar/",
            _ => null
        };
    }

    private sealed class TotalesRango
    {
        /// <summary>La cantidad y el importe de cada agente de retención.</summary>
        public Dictionary<string, (int Cantidad, decimal Total)> Retenciones { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>La cantidad y el importe de cada percepción.</summary>
        public Dictionary<int, (int Cantidad, decimal Total)> Percepciones { get; } = new();

        public Dictionary<int, decimal> PercepcionesBrutas { get; } = new();
    }

    private sealed record Exportacion(int Numero, string Nombre);

    private sealed record ArchivoExportado(int Numero, int Numexp, string Nombre);

    private sealed class EstadoPresentacion
    {
        public string? Archivo { get; set; }

        public int? Filas { get; set; }

        public decimal? Total { get; set; }

        public string? Codificacion { get; set; }

        public DateTime? GeneradoEl { get; set; }

        public DateTime? PresentadaEl { get; set; }

        public string? Constancia { get; set; }

        public string? Usuario { get; set; }

        public List<ImpuestosControlDTO> Controles { get; set; } = new();
    }

    private sealed record ColumnaSumada(string Campo, decimal Suma);

    private sealed record Medicion(int Filas, List<ColumnaSumada> Sumas);
}
