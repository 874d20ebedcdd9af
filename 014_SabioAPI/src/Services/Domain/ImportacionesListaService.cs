/*
 * Reads a supplier price list sent as Excel bytes, matches its code and price rows against the
 * catalog, and stores the result as a draft proposal without writing any price. Resumir only
 * reports what each sheet looks like. ProponerAsync validates the request, opens the workbook and
 * loads the catalog narrowed to the requested scope. It scores every candidate reading, tries the
 * supplier's remembered reading first, joins the rows and then layers warnings onto the DTO's
 * explanation before saving the draft and the original file. The Catalogo object carries the
 * current scope as mutable state, so the order of Acotar calls matters. AplicarAsync lets only one
 * apply run at a time per base, user and draft before delegating the write.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using QuataTia;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Text;

namespace SabioAPI.Services.Domain;

/// <summary>
/// La lista de precios del proveedor llega en Excel. Se cruza contra el catálogo y el resultado
/// queda como borrador para revisar; se aplica recién cuando el usuario lo acepta.
/// </summary>
public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    private const string MarcaCurada = "Curada por el especialista";
    private const string CasoAuditoria = "IAIMPORTAR";
    private const short Todos = -32768;
    private const string SinLinea = "Sin línea";
    private const string YaCargado = "Ya está cargado como ";
    private const int AltasPorTanda = 500;
    private const int LargoCodigo = 20;
    private const int LargoSubrubro = 40;

    private readonly ISabioDbContextFactory _dbFactory;
    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly IUseCaseEventLogService _log;
    private readonly IHttpContextAccessor _http;
    private readonly ImportacionesExcelStore _excels;
    private readonly IMovPreciosService _precios;
    private readonly IArticulosAbmService _abm;
    private readonly IVersionesService _versiones;

    public ImportacionesListaService(ISabioDbContextFactory dbFactory, RalbeTiaPropuestaStore propuestas,
        IUseCaseEventLogService log, IHttpContextAccessor http, ImportacionesExcelStore excels,
        IMovPreciosService precios, IArticulosAbmService abm, IVersionesService versiones)
    {
        _dbFactory = dbFactory;
        _propuestas = propuestas;
        _log = log;
        _http = http;
        _excels = excels;
        _precios = precios;
        _abm = abm;
        _versiones = versiones;
    }

    /// <summary>Qué ve cada hoja, sin escribir nada.</summary>
    public string Resumir(byte[] bytes, string nombreArchivo)
    {
        // AbrirSeguro signals an unreadable file by returning null and putting the message in
        // invalido, which is then returned as the whole summary.
        List<HojaExcel> libro = AbrirSeguro(bytes, nombreArchivo, out string? invalido);
        if (libro is null)
        {
            return invalido!;
        }

        StringBuilder sb = new();
        sb.Append("Archivo ").Append(nombreArchivo).Append(". ").Append(libro.Count)
          .AppendLine(" hojas: al proponer se leen todas.");
        foreach (HojaExcel hoja in libro)
        {
            // Each sheet is detected on its own, with null in place of a request, and a sheet with
            // no code-and-price row is reported rather than skipped silently.
            Deteccion? det = Detectar(hoja, null);
            sb.Append("Hoja \"").Append(hoja.Nombre).Append("\": ");
            if (det == null)
            {
                sb.AppendLine("no parece una lista (sin fila de código y precio).");
                continue;
            }
            sb.Append(det.Pares ? "pares repetidos" : "tabla").Append(", ").Append(det.Filas.Count)
              .Append(" filas, código en ").Append(det.TituloCodigo).Append(", precio en ").Append(det.TituloPrecio).AppendLine(".");
            // Only the first six detected rows are shown as a sample.
            foreach (FilaOrigen f in det.Filas.Take(6))
            {
                sb.Append("  ").Append(f.Codigo).Append(" → ").Append(f.Precio.ToString(EsAr)).AppendLine();
            }
        }
        // An empty workbook still produces the header with 0 sheets, followed by this line;
        // TrimEnd drops the final newline.
        if (libro.Count == 0)
        {
            sb.AppendLine("El archivo no tiene hojas.");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Propone los precios de una lista en Excel. No escribe ningún precio: guarda el borrador
    /// para que el usuario lo acepte o lo rechace desde la tarjeta.
    /// </summary>
    public async Task<(string Texto, string? PropuestaId, ListaPreciosPropuestaDTO? Propuesta)> ProponerAsync(
        byte[] bytes, string nombreArchivo, ListaPreciosPedido pedido, string alias, string usuario,
        string mensajeUsuario, CancellationToken cancellationToken)
    {
        // Both checks run before the file or the database is touched. The factor must be in (0,
        // 1000]: for example, 0.5 and 1000 pass, while 0 and 1000.01 are rejected.
        string? sobre = ValidarCampo(pedido.CampoDestino);
        if (sobre != null)
        {
            return (sobre, null, null);
        }
        if (pedido.Factor <= 0m || pedido.Factor > 1000m)
        {
            return ("El factor tiene que ser mayor que cero y no más de 1000. Usá 1 salvo que el archivo traiga una fracción.", null, null);
        }
        List<HojaExcel> libro = AbrirSeguro(bytes, nombreArchivo, out string? invalido);
        if (libro is null)
        {
            return (invalido!, null, null);
        }
        if (libro.Count == 0)
        {
            return ("El archivo no tiene hojas.", null, null);
        }
        List<Lectura> lecturas = Candidatas(libro, pedido);
        if (lecturas.Count == 0)
        {
            return ("Ninguna hoja tiene filas de código y precio.", null, null);
        }

        // One context serves the whole proposal and is disposed on every return, including the
        // early error return further down.
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // The full catalog is loaded and then narrowed in place. Medir, Unir and the later
        // warnings all see this narrowed view, which SacarFueraDelAlcance widens only temporarily.
        Catalogo catalogo = await CargarCatalogoCompletoAsync(db, cancellationToken);
        catalogo.Acotar(pedido.Alcance);

        // Cada lectura se puntúa contra el catálogo ya acotado al alcance pedido.
        foreach (Lectura l in lecturas)
        {
            l.Tabla = Medir(l.Det, catalogo);
        }

        // Si este proveedor ya tiene guardada la forma de leer el archivo, se prueba primero
        // con eso; si ya no encaja, se investiga de nuevo con el pedido tal cual.
        MemoriaProveedor? memoria = await RecordarAsync(db, nombreArchivo, pedido.CampoDestino, cancellationToken);
        // ConMemoria either returns the request itself or a different object, and the
        // ReferenceEquals check below relies on that to know whether the remembered reading was
        // used.
        ListaPreciosPedido efectivo = ConMemoria(pedido, memoria);
        List<string> nombresHojas = libro.Select(h => h.Nombre).ToList();
        string muertoInicial = TextoInicial(libro);
        CruceElegido c = ElegirCruce(lecturas, catalogo, efectivo, nombreArchivo, muertoInicial, nombresHojas);
        string? recordado = null;
        if (!ReferenceEquals(efectivo, pedido))
        {
            // If the remembered reading does not fit, the match is redone with the raw request. If
            // that also fails, its error is returned below.
            if (c.Error != null)
            {
                efectivo = pedido;
                c = ElegirCruce(lecturas, catalogo, pedido, nombreArchivo, muertoInicial, nombresHojas);
                recordado = "Lo que quedó aprobado para " + memoria!.Proveedor
                            + " no encaja con este archivo; lo investigué de nuevo.";
            }
            else
            {
                // On success with memory, the text describes what was reused and goes in front of
                // the explanation.
                recordado = TextoRecordado(memoria!, c, efectivo.Factor);
            }
        }
        if (c.Error != null)
        {
            return (c.Error, null, null);
        }
        Deteccion det = new(c.Pares, c.TituloCodigo, c.TituloPrecio, c.Filas);
        // The field is upper-cased so that it compares equal to names such as PRELIS or COSREP.
        // For example, "prelis" becomes "PRELIS".
        Uniones u = Unir(c.Filas, catalogo, c.Clave, c.Rubro.Numero, efectivo.CampoDestino.ToUpperInvariant(), efectivo.Factor);
        ListaPreciosPropuestaDTO dto = Armar(nombreArchivo, c.DetalleHojas, det, efectivo, c.Rubro, u, c.Clave, c.Inferencia, c.NotaClave);
        dto.Proveedor = NombreProveedor(nombreArchivo, c.Rubro.Texto);
        dto.Alcance = efectivo.Alcance;
        // A null user message is stored as an empty string.
        dto.Pedido = (mensajeUsuario ?? "").Trim();
        dto.Factor = efectivo.Factor;
        dto.Recordado = recordado;
        if (recordado != null)
        {
            dto.Explicacion = recordado + " " + dto.Explicacion;
        }
        // Los códigos de la lista cuyo artículo quedó fuera de lo elegido no se cuentan como "no están".
        int aparte = SacarFueraDelAlcance(dto, c.Filas, catalogo, c.Clave, efectivo);
        if (aparte > 0)
        {
            dto.Explicacion = dto.Explicacion.TrimEnd() + " " + aparte.ToString("#,0", EsAr)
                              + (aparte == 1 ? " código de la lista es de un artículo" : " códigos de la lista son de artículos")
                              + " que no elegiste: no se tocan.";
        }
        // Both warnings are computed once, appended to the explanation and passed again to
        // CierreParaElUsuario.
        OtroRubro otroRubro = DeOtroRubro(dto, catalogo, c.Clave, c.Rubro.Numero);
        string? avisoCampo = AvisoCampo(dto, catalogo);
        if (otroRubro.Texto != null)
        {
            dto.Explicacion = dto.Explicacion.TrimEnd() + " " + otroRubro.Texto;
        }
        if (avisoCampo != null)
        {
            dto.Explicacion = dto.Explicacion.TrimEnd() + " " + avisoCampo;
        }

        // Se guarda la forma de leer este archivo; si no se puede, el borrador sirve igual.
        try
        {
            string avisoEstructura = await AsegurarDefinicionAsync(db, dto, memoria, cancellationToken);
            if (avisoEstructura.Length > 0)
            {
                dto.Explicacion = dto.Explicacion.TrimEnd() + " " + avisoEstructura;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "No se pudo guardar la definición de la lista {Archivo}", nombreArchivo);
            dto.ImportacionNumero = null;
            dto.Explicacion = dto.Explicacion.TrimEnd() + " No pude guardar la forma de leer este archivo ("
                              + ErrorBaseDatos.Describir(ex).TrimEnd('.') + "). El borrador sirve igual.";
        }

        // Los códigos que no existen se arman contra el catálogo.
        await ArmarNuevosAsync(db, dto, catalogo, cancellationToken);

        // The first save, with a null id, yields the id. The id is then written into the DTO and
        // the draft is saved again under that same id, so the stored copy carries its own id.
        string propuestaId = _propuestas.Guardar(alias, usuario, "lista_precios", dto, null);
        dto.Id = propuestaId;
        _propuestas.Guardar(alias, usuario, "lista_precios", dto, propuestaId);

        // El Excel queda guardado junto a la propuesta.
        _excels.GuardarOriginal(alias, usuario, propuestaId, nombreArchivo, bytes);

        // The reply has two parts: lines meant for the user verbatim, and an internal explanation
        // that is not to be copied.
        StringBuilder t = new();
        t.AppendLine("Cierre para el usuario (empezá tu cierre con estas líneas, tal cual):");
        t.AppendLine(CierreParaElUsuario(dto, otroRubro, avisoCampo));
        t.AppendLine();
        t.AppendLine("Cómo lo armé (para vos; no lo copies):");
        // This case means the supplier's reading was remembered, but no earlier crossing was
        // stored, so the crossing was investigated from scratch.
        if (memoria != null && recordado == null && !memoria.TieneCruce)
        {
            t.AppendLine("Este proveedor ya tenía guardada la forma de leer el archivo, pero ninguna lista "
                         + "aplicada: el cruce lo investigué. Queda guardado cuando se aplique.");
        }
        t.AppendLine(dto.Explicacion);
        t.Append("Leídas ").Append(dto.Leidas).Append(". Cambian ").Append(dto.Cambian)
          .Append(". Iguales ").Append(dto.Iguales).Append(". No están ").Append(dto.NoEstan)
          .Append(". Ambiguas ").Append(dto.Ambiguas).AppendLine(".");
        t.Append("No se escribió ningún precio. La diferencia quedó en la tarjeta para revisar; no la copies.");
        return (t.ToString().TrimEnd(), propuestaId, dto);
    }

    /// <summary>Las líneas con las que el agente cierra su respuesta al usuario.</summary>
    private static string CierreParaElUsuario(ListaPreciosPropuestaDTO dto, OtroRubro otroRubro, string? avisoCampo)
    {
        string archivo = Path.GetFileNameWithoutExtension(dto.Archivo ?? "").Trim();
        string rubro = NombreRubro(dto.Rubro);
        string lista = archivo.Length > 0 ? "la lista «" + archivo + "»" : "la lista";
        // The rubro is added only when the file name does not already contain it, ignoring case.
        // For example, file "Lista Pinturas" with rubro "Pinturas" stays as «Lista Pinturas».
        if (rubro.Length > 0 && !archivo.Contains(rubro, StringComparison.OrdinalIgnoreCase))
        {
            lista += " (rubro " + rubro + ")";
        }
        string cambian = dto.Cambian == 0 ? "no cambia ninguno" : dto.Cambian == 1 ? "1 cambia" : dto.Cambian + " cambian";
        StringBuilder cierre = new StringBuilder("**Quedó armado para revisar el borrador de ").Append(lista)
            .Append(" a ").Append(dto.CampoEtiqueta).Append(": ").Append(cambian);
        if (dto.Iguales > 0)
        {
            cierre.Append(" y ").Append(dto.Iguales).Append(dto.Iguales == 1 ? " ya tenía ese valor" : " ya tenían ese valor");
        }
        if (otroRubro.Cantidad > 0 && otroRubro.Rubro != null)
        {
            cierre.Append("; ").Append(otroRubro.Cantidad).Append(otroRubro.Cantidad == 1 ? " código es del rubro " : " códigos son del rubro ")
                  .Append(otroRubro.Rubro).Append(" y quedan afuera");
        }
        cierre.AppendLine(".**");
        List<string> faltan = new List<string>();
        // Total counts codes attributed to a single other rubro, and Cantidad is the count of the
        // most frequent one. The difference belongs to the remaining rubros.
        if (otroRubro.Total > otroRubro.Cantidad)
        {
            faltan.Add((otroRubro.Total - otroRubro.Cantidad) + " son de otros rubros");
        }
        // Missing codes not attributed to any other rubro are the ones truly not loaded. For
        // example, NoEstan 10 with Total 4 gives 6. When DeOtroRubro returned default, Total is 0
        // and all of them count.
        int faltanDeOtra = dto.NoEstan - otroRubro.Total;
        if (faltanDeOtra > 0)
        {
            faltan.Add(faltanDeOtra + (faltanDeOtra == 1 ? " código no está cargado" : " códigos no están cargados"));
        }
        if (dto.Ambiguas > 0)
        {
            faltan.Add(dto.Ambiguas + (dto.Ambiguas == 1 ? " queda sin escribir porque no se puede decidir solo (código repetido o precio inválido)" : " quedan sin escribir porque no se pueden decidir solos (código repetido o precio inválido)"));
        }
        if (faltan.Count > 0)
        {
            // UnirConY is reached only with at least one part, because of the Count check above.
            cierre.AppendLine(Capitalizar(UnirConY(faltan)) + ".");
        }
        if (avisoCampo != null)
        {
            cierre.AppendLine(avisoCampo);
        }
        cierre.Append(dto.Cambian > 0
            ? "No se escribió ningún precio: se aplica desde la tarjeta marcando el check."
            : "No se escribió ningún precio.");
        // The hint about creating items appears only when some codes are genuinely missing.
        if (faltanDeOtra > 0)
        {
            cierre.AppendLine()
                  .Append("Los que no están se pueden crear desde la tarjeta («Abrir en el Actualizador de precios»): ahí se elige el subrubro, ")
                  .Append("el artículo del que se copian los datos y el código interno.");
        }
        return cierre.ToString();
    }

    /// <summary>Une las partes con comas y una "y" antes de la última.</summary>
    private static string UnirConY(List<string> partes)
    {
        // For example, ["a", "b", "c"] gives "a, b y c", and a single part is returned as is.
        return partes.Count == 1 ? partes[0] : string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1];
    }

    /// <summary>Pone en mayúscula la primera letra.</summary>
    private static string Capitalizar(string texto)
    {
        // The EsAr culture decides the upper-case letter; an empty string is returned unchanged.
        return texto.Length > 0 ? char.ToUpper(texto[0], EsAr) + texto.Substring(1) : texto;
    }

    /// <summary>
    /// De los códigos que no están en lo elegido, cuenta los que son de un único rubro distinto
    /// y arma el aviso con el rubro que más aparece.
    /// </summary>
    private static OtroRubro DeOtroRubro(ListaPreciosPropuestaDTO dto, Catalogo catalogo, string clave, short? rubro)
    {
        // With no rubro and no scope nothing was filtered out, so no missing code can belong to
        // another rubro.
        if (rubro is null && catalogo.SinAlcance)
        {
            return default;
        }
        if (dto.NoEstan == 0)
        {
            return default;
        }
        Dictionary<string, List<ArticuloLite>> indice = catalogo.Indice(clave);
        Dictionary<string, int> trajoOtro = new(StringComparer.OrdinalIgnoreCase);
        foreach (ListaPreciosFilaDTO fila in dto.Filas.Where(f => f.Estado == "no_esta"))
        {
            // Codes absent from the catalog index entirely are ignored here; they remain plain
            // "not loaded".
            if (!indice.TryGetValue(fila.CodigoProveedor.Trim().ToUpperInvariant(), out List<ArticuloLite>? arts))
            {
                continue;
            }
            // Solo cuenta si todos los artículos de ese código que quedan afuera son de un mismo rubro.
            List<string> deOtro = arts.Where(a => !catalogo.Entra(a, rubro)).Select(a => (a.RubroNombre ?? "").Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (deOtro.Count == 1)
            {
                // Each qualifying code adds one to its rubro's tally.
                trajoOtro[deOtro[0]] = trajoOtro.GetValueOrDefault(deOtro[0]) + 1;
            }
        }
        if (trajoOtro.Count == 0)
        {
            return default;
        }
        (string mejor, int cantidad) = trajoOtro.OrderByDescending(p => p.Value).Select(p => (p.Key, p.Value)).First();
        int total = trajoOtro.Values.Sum();
        string texto = "De los " + dto.NoEstan + " códigos que no están " + (catalogo.SinAlcance ? "en este rubro" : "en lo que elegiste")
            + ", " + cantidad + (cantidad == 1 ? " es del rubro " : " son del rubro ") + mejor
            + (total > cantidad ? " y " + (total - cantidad) + " de otros rubros" : "")
            + ": no entran en este borrador; si hacen falta, van en otro con ese rubro.";
        return new OtroRubro(cantidad, total, mejor, texto);
    }

    /// <summary>
    /// Saca del borrador las filas "no está" cuyo código sí existe en el catálogo completo,
    /// fuera del alcance elegido. Devuelve cuántas sacó.
    /// </summary>
    private static int SacarFueraDelAlcance(ListaPreciosPropuestaDTO dto, List<FilaOrigen> filas,
        Catalogo catalogo, string clave, ListaPreciosPedido pedido)
    {
        // Without a scope, or with no missing rows, nothing can fall outside the selection.
        if (catalogo.SinAlcance || dto.NoEstan == 0)
        {
            return 0;
        }
        // The catalog is widened to an empty scope, joined again with no rubro, and then restored
        // to the requested scope so that later steps see the narrowed view again.
        catalogo.Acotar(new ListaPreciosAlcanceDTO());
        Uniones enTodo = Unir(filas, catalogo, clave, null, pedido.CampoDestino.ToUpperInvariant(), pedido.Factor);
        catalogo.Acotar(pedido.Alcance);
        // A "no_esta" row is set aside when its trimmed, upper-cased code matched something in the
        // unrestricted join.
        HashSet<ListaPreciosFilaDTO> aparte = dto.Filas.Where(f => f.Estado == "no_esta"
            && enTodo.PorCodigo.ContainsKey(f.CodigoProveedor.Trim().ToUpperInvariant())).ToHashSet();
        if (aparte.Count == 0)
        {
            return 0;
        }
        dto.Filas.RemoveAll(aparte.Contains);
        // NoEstan is lowered by the same count so that the totals stay consistent with the
        // remaining rows.
        dto.NoEstan -= aparte.Count;
        return aparte.Count;
    }

    /// <summary>
    /// Avisa cuando los valores nuevos parecen ser de otro campo: con PRELIS, si casi todos bajan
    /// y quedan cerca del costo de reposición, o si casi todos bajan mucho; con COSREP, si casi
    /// todos suben más de 60 % y quedan cerca del precio de lista. Devuelve null si no hay señal.
    /// </summary>
    private static string? AvisoCampo(ListaPreciosPropuestaDTO dto, Catalogo catalogo)
    {
        string campo = (dto.CampoDestino ?? "").ToUpperInvariant();
        if (campo != "PRELIS" && campo != "COSREP")
        {
            return null;
        }
        List<(decimal Antes, decimal Despues, ArticuloLite Art)> casos = new();
        foreach (ListaPreciosFilaDTO fila in dto.Filas.Where(f => f.Estado == "cambia"))
        {
            // Only rows with both values positive, and with an internal code that maps to exactly
            // one article, are used, so that article's current Cosrep or Prelis is unambiguous.
            if (fila.Antes is > 0m && fila.Despues is > 0m && fila.CodigoInterno != null
                && catalogo.Codigo.TryGetValue(fila.CodigoInterno.Trim().ToUpperInvariant(), out List<ArticuloLite>? unicos)
                && unicos.Count == 1)
            {
                casos.Add((fila.Antes.Value, fila.Despues.Value, unicos[0]));
            }
        }
        if (casos.Count < 5)
        {
            return null;   // poca muestra para afirmar un patrón
        }
        // "Majority" means at least 80 %: 8 of 10 gives 80 ≥ 80 and passes, while 7 of 10 fails.
        bool Mayoria(int parte, int total) => parte * 10 >= total * 8;
        if (campo == "PRELIS")
        {
            // A row counts here when it drops by more than 15 % and lands near the current
            // replacement cost, as judged by Cercano.
            if (Mayoria(casos.Count(c => c.Despues < c.Antes * 0.85m && Cercano(c.Despues, c.Art.Cosrep)), casos.Count))
            {
                return "Ojo: casi todos los valores nuevos quedan cerca del costo de reposición actual; ¿no es una lista de costos?";
            }
            // This second PRELIS signal looks at drops of more than 35 %, with the discount taken
            // as 1 − after/before. For example, 100 → 50 gives 0.5.
            List<decimal> descuento = casos.Where(c => c.Despues < c.Antes * 0.65m).Select(c => 1m - c.Despues / c.Antes).ToList();
            if (!Mayoria(descuento.Count, casos.Count))
            {
                return null;
            }
            descuento.Sort();
            // The median is the element at Count/2 after sorting, which is the upper middle for
            // even counts. For example, [0.4, 0.5, 0.6, 0.7] picks 0.6, shown as 60 %.
            decimal mediano = Math.Round(descuento[descuento.Count / 2] * 100m);
            return "Ojo: con el precio de lista casi todos bajan, alrededor de " + mediano.ToString("0", EsAr) + " %; ¿no es el costo?";
        }
        // For COSREP, a row counts when it rises by more than 60 % and Cercano judges it close to
        // the current list price.
        int subidas = casos.Count(c => c.Despues > c.Antes * 1.6m && Cercano(c.Despues, c.Art.Prelis));
        if (!Mayoria(subidas, casos.Count))
        {
            return null;
        }
        return "Ojo: casi todos suben más de 60 % y quedan cerca del precio de lista actual; ¿no son precios de lista?";
    }

    /// <summary>Aplica el borrador aceptado, una sola vez a la vez por base, usuario y borrador.</summary>
    public async Task<ListaPreciosAccionDTO> AplicarAsync(string alias, string usuario, string id, short usuari,
        bool acepta, CancellationToken cancellationToken)
    {
        if (!acepta)
        {
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "Tenés que aceptar lo propuesto antes de aplicar." };
        }
        // Dos clics seguidos no escriben dos veces el mismo borrador.
        string clave = alias.Trim().ToLowerInvariant() + ":" + usuario.Trim().ToLowerInvariant() + ":" + id.Trim();
        // TryAdd fails when the key is already present, so a second concurrent request is rejected
        // at once instead of waiting.
        if (!Aplicando.TryAdd(clave, 0))
        {
            return new ListaPreciosAccionDTO { Ok = false, Mensaje = "Este borrador ya se está aplicando. Esperá el resultado." };
        }
        try
        {
            return await AplicarUnaVezAsync(alias, usuario, id, usuari, cancellationToken);
        }
        finally
        {
            // The key is removed in finally, even after an exception or cancellation, so that a
            // later attempt on the same draft is possible.
            Aplicando.TryRemove(clave, out _);
        }
    }
}
