/*
 * Builds and edits the draft of a new voucher type. It turns a voucher's settings into readable
 * detail lines, finds existing vouchers that already fit each requested family, picks default
 * print settings and the CAE type of a point of sale, and merges chain segments into the circuit
 * text kept in the parameters table. The circuit is a semicolon-separated list of "A->B" segments:
 * ArmarTramos builds them, FusionarCircuito adds the ones not yet present, and RenombrarItems
 * rewrites codes inside them. Renaming and describing both pass a callback over the stored draft
 * items to _previa.Retocar. They republish the card and rebuild the preview only when that call
 * returns a message.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Arma el borrador de un comprobante nuevo: sus renglones, sus talonarios y el circuito que vive en
/// <c>SISTEMA.PARAMETRO</c> <c>REGLACOMPR</c>.
/// </summary>
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>
    /// Seven fixed lines come first, one per setting. The counter-voucher line follows only when
    /// Contra has text, and a behaviours line always closes the list. Descpr is compared with true,
    /// so a null value reads as "no".
    /// </summary>
    private static List<string> DetallesDe(ComprobanteTipoDTO dto)
    {
        var detalles = new List<string>
        {
            $"Código {dto.Codigo} · {dto.Descri} · tipo {dto.Tipo}",
            $"Se graba en {dto.Tabla}",
            dto.Afesal ? $"AFESAL sí, signo {dto.Signo}" : "AFESAL no",
            dto.Afestk ? $"AFESTK sí, signo {dto.Sigstk}" : "AFESTK no",
            dto.Cprstk == 1 ? "CPRSTK sí (compromete)" : "CPRSTK no",
            dto.Descpr == true ? "DESCPR sí (descuenta el comprometido)" : "DESCPR no",
            $"LIBIVA {dto.Libiva}",
        };

        if (!string.IsNullOrWhiteSpace(dto.Contra))
            detalles.Add($"Contracomprobante de {dto.Contra}");

        // A decoded behaviour with an empty value prints as its key alone; any other prints as
        // key=value.
        var tiene = ComportamientoCatalog.Decodificar(dto.Compor);
        detalles.Add(tiene.Count == 0
            ? "Sin comportamientos: se piden aparte si hacen falta"
            : "Comportamientos: " + string.Join(", ", tiene.Select(c => c.Valor.Length == 0 ? c.Clave : c.Clave + "=" + c.Valor)));

        return detalles;
    }

    /// <summary>
    /// Cuando el comprobante nuevo es un remito, avisa qué comprobantes de venta ya descargan stock: si siguen en
    /// uso junto al remito, el stock sale dos veces.
    /// </summary>
    private static async Task<string?> AvisoDeStockAsync(SabioDbContext.SabioDbContext db, string mueve, CancellationToken ct)
    {
        // Only a new remito gets the warning; any other kind returns null, which means no notice.
        if (mueve != "remito") return null;

        // Sales vouchers (Tipo 1) with Afestk set already take stock out. Only their codes are
        // read, without tracking, because they are just listed.
        var descuentan = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == 1 && c.Afestk)
            .Select(c => c.Codigo)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Codes are trimmed and blank or null ones are dropped, so a table holding only empty
        // codes yields no warning.
        var existentes = descuentan
            .Select(c => (c ?? string.Empty).Trim())
            .Where(c => c.Length > 0)
            .ToList();
        if (existentes.Count == 0) return null;

        return "OJO: ya hay comprobantes de venta que descargan stock (" + string.Join(", ", existentes) + "). "
            + "Si esos siguen en uso junto al remito nuevo, el stock sale dos veces.";
    }

    // --------------------------- la cadena ---------------------------

    /// <summary>
    /// Los tramos de la cadena: cada familia unida a la siguiente, sin las notas, y al cierre la factura con su
    /// nota de crédito.
    /// </summary>
    private static List<string> ArmarTramos(IReadOnlyList<string> familias, IReadOnlyDictionary<string, string> asignados)
    {
        // Credit and debit notes are left out of the linear chain. Every remaining family must
        // have an entry in asignados, or the indexer throws.
        var seguidas = familias.Where(f => f != "NCR" && f != "NDB").ToList();
        var tramos = new List<string>();

        // Each consecutive pair makes one segment. For families PED, REM, FAC the segments are
        // PED->REM and REM->FAC; one family or none gives no linear segments.
        for (var i = 0; i + 1 < seguidas.Count; i++)
            tramos.Add(asignados[seguidas[i]] + "->" + asignados[seguidas[i + 1]]);

        // The invoice-to-credit-note segment is added only when both FAC and NCR are assigned; a
        // debit note never gets a segment here.
        if (asignados.TryGetValue("FAC", out var hoy) && asignados.TryGetValue("NCR", out var anula))
            tramos.Add(hoy + "->" + anula);

        return tramos;
    }

    /// <summary>La cadena tal como queda, sin las notas, para mostrarla.</summary>
    private static List<string> CadenaVisible(IReadOnlyList<string> familias, IReadOnlyDictionary<string, string> asignados)
        => familias.Where(f => f != "NCR" && f != "NDB").Select(f => asignados[f]).ToList();

    /// <summary>
    /// Suma al circuito actual los tramos que todavía no están. Un tramo que haría pasar el circuito de
    /// <c>TopeCircuito</c> caracteres no se agrega y queda en <c>sobra</c>.
    /// </summary>
    private static string FusionarCircuito(string actual, IReadOnlyList<string> tramos, out List<string> sobra)
    {
        // Empty pieces are dropped after trimming, so "A->B; ;B->C" becomes the two segments A->B
        // and B->C.
        var lista = actual
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // The set compares case-insensitively and also catches repeats within tramos, so each new
        // segment is tried at most once.
        var yaEstan = lista.ToHashSet(StringComparer.OrdinalIgnoreCase);
        sobra = [];

        foreach (var tramo in tramos)
        {
            if (!yaEstan.Add(tramo)) continue;

            // The length is measured on the joined text including the candidate. A rejected
            // segment does not stop a later, shorter one from fitting.
            var candidata = string.Join(';', lista.Append(tramo));
            if (candidata.Length > TopeCircuito) sobra.Add(tramo);
            else lista.Add(tramo);
        }

        // Existing segments keep their order, but the spaces around semicolons are gone because
        // the list is rejoined without them.
        return string.Join(';', lista);
    }

    /// <summary>Todos los códigos que nombra un circuito, para medir cuáles quedan.</summary>
    private static IEnumerable<string> CodigosDelCircuito(string circuito) => circuito
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(t => t.Split("->", StringSplitOptions.RemoveEmptyEntries))
        .Select(c => c.Trim().ToUpperInvariant())
        .Where(c => c.Length == 3);

    // --------------------------- la boca y el talonario ---------------------------

    /// <summary>
    /// El estilo y el tipo de impresión por defecto: el estilo -1 y el tipo 3 si existen; si no, el menor de cada
    /// tabla, y con la tabla vacía, -1 y 3.
    /// </summary>
    private static async Task<(short Estilo, short Tipo)> ImpresionPorDefectoAsync(
        SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Only the numbers of each table are read, and the choice is made in memory.
        var estilos = await db.Estiloimpresion.AsNoTracking().Select(e => e.Numero).ToListAsync(ct).ConfigureAwait(false);
        var tipos = await db.Tipoimpresion.AsNoTracking().Select(t => t.Numero).ToListAsync(ct).ConfigureAwait(false);

        // For styles {2, 5} there is no -1, so the smallest, 2, is chosen. An empty table falls
        // back to -1, the same value as when -1 exists; the type follows the same rule with 3.
        short estilo = estilos.Contains((short)-1) ? (short)-1 : (estilos.Count > 0 ? estilos.Min() : (short)-1);
        short tipo = tipos.Contains((short)3) ? (short)3 : (tipos.Count > 0 ? tipos.Min() : (short)3);

        return (estilo, tipo);
    }

    /// <summary>
    /// El tipo de CAE de una boca, desde <c>GENCAE{boca}</c>. Nulo cuando falta alguno de los dos textos.
    /// </summary>
    private static async Task<string?> TipoCaeDeBocaAsync(SabioDbContext.SabioDbContext db, short boca, CancellationToken ct)
    {
        // The parameter row is looked up under the first company number the query returns. With no
        // company rows, this is the type's default value.
        var emp = await db.Empresas.Select(e => e.Numero).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // The point of sale is padded to four digits, so boca 3 looks for GENCAE0003.
        var codigo = $"GENCAE{boca:0000}";
        var fila = await db.Parametros.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Empres == emp && p.Codigo == codigo, ct)
            .ConfigureAwait(false);

        if (fila?.Texto1 is null || fila.Texto2 is null) return null;

        // Both texts are trimmed, joined with a bar and uppercased, so " x " and "y" give "X|Y".
        return (fila.Texto1.Trim() + "|" + fila.Texto2.Trim()).ToUpperInvariant();
    }

    // --------------------------- los que ya hay ---------------------------

    /// <summary>
    /// De cada familia pedida, el comprobante de la base que ya sirve para ella.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ComprobantesDeFamiliasAsync(
        string alias, IReadOnlyCollection<string> familias, CancellationToken ct)
    {
        var deLaBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Families are trimmed, uppercased and deduplicated. Only those in FamiliasDePaso or the
        // two note families are kept; any other family is silently ignored.
        var conocidas = familias
            .Select(f => (f ?? string.Empty).Trim().ToUpperInvariant())
            .Where(f => FamiliasDePaso.Contains(f) || f == "NCR" || f == "NDB")
            .Distinct()
            .ToList();
        // With nothing to look up, no context is created and an empty map comes back.
        if (conocidas.Count == 0) return deLaBase;

        await using var db = _factory.CreateDbContext(alias);
        // All voucher rows are loaded once and matched in memory for every family.
        var existentes = await db.Comprobantes.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);

        foreach (var familia in conocidas)
        {
            // A family with no reusable voucher, or one whose code is blank after trimming, is
            // simply absent from the result.
            var c = BuscarReusable(existentes, PlantillaDe(familia, "factura"))?.Codigo;
            var codigo = (c ?? string.Empty).Trim().ToUpperInvariant();
            if (codigo.Length > 0) deLaBase[familia] = codigo;
        }

        return deLaBase;
    }

    /// <summary>
    /// Un comprobante existente de la familia que se porta como pide la plantilla. Entre varios, el canónico; si
    /// no está, el primero por código.
    /// </summary>
    private static ComprobantesModel? BuscarReusable(IReadOnlyList<ComprobantesModel> existentes, Plantilla plantilla)
    {
        // A candidate must be a sales voucher (Tipo 1) written to the template's table that
        // matches the balance flag. When it affects the balance, its sign must match too. It must
        // also match the VAT book, not be a budget (a null Presup counts as 0), and commit stock
        // exactly when the template does (a null Cprstk counts as not committing).
        var candidatos = existentes
            .Where(c => EsDeLaFamilia(c.Codigo, plantilla))
            .Where(c => c.Tipo == 1
                && string.Equals((c.Tabla ?? string.Empty).Trim(), plantilla.Tabla, StringComparison.OrdinalIgnoreCase)
                && c.Afesal == plantilla.Afesal
                && (!plantilla.Afesal || string.Equals((c.Signo ?? string.Empty).Trim(), plantilla.Signo, StringComparison.Ordinal))
                && c.Libiva == plantilla.Libiva
                && c.Presup.GetValueOrDefault() == 0
                && (c.Cprstk.GetValueOrDefault() == 1) == plantilla.Compromete)
            .ToList();
        if (candidatos.Count == 0) return null;

        // The canonical code wins even when others sort before it. Otherwise ordinal order
        // decides, so between FCB and FCA the result is FCA.
        return candidatos.FirstOrDefault(c => string.Equals((c.Codigo ?? string.Empty).Trim(), plantilla.Canonico, StringComparison.OrdinalIgnoreCase))
            ?? candidatos.OrderBy(c => c.Codigo, StringComparer.Ordinal).First();
    }

    /// <summary>
    /// A code belongs when, trimmed, it is exactly three characters and either equals the canonical
    /// code or starts with the family prefix, both compared case-insensitively.
    /// </summary>
    private static bool EsDeLaFamilia(string? codigo, Plantilla plantilla)
    {
        var limpio = (codigo ?? string.Empty).Trim();
        return limpio.Length == 3
            && (string.Equals(limpio, plantilla.Canonico, StringComparison.OrdinalIgnoreCase)
                || limpio.StartsWith(plantilla.Familia, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>En qué se aparta un comprobante que se reusa de lo que el circuito espera de él.</summary>
    private static List<string> AvisosDeReuso(ComprobantesModel existente, Plantilla plantilla)
    {
        // Each mismatch adds one sentence; an empty list means the existing voucher already
        // behaves as the circuit expects.
        var avisos = new List<string>();
        var codigo = (existente.Codigo ?? string.Empty).Trim();
        var como = plantilla.Descri.ToLowerInvariant();

        if (!string.Equals((existente.Tabla ?? string.Empty).Trim(), plantilla.Tabla, StringComparison.OrdinalIgnoreCase))
            avisos.Add($"{codigo} se graba en {existente.Tabla?.Trim()} y en este circuito hace de {como}, que va en {plantilla.Tabla}.");

        if (existente.Afesal != plantilla.Afesal)
            avisos.Add(existente.Afesal
                ? codigo + " afecta el saldo de la cuenta corriente y como " + como + " no debería."
                : codigo + " no afecta el saldo de la cuenta corriente y como " + como + " debería.");

        if (existente.Libiva != plantilla.Libiva)
            avisos.Add($"{codigo} tiene Libro IVA {existente.Libiva} y como {como} lleva {plantilla.Libiva}.");

        // A null Cprstk counts as not committing, the same rule BuscarReusable uses.
        if ((existente.Cprstk.GetValueOrDefault() == 1) != plantilla.Compromete)
            avisos.Add(plantilla.Compromete
                ? codigo + " no compromete stock y como " + como + " debería."
                : codigo + " compromete stock y como " + como + " no debería.");

        // The stock sign is compared only when both sides move stock. When the flag itself
        // differs, the flag warning takes the place of the sign check.
        if (existente.Afestk != plantilla.MueveStock)
            avisos.Add(existente.Afestk
                ? codigo + " ya descarga stock y en este circuito no debería: si lo dejás así, el stock sale dos veces."
                : codigo + " hoy no mueve stock y en este circuito debería moverlo.");
        else if (existente.Afestk
            && !string.Equals((existente.Sigstk ?? string.Empty).Trim(), plantilla.SignoStock, StringComparison.Ordinal))
            avisos.Add($"{codigo} mueve stock con signo {existente.Sigstk?.Trim()} y el circuito espera {plantilla.SignoStock}.");

        // A null Descpr counts as false.
        if (existente.Descpr.GetValueOrDefault() != plantilla.Descpr)
            avisos.Add(plantilla.Descpr
                ? codigo + " no descuenta el comprometido y en este circuito debería."
                : codigo + " descuenta el comprometido y en este circuito no debería.");

        return avisos;
    }

    /// <summary>El circuito de <c>REGLACOMPR</c> tal como está, sin espacios de más; vacío si no hay.</summary>
    private static async Task<string> LeerCircuitoCrudoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // The first row with the circuit code is used, with no filter on company. A missing row or
        // a null Texto1 gives an empty string.
        var fila = await db.Parametros.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Codigo == ParametroCircuito, ct)
            .ConfigureAwait(false);

        return (fila?.Texto1 ?? string.Empty).Trim();
    }

    // --------------------------- renombrar ---------------------------

    /// <summary>
    /// Renombra un código en lo que todavía es un borrador: el alta, los contracomprobantes que lo nombran, sus
    /// talonarios y el circuito. El código nuevo no puede existir ya en la base.
    /// </summary>
    public async Task<ComprobanteBorradorResultDTO> RenombrarEnBorradorAsync(
        string alias, ComprobanteWriteSesion sesion, string? viejo, string? nuevo, CancellationToken ct)
    {
        // The old code is only trimmed and uppercased, while the new one goes through CodigoNuevo
        // before any check.
        var desde = (viejo ?? string.Empty).Trim().ToUpperInvariant();
        var hasta = CodigoNuevo(nuevo);

        if (desde.Length == 0 || hasta.Length == 0)
            return Fallo("Decime qué código cambiar y por cuál: `renombrar` de FAW a FCH.");
        // The new code must be exactly three characters, each a letter or digit;
        // char.IsLetterOrDigit accepts any Unicode letter.
        if (hasta.Length != 3 || !hasta.All(char.IsLetterOrDigit))
            return Fallo("El código " + hasta + " no sirve: son exactamente 3 letras o números.");
        // The comparison runs after uppercasing, so renaming fch to FCH is rejected as the same
        // code.
        if (desde == hasta) return Fallo(desde + " ya se llama así.");

        await using var db = _factory.CreateDbContext(alias);

        // The clash is checked against the database before any draft item is touched, so a
        // rejected rename leaves the draft as it was.
        if (await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == hasta, ct).ConfigureAwait(false))
            return Fallo(hasta + " ya existe en esta base. Elegí otro código, o mirá qué hace hoy con "
                + "`radiografia_comprobante` antes de decidir.");

        // RenombrarItems edits the items inside Retocar. A null result is reported as "no row with
        // that code" and skips republishing.
        var resultado = _previa.Retocar(sesion, alias, items => RenombrarItems(items, desde, hasta));
        if (resultado is null)
            return Fallo("No hay ningún renglón con el código " + desde + ". Mirá el borrador antes.");

        // The card is republished before the preview is built. The message joins the change
        // summary with the draft's full text.
        RepublicarTarjeta(sesion, alias);
        return new ComprobanteBorradorResultDTO
        {
            Ok = true,
            Mensaje = resultado + "\n" + _previa.Texto(sesion, alias),
            Previa = ArmarVista(sesion, alias, _previa.PropuestaIdDe(sesion, alias) ?? string.Empty, false),
        };
    }

    // --------------------------- cambiar la descripcion ---------------------------

    /// <summary>
    /// Cambia la descripcion de un codigo del borrador. La descripción entra en <c>LargoDescripcion</c> caracteres.
    /// </summary>
    public ComprobanteBorradorResultDTO DescribirEnBorrador(
        string alias, ComprobanteWriteSesion sesion, string? codigo, string? descripcion)
    {
        // Unlike renaming, this needs no database, so it runs synchronously.
        var cod = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        var texto = (descripcion ?? string.Empty).Trim();

        if (cod.Length == 0 || texto.Length == 0)
            return Fallo("Decime a qué código ponerle qué descripción.");
        // The limit applies to the trimmed text, so surrounding spaces do not count.
        if (texto.Length > LargoDescripcion)
            return Fallo($"La descripción entra en {LargoDescripcion} caracteres y esta tiene {texto.Length}.");

        // DescribirItems does the edit inside Retocar; a null result means no row matched the
        // code.
        var resultado = _previa.Retocar(sesion, alias, items => DescribirItems(items, cod, texto));
        if (resultado is null)
            return Fallo("No hay ningún renglón con el código " + cod + ". Mirá el borrador antes.");

        RepublicarTarjeta(sesion, alias);
        return new ComprobanteBorradorResultDTO
        {
            Ok = true,
            Mensaje = resultado + "\n" + _previa.Texto(sesion, alias),
            Previa = ArmarVista(sesion, alias, _previa.PropuestaIdDe(sesion, alias) ?? string.Empty, false),
        };
    }

    /// <summary>
    /// Rewrites the draft items in place and returns a summary, or null when nothing counted as a
    /// change. Only alta rows add to the summary, so talonario or circuit rewrites on their own
    /// still return null.
    /// </summary>
    private static string? RenombrarItems(
        List<ComprobantesIAPreviaStore.Item> items, string desde, string hasta)
    {
        var cambios = new List<string>();
        foreach (var i in items)
        {
            switch (i.Tipo)
            {
                // Only alta rows of the voucher type are handled here. A payload that does not
                // unpack is skipped.
                case RenglonTipo when i.Accion == "alta":
                    var dto = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(i.PayloadJson);
                    if (dto is null) continue;

                    // Si soy el de otro, me repunta: nunca una flecha a un código que no existe.
                    if (!string.Equals(i.Destino, desde, StringComparison.OrdinalIgnoreCase))
                    {
                        if (dto.Contra is null
                            || !string.Equals(dto.Contra.Trim(), desde, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Besides the payload, the detail lines of the other row get the code
                        // replaced, so the displayed counter-voucher matches.
                        dto.Contra = hasta;
                        Reempaquetar(i, dto);
                        i.Detalles = i.Detalles.Select(d => Sustituir(d, desde, hasta)).ToList();
                        cambios.Add(i.Destino + " ahora contracomprobanta a " + hasta);
                        continue;
                    }

                    // The renamed row's description has the old code replaced and is then passed
                    // to Recortar. Destino, title, summary and details all follow.
                    dto.Codigo = hasta;
                    dto.Descri = Recortar(Sustituir(dto.Descri ?? string.Empty, desde, hasta));
                    Reempaquetar(i, dto);

                    i.Destino = hasta;
                    i.Titulo = Sustituir(i.Titulo, desde, hasta);
                    i.Resumen = Sustituir(i.Resumen, desde, hasta);
                    i.Detalles = i.Detalles.Select(d => Sustituir(d, desde, hasta)).ToList();
                    cambios.Add(desde + " → " + hasta);
                    break;

                // Talonarios are matched on their Compro field, not on Destino. Once matched,
                // Destino and the texts are rewritten as well.
                case "talonario":
                    var ta = ComprobantesIAPreviaStore.Desempaquetar<TalonarioSaveDTO>(i.PayloadJson);
                    if (ta is null) continue;

                    var comproVieja = (ta.Compro ?? string.Empty).Trim();
                    if (!string.Equals(comproVieja, desde, StringComparison.OrdinalIgnoreCase)) continue;

                    ta.Compro = hasta;
                    ta.Nombre = Recortar(Sustituir(ta.Nombre ?? string.Empty, desde, hasta));
                    Reempaquetar(i, ta);

                    i.Destino = Sustituir(i.Destino, desde, hasta);
                    i.Titulo = Sustituir(i.Titulo, desde, hasta);
                    i.Resumen = Sustituir(i.Resumen, desde, hasta);
                    i.Detalles = i.Detalles.Select(d => Sustituir(d, desde, hasta)).ToList();
                    break;

                // A circuit row is skipped unless its text contains the old code anywhere,
                // case-insensitively. The payload is replaced by a new record built from the
                // substituted text.
                case RenglonCircuito:
                    var regla = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteReglaPayload>(i.PayloadJson);
                    if (regla?.Circuito is null
                        || !regla.Circuito.Contains(desde, StringComparison.OrdinalIgnoreCase)) continue;

                    Reempaquetar(i, new ComprobanteReglaPayload(Sustituir(regla.Circuito, desde, hasta)));
                    i.Titulo = Sustituir(i.Titulo, desde, hasta);
                    i.Detalles = i.Detalles.Select(d => Sustituir(d, desde, hasta)).ToList();
                    break;
            }
        }

        // A single rename reads "Listo: FAW → FCH." and always ends with the sentence about
        // talonarios and the circuit.
        return cambios.Count == 0
            ? null
            : "Listo: " + string.Join(" · ", cambios) + ". También cambié sus talonarios y el circuito.";
    }
}
