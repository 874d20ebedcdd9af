/*
 * Builds the tax obligations screen: which taxes the company must file, through which channel, and
 * what is still pending. ObligacionesAsync opens a context for the caller's alias and loads export
 * definitions. It can also query ARCA's registration record. It then merges the obligations saved
 * under IMPOBLIG with those suggested by the last twelve months of ledger movements.
 * GuardarObligacionesAsync normalizes and stores the rows, then returns a fresh read without ARCA.
 * The static helpers turn ledger totals, channel names and due dates into the statuses and pending
 * items the panel shows.
 */
using SabioAPI.Services.Domain;
using SabioAPI.Services.Agenda;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Impuestos
{
   public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
   {
      private ISabioDbContextFactory dbFactory;
      private IHttpContextAccessor httpContextAccessor;
      private IRetencionesConsultaService retenciones;
      private IExportacionesAdminService exportaciones;
      private IAfipConstanciaService constancia;
      private IImpuestosServiciosFiscales fiscales;
      private AgendaOAuth cifrado;
      private Microsoft.Extensions.Caching.Memory.IMemoryCache cache;

      /// <summary>
      /// Keys of the stored parameters; IMPOBLIG holds the confirmed obligations as JSON.
      /// </summary>
      private const string ParamObligaciones = "IMPOBLIG";
      private const string ParamPresentaciones = "IMPPRES";
      private const string ParamConexiones = "IMPCONEX";
      private const string ParamArba = "IMPARBA";

      /// <summary>
      /// Comprobante types: 7 marks retentions the company made, and 1 marks sales, whose
      /// perceptions are summed.
      /// </summary>
      private const short TipoRetencionHecha = 7;
      private const short TipoRetencionSufrida = 8;

      private const short TipoVenta = 1;
      private const short TipoCompra = 2;

      // Desde esta fecha las retenciones de IVA se presentan por SIRE; antes, por SICORE.
      private static readonly DateTime SireObligatorio = new DateTime(2026, 8, 1);

      /// <summary>
      /// The only channels whose rows get PorApi set; both reading and saving recompute it from
      /// this set.
      /// </summary>
      private static readonly HashSet<string> ViasConApi = new HashSet<string>
      {
         "SICORE", "SIRE"
      };

      /// <summary>
      /// Channel options sent to the client with every obligations response.
      /// </summary>
      private static readonly List<string> Vias = new List<string>
      {
         "SICORE", "SIRE", "A-122R", "ARWeb", "e-ARCIBA",
         "DPIP San Luis", "SIRETPER", "SIRCAR", "Municipio", "Archivo"
      };

      /// <summary>
      /// Shared serializer options; case-insensitive matching only affects reading the stored JSON
      /// back.
      /// </summary>
      private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
      {
         PropertyNameCaseInsensitive = true
      };

      private static readonly CultureInfo Ar = CultureInfo.GetCultureInfoByIetfLanguageTag("es-AR");

      private const int TopeProveedores = 500;
      private const string SinConstanciaEnPrueba = "En modo de prueba no se consulta: la constancia sólo existe en el ambiente real de ARCA.";

      private const string UsoArba = "impuestos-arba";

      private const int TipoEntradaFecha = 40;
      private const int TipoEntradaBoton = 70;
      private const int TipoEntradaAno = 80;
      private const int TipoEntradaMes = 90;
      private const int TipoEntradaEspacio = 130;
      private const int TipoEntradaGrilla = 160;
      private const int TipoEntradaEtiqueta = 190;
      private const int TipoEntradaImagen = 230;

      private const int TipoArchivoTxt = 1;
      private const int TipoArchivoCsv = 2;
      private const int TipoArchivoExcel = 3;

      public ImpuestosService(ISabioDbContextFactory dbFactory, IHttpContextAccessor http,
         IRetencionesConsultaService retenciones, IExportacionesAdminService exportaciones,
         IAfipConstanciaService constancia, IImpuestosServiciosFiscales fiscales,
         AgendaOAuth cifrado, Microsoft.Extensions.Caching.Memory.IMemoryCache cache)
      {
         this.dbFactory = dbFactory;
         this.httpContextAccessor = http;
         this.retenciones = retenciones;
         this.exportaciones = exportaciones;
         this.constancia = constancia;
         this.fiscales = fiscales;
         this.cifrado = cifrado;
         this.cache = cache;
      }

      /// <summary>
      /// Both fall back to an empty string when there is no HTTP context or user, so the context
      /// factory then receives an empty alias.
      /// </summary>
      private string Alias => this.httpContextAccessor.HttpContext?.User?.GetAlias() ?? string.Empty;
      private string Usuario => this.httpContextAccessor.HttpContext?.User?.GetUser() ?? string.Empty;

      /// <summary>
      /// Las pendientes se arman con lo que ya se sabe: el panel, lo que cada obligación registra y los
      /// padrones vencidos.
      /// </summary>
      private static List<ImpuestosPendienteDTO> ArmarPendientes(ImpuestosPanelDTO panel, int sinCertificado, int noFiguran, List<ImpuestosPadronFilaDTO> padrones, int sugeridas)
      {
         // Items are appended in a fixed order: errors first, then due dates, padrones, clients
         // missing from the padrón, and finally configuration hints.
         var r = new List<ImpuestosPendienteDTO>();

         if (sinCertificado > 0)
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "error", Seccion = "retenciones", Accion = "Ver",
               Titulo = sinCertificado == 1
                  ? "1 retención sin certificado oficial"
                  : $"{sinCertificado} retenciones sin certificado oficial",
               Detalle = "Su vía pide el certificado del organismo."
            });

         // A row can produce two items: this one, and the due-date one below if it is also close
         // to its date.
         foreach (var f in panel.Filas.Where(f => f.Estado == "Diferencia"))
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "error", Seccion = "presentaciones", Accion = "Revisar",
               Titulo = f.Nombre + ": el archivo no coincide", Detalle = "Los controles encontraron una diferencia con los movimientos."
            });

         DateTime hoy = DateTime.Today;
         // Only rows due within the next seven days, or already past due, that are neither filed
         // nor empty. For example, with today on 10/05, a row due 08/05 gives dias = -2, an error
         // and "venció"; a row due 15/05 gives 5, a warning; a row due 20/05 is skipped.
         foreach (var f in panel.Filas.Where(f => f.Vence is not null
                                                && f.Estado != "Presentada" && f.Estado != "SinMovimiento"
                                                && f.Vence <= hoy.AddDays(7)))
         {
            int dias = (f.Vence!.Value - hoy).Days;
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = dias < 0 ? "error" : "aviso", Seccion = "presentaciones", Accion = "Presentar",
               Titulo = dias < 0 ? $"{f.Nombre} venció el {f.Vence:dd/MM}" : $"{f.Nombre} vence el {f.Vence:dd/MM}",
               Detalle = f.Cantidad > 0 ? $"{f.Cantidad} movimientos." : "Sin presentar."
            });
         }

         // A padrón with no Hasta date still counts when flagged Vencido, and gets the "no
         // vigencia" text.
         foreach (var p in padrones.Where(p => p.Vencido))
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "aviso", Seccion = "padrones", Accion = "Actualizar",
               Titulo = "Padrón vencido: " + p.Impuesto,
               Detalle = p.Hasta is DateTime vigencia
                  ? $"El cargado venció el {vigencia:dd/MM/yyyy}."
                  : "No tiene vigencia cargada."
            });

         if (noFiguran > 0)
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "aviso", Seccion = "percepciones", Accion = "Ver",
               Titulo = noFiguran == 1
                  ? "1 cliente no figura en el padrón"
                  : $"{noFiguran} clientes no figuran en el padrón",
               Detalle = "Se les aplicó otra alícuota."
            });

         // Counted here but added last: open rows that have no due date because no day was
         // configured.
         int sinConfirmar = panel.Filas.Count(f => f.Vence is null
                                                && f.Estado != "Presentada" && f.Estado != "SinMovimiento");
         if (sugeridas > 0)
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "info", Seccion = "ajustes", Accion = "Confirmar",
               Titulo = sugeridas == 1
                  ? "1 obligación para confirmar"
                  : $"{sugeridas} obligaciones para confirmar",
               Detalle = "Salen de tus movimientos."
            });

         if (sinConfirmar > 0)
            r.Add(new ImpuestosPendienteDTO
            {
               Severidad = "info", Seccion = "ajustes", Accion = "Cargar",
               Titulo = sinConfirmar == 1
                  ? "1 obligación sin vencimiento"
                  : $"{sinConfirmar} obligaciones sin vencimiento",
               Detalle = "Cargá el día y te avisamos."
            });

         return r;
      }

      /// <summary>
      /// Las obligaciones con su estado. La constancia de ARCA va aparte: si falla, las obligaciones siguen.
      /// </summary>
      public async Task<ImpuestosObligacionesDTO> ObligacionesAsync(bool consultarArca, CancellationToken ct = default)
      {
         // Vias is set before the try so the options reach the client even when the read fails.
         var r = new ImpuestosObligacionesDTO { Vias = Vias };
         try
         {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(Alias);

            r.Exportaciones = await db.Exportaciones.AsNoTracking()
               .OrderBy(e => e.Nombre)
               .Select(e => new ImpuestosOpcionDTO { Valor = e.Numero.ToString(), Texto = e.Nombre })
               .ToListAsync(ct);

            r.Archivos = await db.Detexportaciones.AsNoTracking()
               .OrderBy(d => d.Numero)
               .Select(d => new ImpuestosArchivoOpcionDTO { Exportacion = d.Numexp, Numero = d.Numero, Nombre = d.Nombre })
               .ToListAsync(ct);

            // Stays empty unless ARCA answered successfully, so LeerObligacionesAsync then skips
            // the ARCA marking.
            var regimenesArca = new List<string>();
            if (consultarArca)
            {
               // En testing no se consulta ARCA.
               if (AfipAmbienteHelper.EsTesting(db))
                  r.AvisoArca = SinConstanciaEnPrueba;
               else
               {
                  // Uses the CUIT of the first Empresas row; if there is none, an empty string is
                  // sent and ARCA's own answer decides the outcome.
                  string? cuit = await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct);
                  var inscripcion = await constancia.ConsultarPersonaAsync(cuit ?? string.Empty, ct);
                  if (inscripcion.Success)
                  {
                     r.RegimenesArca = inscripcion.Regimenes;
                     // Both the regimes and the taxes ARCA lists are matched against the
                     // obligations.
                     regimenesArca = Lineas(inscripcion.Regimenes).Concat(Lineas(inscripcion.Impuestos)).ToList();
                  }
                  else
                     r.AvisoArca = inscripcion.Error?.Detail ?? inscripcion.Mensaje ?? "ARCA no respondió.";
               }
            }

            // Runs whether or not ARCA failed, so a failed ARCA query only adds AvisoArca.
            r.Filas = await LeerObligacionesAsync(db, ct, regimenesArca);
         }
         catch (Exception ex)
         {
            MyLogger.logger.Error(ex, "ImpuestosService.ObligacionesAsync");
            // Whatever was already filled in r, such as Vias or Exportaciones, is returned along
            // with the error.
            r.Success = false;
            r.Error = CreateGenericError("No se pudieron leer las obligaciones.");
         }
         return r;
      }

      public async Task<ImpuestosObligacionesDTO> GuardarObligacionesAsync(List<ImpuestosObligacionDTO> filas, CancellationToken ct = default)
      {
         try
         {
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(Alias);

            // Rows are changed in place, so the caller's list also sees the corrected values.
            foreach (var f in filas)
            {
               // El servidor decide qué vía puede mandar por API: el cliente no se lo cree.
               f.PorApi = ViasConApi.Contains(f.Via);

               // El día de vencimiento va de 1 a 31; fuera de eso queda sin cargar.
               if (f.DiaVence is < 1 or > 31) f.DiaVence = null;
            }

            // The whole list replaces the stored JSON, so rows left out of the request are dropped
            // from IMPOBLIG.
            await GuardarParametroAsync(db, ParamObligaciones,
               "Impuestos: obligaciones confirmadas", JsonSerializer.Serialize(filas, Json), ct);
         }
         catch (Exception ex)
         {
            MyLogger.logger.Error(ex, "ImpuestosService.GuardarObligacionesAsync");
            return new ImpuestosObligacionesDTO { Success = false, Error = CreateGenericError("No se pudieron guardar las obligaciones.") };
         }
         // Rereads from the database so the answer also carries the suggested rows and recomputed
         // flags; ARCA is not queried again.
         return await ObligacionesAsync(consultarArca: false, ct);
      }

      /// <summary>
      /// Las confirmadas (guardadas en IMPOBLIG) y las que sugieren los movimientos de los últimos doce
      /// meses, una vez cada clave con la marca de cada señal en Origen; con la inscripción de ARCA se
      /// marcan también las que ARCA lista.
      /// </summary>
      private async Task<List<ImpuestosObligacionDTO>> LeerObligacionesAsync(SabioDbContext.SabioDbContext db, CancellationToken ct, List<string>? regimenesArca = null)
      {
         // Saved rows come first; an absent parameter starts from an empty list.
         var r = await LeerParametroAsync<List<ImpuestosObligacionDTO>>(db, ParamObligaciones, ct) ?? new List<ImpuestosObligacionDTO>();

         DateTime hoy = DateTime.Today;
         // The range starts on the first day of the month twelve months back. On 20/05/2025 that
         // gives 01/05/2024 to today, twelve full months plus the current partial one.
         TotalesRango anio = await TotalesDelRangoAsync(db, new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-12), hoy, ct);

         var nombresRet = await db.Comprobantes.AsNoTracking().Where(c => c.Tipo == TipoRetencionHecha)
            .Select(c => new { c.Codigo, c.Descri }).ToListAsync(ct);
         // Dictionary keys are already trimmed codes, so the name lookup trims the table's code
         // before comparing.
         foreach (var (codigo, (cantidad, _)) in anio.Retenciones)
         {
            string nombre = LimpiarNombre(nombresRet.FirstOrDefault(c => c.Codigo.Trim() == codigo)?.Descri, codigo);
            Sugerir(r, "RET:" + codigo, nombre, "Retencion", ViaRetencion(nombre, hoy), cantidad);
         }

         var numimps = anio.Percepciones.Keys.ToList();
         // Only impuestos found in the table are suggested; a perception number with no Impuestos
         // row produces no row.
         var impuestos = await db.Impuestos.AsNoTracking().Where(i => numimps.Contains(i.Numero))
            .Select(i => new { i.Numero, i.Nombre, i.Tipo }).ToListAsync(ct);
         foreach (var i in impuestos)
         {
            string nombre = LimpiarNombre(i.Nombre, "Percepción " + i.Numero);
            Sugerir(r, "PER:" + i.Numero, nombre, "Percepcion", ViaPercepcion(nombre, i.Tipo), anio.Percepciones[i.Numero].Cantidad);
         }

         if (regimenesArca is { Count: > 0 })
            foreach (var o in r.Where(o => CoincideConArca(o, regimenesArca) && !o.Origen.Contains("ARCA")))
               o.Origen.Add("ARCA");

         // Recomputed on read as well, so stored JSON cannot keep PorApi on other channels.
         foreach (var o in r)
            o.PorApi = ViasConApi.Contains(o.Via);
         return r;
      }

      private static void Sugerir(List<ImpuestosObligacionDTO> r, string clave, string nombre, string tipo, string via, int movimientos)
      {
         // A saved row with the same key keeps its stored name, type and channel; only the
         // movement count and the origin mark are updated.
         var o = r.FirstOrDefault(x => x.Clave == clave);
         if (o == null)
            r.Add(o = new ImpuestosObligacionDTO { Clave = clave, Nombre = nombre, Tipo = tipo, Via = via });
         o.Movimientos12 = movimientos;
         if (!o.Origen.Contains("Movimientos"))
            o.Origen.Add("Movimientos");
      }

      /// <summary>
      /// Lo que el rango registra en asientos no anulados: las retenciones hechas (comprobantes de tipo 7)
      /// por código de retención y las percepciones de los comprobantes de venta por impuesto.
      /// </summary>
      private static async Task<TotalesRango> TotalesDelRangoAsync(SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta, CancellationToken ct)
      {
         var t = new TotalesRango();
         // Only builds the query; it runs as part of the two joins below. Voided entries (Fecanu
         // set) are excluded, and both ends are compared by date.
         var asientos = db.Movcontables.AsNoTracking()
            .Where(m => m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date);

         // Retentions are grouped by the raw code in SQL, then merged after trimming.
         var retenciones = await db.Detretenciones.AsNoTracking()
            .Where(d => db.Comprobantes.Any(c => c.Codigo == d.Compro && c.Tipo == TipoRetencionHecha))
            .Join(asientos, d => d.Asient, m => m.Asient, (d, m) => new { d.Compro, d.Total })
            .GroupBy(x => x.Compro)
            .Select(g => new { Compro = g.Key, Cantidad = g.Count(), Total = g.Sum(x => x.Total ?? 0) })
            .ToListAsync(ct);
         // Códigos que difieren sólo en el relleno suman en la misma clave.
         foreach (var x in retenciones)
         {
            // For a missing key, previo is the default (0, 0). So "RG2 " with 3 items and "RG2"
            // with 2 end up as ("RG2", 5, sum of both totals).
            t.Retenciones.TryGetValue(x.Compro.Trim(), out var previo);
            t.Retenciones[x.Compro.Trim()] = (previo.Cantidad + x.Cantidad, previo.Total + x.Total);
         }

         // Perceptions are kept only when the entry's comprobante is a sale (type 1); null amounts
         // and bases count as zero.
         var percepciones = await db.Detimpuestos.AsNoTracking()
            .Join(asientos, d => d.Asiento, m => m.Asient, (d, m) => new { d.Numimp, d.Monto, d.Baseim, m.Compro })
            .Where(x => db.Comprobantes.Any(c => c.Codigo == x.Compro && c.Tipo == TipoVenta))
            .GroupBy(x => x.Numimp)
            .Select(g => new { Numimp = g.Key, Cantidad = g.Count(), Total = g.Sum(x => x.Monto ?? 0), Bruto = g.Sum(x => x.Baseim ?? 0) })
            .ToListAsync(ct);
         foreach (var x in percepciones)
         {
            // Plain assignment is enough because grouping by Numimp already gives one row per key.
            t.Percepciones[x.Numimp] = (x.Cantidad, x.Total);
            t.PercepcionesBrutas[x.Numimp] = x.Bruto;
         }
         return t;
      }

      /// <summary>
      /// Cantidad e importe que el rango registra para la obligación, según su clave ("RET:" o "PER:").
      /// </summary>
      private static (int, decimal) TotalDe(ImpuestosObligacionDTO o, TotalesRango t)
      {
         // The text after the four-character prefix is the key. "RET:RG2" looks up "RG2", and
         // "PER:12" looks up the number 12. A non-numeric PER key or an unknown key gives (0, 0).
         if (o.Clave.StartsWith("RET:", StringComparison.Ordinal)
             && t.Retenciones.TryGetValue(o.Clave.Substring(4), out var retencion))
            return retencion;

         if (o.Clave.StartsWith("PER:", StringComparison.Ordinal)
             && int.TryParse(o.Clave.Substring(4), out int tipo)
             && t.Percepciones.TryGetValue(tipo, out var percepcion))
            return percepcion;

         return (0, 0m);
      }

      /// <summary>
      /// El bruto de una percepción; si no se registró, el importe que ya se tiene.
      /// </summary>
      private static decimal BrutoDe(ImpuestosObligacionDTO o, TotalesRango t, decimal importe)
      {
         // Retentions, and perceptions without a recorded base, return the importe passed in.
         if (o.Clave.StartsWith("PER:", StringComparison.Ordinal)
             && int.TryParse(o.Clave.Substring(4), out int tipo)
             && t.PercepcionesBrutas.TryGetValue(tipo, out decimal bruto))
            return bruto;

         return importe;
      }

      private static string EstadoDe(ImpuestosObligacionDTO o, int cantidad, EstadoPresentacion? estado)
      {
         // The checks run in order, so a filed obligation is "Presentada" even with zero
         // movements.
         if (estado?.PresentadaEl is not null)
            return "Presentada";

         // Declarations skip the no-movement case and go on to the file checks.
         if (o.Tipo != "Declaracion" && cantidad == 0)
            return "SinMovimiento";

         if (estado?.GeneradoEl is null)
            return "SinGenerar";

         // estado is non-null here because GeneradoEl was set; a single failed control marks the
         // row as a difference.
         return estado.Controles.Any(c => !c.Ok) ? "Diferencia" : "ArchivoListo";
      }

      /// <summary>
      /// El vencimiento cae en el mes siguiente al periodo ("yyyy-MM"); si es sábado o domingo pasa al lunes.
      /// </summary>
      private static DateTime? Vencimiento(string periodo, int? dia)
      {
         // A null day or a period not in "yyyy-MM" form gives no due date, which ArmarPendientes
         // counts as "sin vencimiento".
         if (dia is null || !DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime inicio))
            return null;

         DateTime siguiente = inicio.AddMonths(1);
         // The day is capped at the month's length: period "2025-01" with day 31 gives 28/02/2025.
         var vence = new DateTime(siguiente.Year, siguiente.Month, Math.Min(dia.Value, DateTime.DaysInMonth(siguiente.Year, siguiente.Month)));
         // Only weekends are skipped, not holidays: period "2025-02" with day 15 falls on Saturday
         // 15/03/2025 and moves to Monday 17/03.
         while (vence.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
            vence = vence.AddDays(1);

         return vence;
      }

      private static string ViaRetencion(string nombre, DateTime hoy)
      {
         // The checks run in order and the first match wins. For example, a name with both "iibb"
         // and "arba" gets A-122R, not SIRCAR.
         string n = Normal(nombre);

         if (n.Contains("gananc")) return "SICORE";
         // IVA retentions switch from SICORE to SIRE based on today's date, not on the period
         // being filed.
         if (EsIva(nombre)) return hoy >= SireObligatorio ? "SIRE" : "SICORE";
         if (n.Contains("suss")) return "SICORE";
         if (n.Contains("arba") || n.Contains("bs.as") || n.Contains("buenos aires")) return "A-122R";
         if (n.Contains("agip") || n.Contains("caba")) return "e-ARCIBA";
         if (n.Contains("san luis")) return "DPIP San Luis";
         if (n.Contains("tucum")) return "SIRETPER";
         if (n.Contains("iibb") || n.Contains("ingresos brutos")) return "SIRCAR";
         // Retentions with no recognized name fall back to a plain file.
         return "Archivo";
      }

      private static string ViaPercepcion(string nombre, short? tipo)
      {
         string n = Normal(nombre);

         // The impuesto type decides before the name: type 1 always goes to SICORE and type 3 to
         // the municipality.
         if (tipo == 1) return "SICORE";
         if (tipo == 3) return "Municipio";
         if (n.Contains("arba")) return "ARWeb";
         if (n.Contains("san luis")) return "DPIP San Luis";
         if (n.Contains("tucum")) return "SIRETPER";
         if (n.Contains("agip") || n.Contains("caba")) return "e-ARCIBA";
         // Unlike retentions, perceptions with no recognized name default to SIRCAR.
         return "SIRCAR";
      }

      private static bool EsIva(string nombre)
      {
         // The word boundaries match "iva" only as a whole word, so a name like "privada" does not
         // count as IVA.
         return Regex.IsMatch(Normal(nombre), "\\biva\\b");
      }
   }
}
