/*
 * Applies the answers of a survey to the database named by an alias and records every outcome in a
 * Resultado, in its Hechos, Fallas, Pendientes and Aplicadas lists. AplicarAsync keeps only the
 * current answers and merges in the corrections from this round. It then points the shared HTTP
 * accessor at a context for the demo system user and runs each topic in a fixed order through
 * Intentar. Intentar turns an exception into a failure and credits questions only when no failure
 * was added. The sales voucher codes for each family are read once, and later steps reuse that
 * dictionary.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.Playground;
using QuataTia.Relevamiento;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace SabioAPI.Services.Playground;

/// <summary>
/// Lee las respuestas del relevamiento y las aplica en la base del visitante.
/// </summary>
public sealed partial class PlaygroundRelevamientoBase
{
   #region Campos y constructor

   /// <summary>
   /// Injected collaborators. AplicarAsync overwrites the HttpContext of httpAccessor before it
   /// applies any change.
   /// </summary>
   private IComprobantesIAService comprobantes;
   private IConfiguracionIAService configuracion;
   private IGestionUsuariosService usuarios;
   private PlaygroundAjustes ajustes;
   private ISabioDbContextFactory dbFactory;
   private IHttpContextAccessor httpAccessor;

   public PlaygroundRelevamientoBase(IComprobantesIAService comprobantes, IConfiguracionIAService configuracion, IGestionUsuariosService usuarios, PlaygroundAjustes ajustes, ISabioDbContextFactory dbFactory, IHttpContextAccessor http)
   {
      this.comprobantes = comprobantes;
      this.configuracion = configuracion;
      this.usuarios = usuarios;
      this.ajustes = ajustes;
      this.dbFactory = dbFactory;
      this.httpAccessor = http;
   }
   #endregion

   #region Lo leído que el listado no refleja

   private const string TablaNoContable = "MOVNOCONTABLES";
   private const string TablaContable = "MOVCONTABLES";
   private const short LibroIvaCompras = 2;

   private const string ParametroCircuito = "REGLACOMPR";

   /// <summary>
   /// TiendaAsync treats a database as having a store when at least one Arbol row has Edicio equal
   /// to this value.
   /// </summary>
   private const string EdicionTienda = "B2BWeb";
   private const string CompraNoCarga = "No carga compras";
   private const string FaltaFacturaDeRemito = "una factura de compra que no mueva stock, para facturar lo que ya entró con el remito";

   private const short TipoCompras = 2;
   private const short TipoStock = 3;

   /// <summary>
   /// LimiteCreditoAsync, PrecioFinalAsync and PercepcionesAsync switch these behavior codes on or
   /// off on the sales vouchers.
   /// </summary>
   private const string ComporSeries = "NROSERIE";
   private const string ComporLimite = "CTRLIMCTA";
   private const string ComporPrecioFinal = "PREFINAL";
   private const string ComporPercepcionIva = "PERCEIVA";
   private const string ComporPercepcionIibb = "PERIBRTUC";
   private const string ComporVerDepositos = "VERDEPOSI";

   private const string ClaveDemo = "<clave-demo>";
   private const string SesionBorrador = "playground";
   #endregion

   #region Tienda de internet

   private const string TurnoPropuesta = "playground-propuesta";
   private const string TurnoAplicar = "playground-aplicar";

   private const int TopeMaestros = 20;
   private const short TipoVentas = 1;
   private const short ConLibroIva = 1;
   private const int LargoLogin = 10;
   private const string CodivaDolar = "DOL";

   /// <summary>
   /// Applies the three store answers. A null quiereRelevado counts as wanting the store. With no
   /// store rows, a wanted store becomes pending, and an unwanted one is credited because there is
   /// nothing to turn off. Otherwise the store is toggled through AjustarAsync.
   /// </summary>
   private async Task TiendaAsync(string alias, string? quiere, string? stock, string? pedido, string? quiereRelevado, IReadOnlyDictionary<string, string> ventas, Resultado r, CancellationToken ct)
   {
      await using var db = this.dbFactory.CreateDbContext(alias);
      // Codes of the store menu branches. They decide whether a store exists and are passed on to
      // the order step.
      var ramas = await db.Arbol.AsNoTracking().Where(a => a.Edicio == EdicionTienda).Select(a => a.Codigo).ToListAsync(ct);
      var conTienda = ramas.Count > 0;

      var laQuiere = quiereRelevado is null || Si(quiereRelevado);
      if (quiere is not null)
      {
         if (!conTienda && laQuiere) r.Pendientes.Add("b2b.quiere: la base no trae la tienda (el menú web de clientes): sale de un modelo que la traiga");
         else if (!conTienda) { r.Hechos.Add("Tienda: la base no tiene tienda; no había nada que apagar."); r.Aplicadas.Add("b2b.quiere"); }
         else if (await AjustarAsync(alias, new PlaygroundAjusteDTO { Tipo = "tienda", Activa = laQuiere }, "tienda", r, ct)) r.Aplicadas.Add("b2b.quiere");
      }
      // Stock and order answers are ignored unless the store exists and is wanted.
      if (!conTienda || !laQuiere) return;

      if (stock is not null)
      {
         // "La cantidad…" maps to "cantidad" and "Un sem…" to "semaforo", both by case-insensitive
         // prefix. An answer that NoAplica accepts maps to "no". Anything else stays null and is
         // reported as a failure without being credited.
         var modo = stock.StartsWith("La cantidad", StringComparison.OrdinalIgnoreCase) ? "cantidad"
                  : stock.StartsWith("Un sem", StringComparison.OrdinalIgnoreCase) ? "semaforo"
                  : NoAplica(stock) ? "no" : null;
         if (modo is null) r.Fallas.Add($"tienda: no conozco «{stock}» para mostrar el stock");
         else if (await AjustarAsync(alias, new PlaygroundAjusteDTO { Tipo = "tienda_stock", Valor = modo }, "stock de la tienda", r, ct)) r.Aplicadas.Add("b2b.stock");
      }

      if (pedido is not null)
      {
         await AjustarPedidoTiendaAsync(alias, ramas, Partes(pedido), ventas, r, ct);
      }
   }

   /// <summary>
   /// Collects voucher codes from each parameter string's "Compro" use-case value. The value is
   /// split on ';', trimmed, empty entries are dropped, and codes are upper-cased and deduplicated.
   /// For example, values "fac; rem" and "FAC" give ["FAC", "REM"]. A string without "Compro" adds
   /// nothing.
   /// </summary>
   internal static List<string> ComprobantesDeLaTienda(IEnumerable<string> parames)
     => parames.SelectMany(p => (SabioAPI.SabioIA.Services.ParameParser.Parse(p).UseCaseParams.TryGetValue("Compro", out var c) ? c : string.Empty)
                                                  .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
               .Select(c => c.ToUpperInvariant())
               .Distinct(StringComparer.Ordinal)
               .ToList();

   /// <summary>
   /// Sends one change to the settings service. On success it copies the service's messages into
   /// Hechos and returns true. On failure it adds a single line, que followed by the joined errors,
   /// and returns false. Callers credit the question only on true.
   /// </summary>
   private async Task<bool> AjustarAsync(string alias, PlaygroundAjusteDTO cambio, string que, Resultado r, CancellationToken ct)
   {
      var resultado = await ajustes.AplicarAsync(alias, [cambio], ct);
      if (resultado.Success)
      {
         r.Hechos.AddRange(resultado.Hecho);
         return true;
      }
      r.Fallas.Add(que + ": " + string.Join("; ", resultado.Errores));
      return false;
   }
   #endregion

   #region Aplicar lo que dijo

   /// <summary>
   /// Aplica cada respuesta del relevamiento en la base <paramref name="alias"/>.
   /// <i>usuario</i> es el de la sesión del Playground: los cambios quedan
   /// atribuidos a él.
   /// </summary>
   public async Task<Resultado> AplicarAsync(string alias, IReadOnlyDictionary<string, string> relevado, string usuario, PlaygroundTrabajos.Avance? avance, CancellationToken ct, IReadOnlySet<string>? solo = null)
   {
      // Corrections in solo override earlier answers, but a blank correction leaves the earlier
      // answer in place.
      var r = new Resultado();
      // Sólo se aplica lo vigente al legajo.
      var respuestas = PlaygroundCatalogo.Vigentes(relevado);
      // Lo escrito en esta tanda pisa la respuesta anterior; en blanco
      // conserva la anterior.
      foreach (var codigo in solo ?? new HashSet<string>())
         if (relevado.TryGetValue(codigo, out var corregida) && !string.IsNullOrWhiteSpace(corregida))
            respuestas[codigo] = corregida.Trim();

      // Returns null for a missing or blank answer, so each later "is not null" test means a
      // non-blank answer.
      string? Resp(string pregunta) => respuestas.TryGetValue(pregunta, out var dato) && !string.IsNullOrWhiteSpace(dato) ? dato : null;

      // El contexto tiene que ser el del usuario de sistemas de la demo.
      DefaultHttpContext? http = await CrearHttpContextUsuarioAsync(alias, ct);
      // Every step needs the demo user's context, so none runs without it and the result carries
      // only this failure.
      if (http is null)
      {
         r.Fallas.Add("la demo no tiene el usuario seldetia: no hay con quién aplicar la configuración");
         return r;
      }
      // Set before any step so the services called below run under the demo user.
      this.httpAccessor.HttpContext = http;
      // Tags the changes with the session user, for example "u1" becomes "playground:u1".
      var operador = "playground:" + usuario;

      avance?.Paso("Condición frente al IVA", default);
      var ivaPuesto = false;
      var condicionIva = Resp("empresa.condicion_iva");
      if (condicionIva is not null)
      {
         // Intentar swallows exceptions, so success is measured by whether the failure count grew.
         var fallasAntes = r.Fallas.Count;
         await Intentar(r, "condición frente al IVA", async () =>
         {
            await CambiarCondicionIvaAsync(alias, condicionIva, r, ct);
            r.Hechos.Add($"Empresa frente al IVA: {condicionIva}.");
         });
         ivaPuesto = r.Fallas.Count == fallasAntes;
      }

      avance?.Paso("Circuito de ventas y stock", default);
      // seArman keeps the first recognized circuit and the others that handle the delivery note
      // the same way.
      var circuitos = CircuitosDeVenta(Resp("ventas.circuito"));
      var seArman = LosQueSeArman(circuitos);
      var mueve = Partes(Resp("stock.mueve") ?? "");
      // Credits "ventas.circuito" only when every answered circuit is built, and "stock.mueve"
      // only when it has options; nothing is credited when no circuit is built. For example, one
      // recognized and one unrecognized circuit credit only "stock.mueve".
      var para = seArman.Count == 0 ? Array.Empty<string>() : new[] { seArman.Count == circuitos.Count ? "ventas.circuito" : null, mueve.Count > 0 ? "stock.mueve" : null }.OfType<string>().ToArray();
      await Intentar(r, "circuito", () => ConfigurarFlujosAsync(alias, seArman, Resp("stock.mueve") ?? "", operador, Resp("stock.controla"), ct, r), para);
      // Numbering is realigned only after the IVA condition was applied without failure. A fact is
      // added only when there is no error and there are examples.
      if (ivaPuesto)
      {
         await Intentar(r, "letras de la condición frente al IVA", async () =>
         {
            var fijadas = await comprobantes.AlinearNumeracionAsync(alias, ct);
            if (fijadas.Error is null && fijadas.Ejemplos.Count > 0)
               r.Hechos.Add("Numeración de los comprobantes: con " + condicionIva + " cada nuevo saldrá por " + string.Join(", ", fijadas.Ejemplos) + ".");
         });
      }

      // Familias is never null here because LosQueSeArman keeps only recognized circuits.
      var deLosCircuitos = LosQueSeArman(CircuitosDeVenta(Resp("ventas.circuito"))).SelectMany(c => c.Familias!).Distinct().ToList();

      // Maps each sales family to an existing voucher code. conVentas is false when reading them
      // added a failure, and that skips the series, credit, price and perception steps.
      var ventas = new Dictionary<string, string>();
      var fallasAntesDeLeer = r.Fallas.Count;
      await Intentar(r, "comprobantes del circuito", async () =>
      {
         // De cada familia de venta, el comprobante de la base que ya sirve para ella.
         foreach (var (familia, codigo) in await comprobantes.ComprobantesDeFamiliasAsync(alias, FamiliasDeVenta, ct))
            ventas[familia] = codigo;
      });
      var conVentas = r.Fallas.Count == fallasAntesDeLeer;

      avance?.Paso("Números de serie y lotes", default);
      string? de = Resp("stock.series"), f = Resp("stock.lotes");
      // Runs when at least one of the two questions was answered. Using either one turns the
      // feature on, and only the answered questions are credited.
      if (conVentas && (de is not null || f is not null)) { var usa = Si(Resp("stock.series")) || Si(Resp("stock.lotes")); var preguntas = new[] { de is null ? null : "stock.series", f is null ? null : "stock.lotes" }.OfType<string>().ToArray(); await Intentar(r, "números de serie y lotes", () => AplicarSeriesAsync(alias, usa, ventas, operador, r, ct), preguntas); }

      avance?.Paso("Crédito, precios y percepciones", default);
      string? limite, conIva, percepciones;
      // The assignment inside the condition reads the answer only when the vouchers were read.
      if (conVentas && (limite = Resp("ventas.limite_credito")) is not null) await Intentar(r, "límite de crédito", () => LimiteCreditoAsync(alias, Si(limite), ventas, operador, r, ct), "ventas.limite_credito");

      if (conVentas && (conIva = Resp("precios.con_iva")) is not null) await Intentar(r, "precios con IVA", () => PrecioFinalAsync(alias, Si(conIva), ventas, operador, r, ct), "precios.con_iva");
      // No question is passed here because PercepcionesAsync credits its own question only when
      // every option was recognized.
      if (conVentas && (percepciones = Resp("ventas.percepciones")) is not null) await Intentar(r, "percepciones", () => PercepcionesAsync(alias, Partes(percepciones), ventas, operador, r, ct));

      avance?.Paso("Sucursales, depósitos y monedas", default);
      // A non-numeric, zero or negative answer is skipped; for example "3" runs the step and
      // "tres" does not. This step and the deposits step are not gated on conVentas.
      if (int.TryParse(Resp("empresa.sucursales"), out var sucursales) && sucursales > 0)
         await Intentar(r, "sucursales", () => AplicarSucursalesAsync(alias, sucursales, ventas, operador, r, ct), "empresa.sucursales");

      if (int.TryParse(Resp("stock.depositos"), out var depositos) && depositos > 0)
         await Intentar(r, "depósitos", () => DepositosAsync(alias, depositos, ventas, operador, r, ct), "stock.depositos");

      var monedas = Resp("precios.monedas");
      if (monedas is not null)
         await Intentar(r, "monedas", () => MonedasAsync(alias, Partes(monedas), r, ct));

      avance?.Paso("Listas de precios", default);
      if (int.TryParse(Resp("precios.listas"), out var listas) && listas > 0)
         await Intentar(r, "listas de precios", () => CompletarListasDePreciosAsync(alias, listas, r, ct), "precios.listas");

      avance?.Paso("Cajas", default);
      // No question is passed, so Intentar credits nothing for cajas.
      if (int.TryParse(Resp("tesoreria.cajas"), out var cajas) && cajas > 0)
         await Intentar(r, "cajas", () => CrearCajasAsync(alias, cajas, operador, ct, r));

      avance?.Paso("Circuito de compras", default);
      var compras = Resp("compras.circuito");
      if (compras is not null)
         await Intentar(r, "circuito de compras", () => ResolverComprasAsync(alias, Partes(compras), operador, r, ct));

      avance?.Paso("Tienda", default);
      // Runs when any of the three store questions has an answer. The same b2b.quiere answer is
      // passed both as the raw answer and as the surveyed one.
      if (Resp("b2b.quiere") is not null || Resp("b2b.stock") is not null || Resp("b2b.pedido") is not null)
         await Intentar(r, "tienda", () => TiendaAsync(alias, Resp("b2b.quiere"), Resp("b2b.stock"), Resp("b2b.pedido"), Resp("b2b.quiere"), ventas, r, ct));

      avance?.Paso("Usuarios por perfil", default);
      var perfiles = Resp("usuarios.perfiles");
      if (perfiles is not null)
         await Intentar(r, "usuarios", () => CrearUsuariosPerfilAsync(alias, Partes(perfiles), r, ct), "usuarios.perfiles");

      // Answers in ParaSelrovik are not applied here and are reported as pending. When solo is given,
      // only the ones answered in this round are reported. Blank answers and answers that do not
      // apply are skipped.
      foreach (var (codigo, valor) in respuestas)
         if (ParaSelrovik.Contains(codigo) && (solo is null || solo.Contains(codigo)) && !string.IsNullOrWhiteSpace(valor) && !NoAplica(valor))
            r.Pendientes.Add($"{codigo}: {valor}");

      // Los circuitos que no se reconocieron o que no se arman con el
      // principal quedan como pendientes.
      foreach (var c in circuitos.Where(c => c.Familias is null || !seArman.Contains(c)))
         r.Pendientes.Add(c.Familias is null ? "ventas.circuito: " + c.Texto : "ventas.circuito: " + c.Texto + " (mueve el stock distinto que el principal: va como circuito paralelo, con su propia factura)");

      return r;
   }

   /// <summary>
   /// Runs one step and logs any exception as a warning. A database update error becomes a generic
   /// failure; other exceptions keep only the first line of their message. Questions are credited
   /// only if the failure count is unchanged, so a failure that the step adds without throwing also
   /// blocks the credit.
   /// </summary>
   private static async Task Intentar(Resultado r, string que, Func<Task> paso, params string[] preguntas)
   {
      var fallasAntes = r.Fallas.Count;
      try
      {
         await paso();
      }
      catch (Exception ex)
      {
         MyLogger.logger.Warning(ex, "Playground: no se pudo aplicar {Que} del relevamiento", que);
         r.Fallas.Add(ex is DbUpdateException
            ? $"{que}: la base no aceptó el cambio (el detalle quedó en el registro de errores)"
            : $"{que}: {ex.Message.Split('\n')[0]}");
      }

      // Sólo la pregunta de una acción que salió bien.
      if (r.Fallas.Count == fallasAntes)
         r.Aplicadas.AddRange(preguntas);
   }

   /// <summary>
   /// Looks up the voucher code of each family, drops families without one, and removes duplicates
   /// ignoring case. For example, families FAC and NCR with codes "FA" and "fa" give ["FA"].
   /// </summary>
   private static List<string> DeFamilias(IReadOnlyDictionary<string, string> ventas, IEnumerable<string> familias)
      => familias.Select(f => ventas.TryGetValue(f, out var codigo) ? codigo : null)
                 .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
   #endregion

   #region Límite de crédito y precios con IVA

   /// <summary>
   /// Only the voucher for the "PED" family is changed. Without it the method reports a fact and
   /// returns without a failure, so the question is still credited.
   /// </summary>
   private async Task LimiteCreditoAsync(string alias, bool controla, IReadOnlyDictionary<string, string> ventas, string operador, Resultado r, CancellationToken ct)
   {
      if (!ventas.TryGetValue("PED", out var pedido))
      {
         r.Hechos.Add(controla
            ? "Límite de crédito: el circuito no tiene pedido; la factura en cuenta corriente ya frena a un cliente que pasa su límite."
            : "Límite de crédito: el circuito no tiene un pedido que lo controle.");
         return;
      }

      // Exactly one of the two lists holds the limit code, so the behavior is switched on or off
      // but never both.
      IReadOnlyCollection<string> prender = controla ? [ComporLimite] : [];
      IReadOnlyCollection<string> apagar = controla ? [] : [ComporLimite];
      var cambiados = await ComportamientosAsync(alias, [pedido], prender, apagar, "límite de crédito", operador, r, ct);
      // A null result ends the method without a fact.
      if (cambiados is null) return;

      // An empty list of changed vouchers means the order was already set as asked.
      var cambio = cambiados.Count > 0;
      r.Hechos.Add(controla
         ? $"Límite de crédito: el pedido {pedido} {(cambio ? "ahora controla" : "ya controlaba")} el límite de cada cliente, igual que la factura en cuenta corriente. El límite se carga en la ficha de cada cliente; en 0 no frena."
         : $"Límite de crédito: el pedido {pedido} {(cambio ? "dejó de controlarlo" : "no lo controlaba")}. La factura en cuenta corriente sólo frena a un cliente que tenga un límite cargado.");
   }

   private async Task PrecioFinalAsync(string alias, bool conIva, IReadOnlyDictionary<string, string> ventas, string operador, Resultado r, CancellationToken ct)
   {
      // With no priced sales voucher this adds a failure, so Intentar does not credit
      // "precios.con_iva".
      var codigos = DeFamilias(ventas, FamiliasConPrecio);
      if (codigos.Count == 0)
      {
         r.Fallas.Add("precios con IVA: la base no tiene comprobantes de venta donde configurarlo");
         return;
      }

      IReadOnlyCollection<string> prender = conIva ? [ComporPrecioFinal] : [];
      IReadOnlyCollection<string> apagar = conIva ? [] : [ComporPrecioFinal];
      var cambiados = await ComportamientosAsync(alias, codigos, prender, apagar, "precios con IVA", operador, r, ct);
      if (cambiados is null) return;

      var sinCambio = cambiados.Count == 0 ? " (ya estaban así)" : string.Empty;
      r.Hechos.Add(conIva
         ? $"Precios con IVA: {string.Join(", ", codigos)} muestran y cargan el precio final{sinCambio}. El sistema sigue guardando el precio sin IVA."
         : $"Precios sin IVA: {string.Join(", ", codigos)} trabajan con el precio neto{sinCambio}.");
   }

   /// <summary>
   /// Prende en los comprobantes fiscales de venta las percepciones que dijo (IVA, Ingresos brutos)
   /// y apaga las otras; una opción que no es ninguna de ellas queda pendiente.
   /// </summary>
   private async Task PercepcionesAsync(string alias, List<string> opciones, IReadOnlyDictionary<string, string> ventas, string operador, Resultado r, CancellationToken ct)
   {
      var codigos = DeFamilias(ventas, FamiliasFiscales);
      if (codigos.Count == 0)
      {
         r.Fallas.Add("percepciones: la base no tiene comprobantes de venta donde configurarlas");
         return;
      }
      // Options must match "IVA" or "Ingresos brutos" whole, ignoring case.
      var iva = opciones.Any(o => o.Equals("IVA", StringComparison.OrdinalIgnoreCase));
      var iibb = opciones.Any(o => o.Equals("Ingresos brutos", StringComparison.OrdinalIgnoreCase));
      var otras = opciones.Where(o => !o.Equals("IVA", StringComparison.OrdinalIgnoreCase) && !o.Equals("Ingresos brutos", StringComparison.OrdinalIgnoreCase) && !NoAplica(o)).ToList();
      // Each perception code lands in exactly one list. For example, ["IVA", "Municipal"] switches
      // on the IVA perception, switches off the gross-income one, and leaves "Municipal" pending.
      var prender = new[] { iva ? ComporPercepcionIva : null, iibb ? ComporPercepcionIibb : null }.OfType<string>().ToList();
      var apagar = new[] { iva ? null : ComporPercepcionIva, iibb ? null : ComporPercepcionIibb }.OfType<string>().ToList();
      var cambiados = await ComportamientosAsync(alias, codigos, prender, apagar, "percepciones", operador, r, ct);
      if (cambiados is null) return;

      r.Hechos.Add($"Percepciones: {string.Join(", ", codigos)} " + (prender.Count == 0 ? "no calculan percepciones" : "calculan la de " + string.Join(" y ", new[] { iva ? "IVA" : null, iibb ? "Ingresos brutos" : null }.OfType<string>())) + (cambiados.Count == 0 ? " (ya estaban así)." : "."));
      r.Pendientes.AddRange(otras.Select(o => "ventas.percepciones: " + o));
      // The question is credited only when every option was recognized or NoAplica accepted it.
      if (otras.Count == 0) r.Aplicadas.Add("ventas.percepciones");
   }
   #endregion

   #region Circuito de ventas

   /// <summary>
   /// True when the trimmed step has a known family.
   /// </summary>
   public static bool ArmaElPaso(string paso) => FamiliaDelPaso.ContainsKey(paso.Trim());

   // Un circuito se reconoce entero sólo si todos sus pasos se conocen, no se
   // repite ninguno y cierra con la factura.
   private static List<CircuitoDeVenta> CircuitosDeVenta(string? respuesta)
      => Partes(respuesta ?? string.Empty).Select(texto =>
      {
         // Maps each step to its family. For example, steps for PED, REM and FAC give a circuit,
         // while a repeated step, an unknown step or no FAC gives null Familias.
         var fs = QuataTia.Relevamiento.RelevamientoArbol.Pasos(texto)
            .Select(p => FamiliaDelPaso.GetValueOrDefault(p)).ToList();
         return new CircuitoDeVenta(texto, fs.Count > 0 && fs.All(f => f is not null) && fs.Distinct().Count() == fs.Count && fs.Contains("FAC") ? fs.OfType<string>().ToList() : null);
      }).ToList();

   // Se arman el principal y los que mueven el stock igual que él.
   private static List<CircuitoDeVenta> LosQueSeArman(List<CircuitoDeVenta> circuitos)
   {
      // The first recognized circuit is the main one. Without a recognized circuit nothing is
      // built, and the others are kept only if their ConRemito equals the main one's.
      var principal = circuitos.FirstOrDefault(c => c.Familias is not null);
      return principal is null ? new List<CircuitoDeVenta>() : circuitos.Where(c => c.Familias is not null && c.ConRemito == principal.ConRemito).ToList();
   }
   #endregion
}
