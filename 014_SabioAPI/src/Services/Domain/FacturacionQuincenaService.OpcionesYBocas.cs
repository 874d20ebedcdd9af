/*
 * Prepares the settings for one invoicing run and splits remito lines into the groups that become
 * vouchers. OpcionesFacturaAsync resolves the main voucher code and an optional second code. For
 * each one it loads its config and IVA book value, and parses a Boca map with MapaBocas.
 * PartirPorBoca uses a map and its error text to group lines by the remito's point of sale into
 * TrozoBoca chunks. PartirPorLimite, Ver and Fac then shape those chunks into Emision records.
 * LotesEnCurso is static, so every instance and thread shares the same progress table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuataTia.DTOs.FacturacionQuincena;
using SabioAPI.Services.Afip;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
{
    /// <summary>
    /// Amounts at or below this count as zero. Ver uses it to find lines with nothing left to
    /// apply.
    /// </summary>
    private static readonly decimal Tolerancia = 0.0001m;
    private static readonly CultureInfo Cultura = new("es-AR");

    #region Opciones de la corrida

    /// <summary>
    /// Per-run settings for the main voucher (Fac) and the optional second one (Fce). An empty
    /// ComproFce means there is no second voucher, and an empty Error* string means no error.
    /// OpcionesFacturaAsync does not fill CuitPorCuenta or PorCuit.
    /// </summary>
    private sealed class OpcionesFactura
    {
        public QuataTia.DTOs.Configuration.ComprobanteConfigDTO ConfigFac { get; set; }
        public QuataTia.DTOs.Configuration.ComprobanteConfigDTO ConfigFce { get; set; }
        public string ComproFac { get; set; } = "FAC";
        public string ComproFce { get; set; } = "";
        public Dictionary<int, short> MapaFac { get; set; } = new();
        public Dictionary<int, short> MapaFce { get; set; } = new();
        public string ErrorMapaFac { get; set; } = "";
        public string ErrorMapaFce { get; set; } = "";
        public string ErrorFac { get; set; } = "";
        public short? LibivaFac { get; set; }
        public short? LibivaFce { get; set; }
        public string FalloConsulta { get; set; } = "";
        public Dictionary<int, long> CuitPorCuenta { get; set; } = new();
        public Dictionary<long, FceObligacion> PorCuit { get; set; } = new();
    }

    /// <summary>
    /// When the main voucher is missing, this returns early with only ErrorFac set, so MapaFac
    /// stays empty and LibivaFac stays null. A missing Fce config only nulls ConfigFce, and its IVA
    /// book value and map are still read.
    /// </summary>
    private async Task<OpcionesFactura> OpcionesFacturaAsync(SabioDbContext.SabioDbContext db, FacturacionQuincenaFacturarDTO pedido)
    {
        var fac = CodigoCompro(pedido.ComproFac);
        var o = new OpcionesFactura { ComproFac = fac, ComproFce = CodigoOpcional(pedido.ComproFce) };
        // A second code equal to the first, ignoring case, is dropped so the same voucher is not
        // issued twice.
        if (string.Equals(o.ComproFce, fac, StringComparison.OrdinalIgnoreCase)) o.ComproFce = "";
        o.ConfigFac = await _sistemaConfigService.GetConfigComprobanteContableAsync(Alias, fac);
        if (string.IsNullOrWhiteSpace(o.ConfigFac.Codigo))
        {
            o.ErrorFac = "No existe el comprobante '" + fac + "'.";
            return o;
        }
        o.LibivaFac = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == fac).Select(c => c.Libiva).FirstOrDefaultAsync();
        o.MapaFac = MapaBocas(pedido.Boca, out var errMapaFac);
        o.ErrorMapaFac = errMapaFac;

        if (o.ComproFce != "")
        {
            o.ConfigFce = await _sistemaConfigService.GetConfigComprobanteContableAsync(Alias, o.ComproFce);
            // A null ConfigFce, with ComproFce still set, marks that the code was asked for but
            // has no config.
            if (string.IsNullOrWhiteSpace(o.ConfigFce.Codigo)) o.ConfigFce = null;
            o.LibivaFce = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Codigo == o.ComproFce).Select(c => c.Libiva).FirstOrDefaultAsync();
            o.MapaFce = MapaBocas(pedido.BocaFce, out var errMapaFce);
            o.ErrorMapaFce = errMapaFce;
        }
        return o;
    }

    #endregion

    #region Graficos

    /// <summary>
    /// Only the first chunk puts the trozo's zero-applicable lines in front. For example, a trozo
    /// with one line at Aplicable 0 and a chunk of two others gives three lines to show, with the
    /// zero line first. Later chunks are returned unchanged.
    /// </summary>
    private static List<Linea> Ver(TrozoBoca trozo, List<Linea> chunk, bool primera)
    {
        if (!primera) return chunk;
        return trozo.Lineas.Where(l => l.Aplicable <= Tolerancia).Concat(chunk).ToList();
    }

    /// <summary>
    /// Builds a main-voucher emission that can always be issued. EsFce keeps its default of false.
    /// </summary>
    private static Emision Fac(
        OpcionesFactura o,
        TrozoBoca trozo,
        List<Linea> grabar,
        List<Linea> ver,
        string aviso)
    {
        return new Emision
        {
            Compro = o.ComproFac,
            Boca = trozo.Boca,
            PtoRemito = trozo.PtoRemito,
            ParaGrabar = grabar,
            ParaVer = ver,
            Puede = true,
            Aviso = aviso
        };
    }

    #endregion

    /// <summary>
    /// Treats an error text as a failure of the external service if it contains any of these
    /// fragments, ignoring case. Any other text is not treated as a service failure.
    /// </summary>
    private static bool EsFalloDeServicio(string error)
    {
        return error.Contains("certificado", StringComparison.OrdinalIgnoreCase)
            || error.Contains("wsfecred", StringComparison.OrdinalIgnoreCase)
            || error.Contains("CAECERT", StringComparison.OrdinalIgnoreCase)
            || error.Contains("no respondió", StringComparison.OrdinalIgnoreCase)
            || error.Contains("No se pudo consultar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A limit of zero or less means no limit. In that case, or when the lines fit, the same list
    /// instance comes back as the only chunk, and an empty list gives one empty chunk. For example,
    /// 25 lines with limit 10 give chunks of 10, 10 and 5.
    /// </summary>
    private static List<List<Linea>> PartirPorLimite(List<Linea> lineas, int limite)
    {
        if (limite <= 0 || lineas.Count <= limite) return new List<List<Linea>> { lineas };
        var trozos = new List<List<Linea>>();
        for (int i = 0; i < lineas.Count; i += limite)
            trozos.Add(lineas.Skip(i).Take(limite).ToList());
        return trozos;
    }

    /// <summary>
    /// Regiva 1 or libiva 3 answers true without querying. Otherwise the flag comes from the Regiva
    /// row with that number, and a missing row or a null flag gives false.
    /// </summary>
    private static async Task<bool> DiscriminaAsync(SabioDbContext.SabioDbContext db, short? regiva, short? libiva)
    {
        if (regiva == 1 || libiva == 3) return true;
        bool? disiva = await db.Regiva.AsNoTracking()
            .Where(r => r.Numero == regiva)
            .Select(r => r.Disiva)
            .FirstOrDefaultAsync();
        return disiva ?? false;
    }

    #region Boca y remito

    /// <summary>
    /// Parses "remito:boca" pairs separated by semicolons into a map, where a lone boca is stored
    /// under key -1 as the fallback. Example: "Boca=1:21;16:24;5" gives {1→21, 16→24, -1→5}.
    /// Repeated keys keep the last value, and pieces that don't parse are skipped silently.
    /// </summary>
    private static Dictionary<int, short> MapaBocas(string mapa, out string error)
    {
        var salida = new Dictionary<int, short>();
        error = "";
        var texto = (mapa ?? "").Trim();
        if (texto.Length == 0)
        {
            error = "Falta el parámetro Boca del caso de uso.";
            return salida;
        }

        int igual = texto.IndexOf('=');
        int dosPuntos = texto.IndexOf(':');
        // The prefix is stripped only when '=' comes after the first character and before any ':'.
        // This keeps a ':' pair from being cut.
        if (igual > 0 && (dosPuntos < 0 || igual < dosPuntos))
            texto = texto[(igual + 1)..].Trim();

        foreach (var trozo in texto.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var partes = trozo.Split(':', 2, StringSplitOptions.TrimEntries);
            if (partes.Length == 1 && short.TryParse(partes[0], out var bocaSola) && bocaSola > 0)
                salida[-1] = bocaSola;
            else if (partes.Length == 2 && int.TryParse(partes[0], out var remito)
                && remito >= 0 && short.TryParse(partes[1], out var boca) && boca > 0)
                salida[remito] = boca;
        }
        // The error is set only when no piece at all was valid, so partly bad input still returns
        // the valid pairs.
        if (salida.Count == 0)
            error = "El parámetro Boca no se entiende. Usá 1:21;16:24;19:25 o una sola boca.";
        return salida;
    }

    /// <summary>
    /// Reads the first four characters of the trimmed number as the point of sale, so
    /// "001600001234" gives 16 and "12" gives 12. Blank or non-numeric input gives 0.
    /// </summary>
    private static int PtoVtaRemito(string nrocom)
    {
        if (string.IsNullOrWhiteSpace(nrocom)) return 0;
        var solo = nrocom.Trim();
        var corto = solo.Length >= 4 ? solo.Substring(0, 4) : solo;
        return int.TryParse(corto, out var n) ? n : 0;
    }

    /// <summary>
    /// Groups are ordered by point of sale. Each group looks up its exact key first and then the -1
    /// fallback. With {1→21} only, a group at point 7 gets boca 0, cannot be issued and gets the
    /// notice naming "07". Remitos whose number gives 0 match a "0:x" entry if one exists. A map
    /// error blocks every group and replaces each notice.
    /// </summary>
    private static List<TrozoBoca> PartirPorBoca(List<Linea> lineas, Dictionary<int, short> mapa, string errorMapa)
    {
        var salida = new List<TrozoBoca>();
        foreach (var grupo in lineas.GroupBy(l => PtoVtaRemito(l.Nrocom)).OrderBy(g => g.Key))
        {
            bool ok = mapa.TryGetValue(grupo.Key, out var boca) || mapa.TryGetValue(-1, out boca);
            salida.Add(new TrozoBoca
            {
                Boca = ok ? boca : (short)0,
                PtoRemito = grupo.Key,
                Lineas = grupo.ToList(),
                Puede = ok && string.IsNullOrEmpty(errorMapa),
                Aviso = !string.IsNullOrEmpty(errorMapa)
                    ? errorMapa
                    : ok ? "" : "El punto de venta " + grupo.Key.ToString("00") + " del remito no está en Boca."
            });
        }
        return salida;
    }

    /// <summary>
    /// Reorders a number of 13 or more characters as the character at index 12, then the first
    /// four, then the next eight. For example, "0016000012345" shows as "5-0016-00001234", and
    /// shorter values are only trimmed.
    /// </summary>
    private static string NroMostrar(string nro)
    {
        if (string.IsNullOrWhiteSpace(nro)) return "";
        var t = nro.Trim();
        return t.Length < 13 ? t : t.Substring(12, 1) + "-" + t.Substring(0, 4) + "-" + t.Substring(4, 8);
    }

    #endregion

    /// <summary>
    /// One remito line as it moves through the run. Aplicaciones and Piezas can only be read, not
    /// replaced, so code adds to the existing lists.
    /// </summary>
    private sealed class Linea
    {
        public int Remito { get; set; }
        public DateTime? Fecha { get; set; }
        public string NroRemito { get; set; } = "";
        public int Cuenta { get; set; }
        public string Cliente { get; set; } = "";
        public int Obra { get; set; }
        public bool EsAcopio { get; set; }
        public string ObraNombre { get; set; } = "";
        public string Cantera { get; set; } = "";
        public string CanteraNombre { get; set; } = "";
        public string CodArt { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal Saldo { get; set; }
        public bool Aplicado { get; set; }
        public decimal CantidadOriginal { get; set; }
        public int Det { get; set; }
        public decimal Precio { get; set; }
        public decimal Iva { get; set; }
        public decimal Descue { get; set; }
        public List<FacturacionQuincenaAplicacionDTO> Aplicaciones { get; } = new();
        public short Cencos { get; set; }
        public short Deposito { get; set; }
        public short Vendedor { get; set; }
        public short Lispre { get; set; }
        /// <summary>
        /// Importe multiplies this by Precio, takes Descue off as a percent and rounds to 2 places.
        /// For example, 10 × 150 with Descue 5 gives 1425.00.
        /// </summary>
        public decimal Aplicable { get; set; }
        public string Nrocom { get; set; } = "";
        public string Estado { get; set; } = "factura";
        public string Motivo { get; set; } = "";
        public string MotivoCorto { get; set; } = "";
        public List<Pieza> Piezas { get; } = new();
        // Lo que EmitirAsync pasa a la línea del comprobante de venta.
        public string Articulo { get; set; } = "";
        // Total del renglón en la factura: lo aplicable al precio, menos el descuento.
        public decimal Importe => Math.Round(Aplicable * Precio * (1m - Descue / 100m), 2);
        public decimal Ivaper { get; set; }
        public string Tipodino { get; set; } = "";
        public string Comproasoc { get; set; } = "";
        public string Sitioaso { get; set; } = "";
        public string Control { get; set; } = "";
    }

    /// <summary>
    /// A quantity tied to one Asient and Reglon pair.
    /// </summary>
    private sealed class Pieza
    {
        public int Asient { get; set; }
        public short Reglon { get; set; }
        public decimal Cantidad { get; set; }
    }

    /// <summary>
    /// Remaining balance of one acopio row, named by Asient and Reglon, with its article, text and
    /// date.
    /// </summary>
    private sealed class SaldoAcopio
    {
        public int Asient { get; set; }
        public short Reglon { get; set; }
        public decimal Saldo { get; set; }
        public string Codart { get; set; } = "";
        public string Texto { get; set; } = "";
        public DateTime Fecha { get; set; }
    }

    /// <summary>
    /// Balance left on one Asient and Reglon row for an article.
    /// </summary>
    private sealed class Hueco
    {
        public int Asient { get; set; }
        public short Reglon { get; set; }
        public decimal Saldo { get; set; }
        public string Codart { get; set; } = "";
    }

    /// <summary>
    /// An asiento with its date, text and total balance, plus the acopio rows that belong to it.
    /// </summary>
    private sealed class Fcp
    {
        public int Asiento { get; set; }
        public DateTime Fecha { get; set; }
        public string Texto { get; set; } = "";
        public decimal Saldo { get; set; }
        public List<SaldoAcopio> Renglones { get; set; } = new();
    }
    /// <summary>
    /// A group of lines for one remito point of sale, as built by PartirPorBoca. When Puede is
    /// false, Aviso says why.
    /// </summary>
    private sealed class TrozoBoca
    {
        public short Boca { get; set; }
        public int PtoRemito { get; set; }
        public bool Puede { get; set; }
        public List<Linea> Lineas { get; set; } = new();
        public string Aviso { get; set; } = "";
    }

    /// <summary>
    /// One voucher to issue. ParaGrabar holds the lines to record, and ParaVer holds the lines to
    /// show, which Ver may add zero lines to.
    /// </summary>
    private sealed class Emision
    {
        public string Compro { get; set; } = "";
        public short Boca { get; set; }
        public int PtoRemito { get; set; }
        public List<Linea> ParaGrabar { get; set; } = new();
        public List<Linea> ParaVer { get; set; } = new();
        public bool Puede { get; set; }
        public bool EsFce { get; set; }
        public string Aviso { get; set; } = "";
    }

    /// <summary>
    /// Counters for one running batch, held as plain fields rather than properties.
    /// </summary>
    private sealed class ProgresoLote
    {
        public int Total;
        public int Procesados;
        public int Ok;
        public int Error;
        public int MailsEnviados;
        public string Actual = "";
    }

    /// <summary>
    /// Static and concurrent, so every service instance and request sees the same batches by key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProgresoLote> LotesEnCurso = new();
}
