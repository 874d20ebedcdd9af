using System.ComponentModel.DataAnnotations;
using System.Data;
using SabioAPI.Interfaces;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <inheritdoc cref="IComprobantesIAService" />
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <inheritdoc />
    public async Task<ComprobanteNumeracionDiagnosticoDTO> DiagnosticarNumeracionAsync(
        string alias,
        string codigo,
        string? letra,
        short? boca,
        IReadOnlyList<string> retenciones,
        short? unineg,
        CancellationToken ct,
        bool operadorSupervisor = false)
    {
        var buscado = Norm(codigo);
        var dto = new ComprobanteNumeracionDiagnosticoDTO { Alias = alias, Codigo = buscado };

        if (await SinLecturaAsync(alias, operadorSupervisor, ct).ConfigureAwait(false) is { } inactivo)
        {
            dto.Avisos.Add(inactivo);
            return dto;
        }

        await using var db = _factory.CreateDbContext(alias);

        var tipos = await db.Comprobantes.AsNoTracking().ToListAsync(ct);
        var vinculos = await db.Comproxtal.AsNoTracking().ToListAsync(ct);
        // ToDictionary throws on a repeated talonario Numero.
        var talonarios = (await db.Talonarios.AsNoTracking().ToListAsync(ct)).ToDictionary(t => t.Numero);

        // The match is case- and space-insensitive through Norm. If several types normalise to the
        // same code, the first one read wins.
        var comprobante = tipos.FirstOrDefault(c => Norm(c.Codigo) == buscado);
        if (comprobante is null)
        {
            return dto;
        }

        dto.Existe = true;
        dto.Descripcion = comprobante.Descri?.Trim();
        dto.Generado = comprobante.Tipnum == 2;

        // El número de este comprobante, filtrado por su letra y boca. Si no hay ninguno, es
        // exactamente el "No hay talonario definido" de la factura 00003: mismo talonario, misma
        // letra, más información para decidir qué cambiar.
        dto.Talonarios = Vinculos(vinculos, talonarios, buscado);
        // A missing boca is treated as 0, meaning any boca.
        dto.Principal = DiagnosticarPrincipal(dto, Norm(letra), boca ?? 0);

        // Antes de las retenciones corresponde saber si ESTE comprobante es un pago o un cobro: el
        // tipo define qué talonarios se grillan. El escritorio no los lista a todos: los filtra por
        // el tipo exacto que esté cargado en esa fila de la pestaña "Retencs." (columna Tcomp2).
        var pago = comprobante.Tipo == 5;
        var cobro = comprobante.Tipo == 4;
        if (!pago && !cobro)
        {
            // Una factura, una nota o un remito no retiene nada: esas columnas no se muestran.
            if (retenciones.Count > 0)
            {
                dto.Avisos.Add(buscado + " no es un pago ni un cobro: no numera certificados de retención.");
            }

            return dto;
        }

        // Payments (Tipo 5) list retention types 7; collections (Tipo 4) list types 8. Only those
        // with Retenc set to 1 count as listed.
        var tipoRetencion = pago ? (short)7 : (short)8;
        var listadas = tipos
            .Where(c => c.Tipo == tipoRetencion && (c.Retenc ?? 0) == 1)
            .ToList();

        // Un código que el usuario pida y no aparezca en esa grilla no va a llegar: el escritorio no
        // le busca talonario porque la grilla no lo lista.
        var pedidas = retenciones
            .Select(Norm)
            .Where(c => c.Length > 0)
            .Distinct()
            .ToList();

        foreach (var pedida in pedidas.Where(c => listadas.All(l => Norm(l.Codigo) != c)))
        {
            dto.Avisos.Add($"{pedida} no aparece en la grilla de retenciones del {(pago ? "pago" : "cobro")} " +
                $"(tiene que ser tipo {tipoRetencion} con \"lleva retenciones\"): el escritorio no la numera.");
        }

        // Qué línea se fija en la importación: si el usuario indicó las retenciones, la que se va a
        // pagar; si no, TODAS las del comprobante. En grande esa segunda lectura llega a marcar como
        // que no van a llegar retenciones que sí llegan, porque el escritorio sigue y numera una por
        // una hasta la que realmente toca (las de importe distinto de 0, que es la regla obligatoria).
        var conImporte = pedidas.Count == 0
            ? listadas
            : listadas.Where(l => pedidas.Contains(Norm(l.Codigo))).ToList();

        if (pedidas.Count == 0)
        {
            dto.Avisos.Add("Sin retenciones indicadas se supone que TODAS llevan importe: es el peor caso. " +
                "Con las del pago real (las que tienen total mayor a cero) el resultado es exacto.");
        }

        var asientos = await db.Autoasiento.AsNoTracking().ToListAsync(ct);
        var delComprobante = asientos
            .Where(a => Norm(a.Compro) == buscado)
            .ToList();

        // When no business unit is given, the unit of the voucher's first automatic entry is used.
        // It stays null when the voucher has none, and then no line matches.
        dto.Unineg = unineg ?? delComprobante.Select(a => (short?)a.Unineg).FirstOrDefault();
        // Lines with no Orden sort last.
        var renglones = delComprobante
            .Where(a => a.Unineg == dto.Unineg
                && ImputacionesRetencion.Contains(a.Codimp))
            .OrderBy(a => a.Orden ?? short.MaxValue)
            .ToList();

        if (renglones.Count == 0)
        {
            if (conImporte.Count > 0)
            {
                dto.Avisos.Add($"El asiento automático de {buscado} (unidad de negocio {dto.Unineg}) no tiene " +
                    "renglones de retención: el escritorio no numera ningún certificado.");
            }

            return dto;
        }

        // Los nombres de las imputaciones, para identificar cada grupo.
        var impu = await db.Imputaciones.AsNoTracking().ToListAsync(ct);
        // ToDictionary throws if two imputaciones share a Numero.
        var nombresImputacion = impu.ToDictionary(i => i.Numero, i => i.Nombre?.Trim());

        // Las numeradas. Un comprobante con importe de retención que NO aparece acá, va a seguir a
        // grabar sin retenciones: es la causa de que una NC como NDA (importe 576,98) llegue sin
        // certificado, mientras que NDI (importe 0,00) pasa y sigue al siguiente paso.
        var numeradas = new HashSet<string>();

        foreach (var renglon in renglones)
        {
            var grupo = new RetencionGrupoDiagnosticoDTO
            {
                Codimp = renglon.Codimp,
                Imputacion = nombresImputacion.GetValueOrDefault(renglon.Codimp),
            };

            // Valores DENTRO de este grupo: cada imputación arranca de cero, como
            // lockRetenc(o_iRetenc): $IMPORTETRET, $BOCASCERT, $LAST_COMP_RET y $TOTALRET se asignan
            // sobre los del registro en curso.
            short bocaBuscada = 0;
            // Keeps the last automatic code that numbered successfully, so a boca-mismatch failure
            // can say which retention the boca came from.
            string? heredaDe = null;
            var cortado = false;

            foreach (var comp in conImporte)
            {
                var cod = Norm(comp.Codigo);

                // Numeración SOLO por el asiento con Unineg: sin esa línea, este comprobante no
                // numera nada aquí y va al aviso de abajo, no a una imputación equivocada.
                if (!asientos.Any(a => a.Unineg == dto.Unineg && Norm(a.Compro) == cod
                        && a.Codimp == renglon.Codimp))
                {
                    continue;
                }

                numeradas.Add(cod);

                var paso = new RetencionPasoDiagnosticoDTO
                {
                    Codigo = cod,
                    Descripcion = comp.Descri?.Trim(),
                    Generado = comp.Tipnum == 2,
                    Letra = Norm(comp.Letra),
                    BocaBuscada = bocaBuscada,
                    HeredaDe = heredaDe,
                    Talonarios = Vinculos(vinculos, talonarios, cod),
                };
                grupo.Pasos.Add(paso);

                // Once one automatic retention in a group fails, every later step in that group is
                // reported as not reached. It is still added to Pasos so the list shows what got
                // cut.
                if (cortado)
                {
                    // obtenerRetencion() → "ERR:codigo_autonumeracion_obligatorio": el escritorio
                    // corta el cobro y no graba nada más.
                    paso.Resultado = "No llega: la grabación ya se cortó en una retención anterior.";
                    continue;
                }

                if (!paso.Generado)
                {
                    // Numeración ingresada: lockRetenc(o_iRetenc) la saltea como "automática" y la
                    // boca sigue siendo la de la anterior.
                    paso.Resultado = "Numeración ingresada: el usuario carga el número del certificado; "
                        + "no busca talonario.";
                    continue;
                }

                // Only automatic steps with no earlier failure reach here. Manual ones keep the
                // previous bocaBuscada and heredaDe untouched.
                PasoRetencion(paso);

                if (paso.Falla)
                {
                    cortado = true;
                    dto.Fallas.Add($"{cod} ({grupo.Imputacion ?? $"imputación {renglon.Codimp}"}): {paso.Resultado}");
                    continue;
                }

                // A successful step passes its chosen boca to the next retention in the same
                // group. For example, if step one picks boca 3, step two must have a number book
                // with boca 3 or it fails, even when it has a book at boca 1.
                bocaBuscada = paso.BocaElegida ?? 0;
                heredaDe = cod;
            }

            if (grupo.Pasos.Count > 0)
            {
                dto.Grupos.Add(grupo);
            }
        }

        // Notices about retentions with no automatic entry are raised only when the caller named
        // retentions, because the worst-case reading over all listed ones would flag codes that
        // never carry an amount.
        foreach (var sin in conImporte.Where(r => !numeradas.Contains(Norm(r.Codigo))
                && pedidas.Count > 0))
        {
            dto.Avisos.Add($"{Norm(sin.Codigo)} no tiene asiento automático para ninguna imputación de retención " +
                $"del {buscado} en la unidad de negocio {dto.Unineg}: el escritorio no la numera ni la imputa.");
        }

        return dto;
    }

    /// <summary>
    /// La decisión por la que "No hay talonario definido" en la línea del certificado y no en el
    /// comprobante mismo: tipnum 1 cementa la boca del que grababa y el talonario se busca con esa
    /// boca además de con la letra; el 2 salta ese paso. No toca datos: solo declara el hecho.
    /// </summary>
    private static string DiagnosticarPrincipal(
        ComprobanteNumeracionDiagnosticoDTO dto,
        string letra,
        short boca)
    {
        if (!dto.Generado)
        {
            return "Numeración ingresada: el número lo carga el usuario; no busca talonario.";
        }

        // An empty letra or a boca of 0 disables that filter. As in PasoRetencion, the first match
        // wins.
        var coincide = dto.Talonarios
            .Where(t => (letra.Length == 0 || Norm(t.Letra) == letra)
                && (boca == 0 || t.Boca == boca))
            .ToList();

        if (coincide.Count > 0)
        {
            var t = coincide[0];
            return $"Toma el talonario {t.Numero} ({t.Nombre}), boca {t.Boca}, letra {t.Letra}.";
        }

        string porque;
        if (dto.Talonarios.Count == 0)
        {
            porque = "no tiene ningún talonario vinculado";
        }
        else
        {
            porque = "ninguno de sus talonarios (" + Listar(dto.Talonarios) + ") tiene "
                + string.Join(" y ", new[]
                {
                    letra.Length > 0 ? "letra " + letra : null,
                    boca != 0 ? $"boca {boca}" : null,
                }.Where(x => x != null));
        }

        // Writing to dto.Fallas is the one side effect here, besides the returned text.
        dto.Fallas.Add($"{dto.Codigo}: \"No hay talonario definido\" porque {porque}.");
        return $"No encuentra talonario: {porque}.";
    }

    /// <summary>
    /// Cadena original de LibFunciones.cs:8323 ("No hay talonario definido", el error que se vio en
    /// la factura 00003) y cadena nueva de LibFunciones.cs:8503/8512, que graba el pago (3455) y el
    /// comprobante de retención en sí (3699). Se mira por separado que LA LETRA o LA BOCA le hayan
    /// faltado al modelo: el texto del escritorio no distingue entre ninguna de las dos.
    /// </summary>
    private static void PasoRetencion(RetencionPasoDiagnosticoDTO paso)
    {
        var letra = paso.Letra ?? "";
        var deLetra = paso.Talonarios
            .Where(t => letra.Length == 0 || Norm(t.Letra) == letra)
            .ToList();
        // A boca of 0 means no boca filter. This is the state for the first automatic step of each
        // group, which therefore only filters by letter.
        var coincide = deLetra
            .Where(t => paso.BocaBuscada == 0 || t.Boca == paso.BocaBuscada)
            .ToList();

        // Takes the first match in the order the links were read. When matches span several bocas,
        // the result warns that the inherited boca can differ from one run to the next.
        if (coincide.Count > 0)
        {
            var t = coincide[0];
            paso.TalonarioElegido = t.Numero;
            paso.BocaElegida = t.Boca;
            var bocas = coincide.Select(c => c.Boca).Distinct().ToList();
            paso.Resultado = bocas.Count > 1
                ? $"Numera con el talonario {t.Numero}, boca {t.Boca}. OJO: tiene talonarios en las bocas " +
                    string.Join(", ", bocas) + " y el escritorio toma el primero sin orden: la boca que pasa a la " +
                    "siguiente retención puede ser otra."
                : $"Numera con el talonario {t.Numero}, boca {t.Boca}.";
            return;
        }

        paso.Falla = true;
        // The failure messages are checked in order: no links at all, then a letter mismatch, then
        // a boca mismatch. This separates causes that the desktop error text reports as one.
        if (paso.Talonarios.Count == 0)
        {
            paso.Resultado = "\"No hay talonario definido\": la retención es de numeración automática y no " +
                "tiene talonario.";
        }
        else if (deLetra.Count == 0)
        {
            paso.Resultado = $"\"No hay talonario definido\": busca letra {letra} y sus talonarios " +
                $"({Listar(paso.Talonarios)}) tienen otra.";
        }
        else
        {
            paso.Resultado = $"\"No hay talonario definido\": busca la boca {paso.BocaBuscada}, heredada del talonario " +
                $"de {paso.HeredaDe}, y sus talonarios están en {Listar(deLetra)}. Las retenciones de numeración " +
                "automática de una misma imputación tienen que tener talonario en la misma boca " +
                "(o grabar el pago por la web).";
        }
    }

    private static List<ComprobanteTalonarioVinculoDTO> Vinculos(
        List<ComproxtalModel> vinculos,
        Dictionary<short, TalonariosModel> talonarios,
        string codigo)
    {
        return vinculos
            .Where(v => Norm(v.Compro) == codigo)
            .Select(v => new ComprobanteTalonarioVinculoDTO
            {
                Numero = v.Talona,
                Nombre = talonarios.TryGetValue(v.Talona, out var tal) ? tal.Nombre?.Trim() : null,
                Boca = tal?.Boca ?? (short)0,
                Letra = Norm(v.Letra),
            })
            .ToList();
    }

    private static string Listar(IEnumerable<ComprobanteTalonarioVinculoDTO> talonarios)
        => string.Join(", ", talonarios.Select(t => $"talonario {t.Numero} boca {t.Boca} letra {t.Letra}"));

    private static string Norm(string? valor) => (valor ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Plantillas de sistemaGenerador.js, copiando SOLO Tipo y Tipo impositivo del modelo: los
    /// campos específicos del escritorio viajan con valores neutrales, como hace el manual.
    /// </summary>
    private static Plantilla PlantillaDe(string familia, string mueve)
    {
        var mueveStock = mueve == "factura";

        return familia.ToUpperInvariant() switch
        {
            "COT" => new Plantilla("CO", "COT", "Cotización", TablaNoContable,
                false, "+", false, "-", false, false, 3),
            "PED" => new Plantilla("PE", "PED", "Pedido", TablaNoContable,
                false, "+", false, "-", true, false, 3),
            "REM" => new Plantilla("RE", "REM", "Remito", TablaNoContable,
                false, "+", true, "-", false, true, 3),
            "FAC" => new Plantilla("FA", "FAC", "Factura", TablaContable,
                true, "+", mueveStock, "-", false, mueveStock, 1),
            "NCR" => new Plantilla("NC", "NCR", "Nota de Crédito", TablaContable,
                true, "-", mueveStock, "+", false, false, 1),
            "NDB" => new Plantilla("ND", "NDB", "Nota de Débito", TablaContable,
                true, "+", false, "+", false, false, 1),
            _ => throw new ArgumentOutOfRangeException(nameof(familia), familia, "Familia desconocida."),
        };
    }

    /// <summary>
    /// Primer código libre del circuito: el canónico, y si está tomado, formas de 3 letras
    /// semánticas. Devuelve null si todas están ocupadas.
    /// </summary>
    private static string? PrimerCodigoLibre(
        Plantilla plantilla, IReadOnlySet<string> ocupados)
    {
        if (!ocupados.Contains(plantilla.Canonico))
        {
            return plantilla.Canonico;
        }

        // Variantes semánticas familia + letra. Si las letras también están tomadas,
        // familia + dígito (FA1 a FA9).
        var candidatos = LetrasSemanticas
            .Select(l => plantilla.Familia + l)
            .Concat(Enumerable.Range(1, 9).Select(n => plantilla.Familia + n));
        return candidatos.FirstOrDefault(m => !ocupados.Contains(m));
    }

    private static ComprobanteTipoDTO ADto(Plantilla plantilla, string codigo, string contra)
    {
        // Libiva 1 marks the accounting families. They get no fixed letra and Aplica 3, while the
        // rest get letra "X" and Aplica 1.
        var contabilizado = plantilla.Libiva == 1;

        return new ComprobanteTipoDTO
        {
            Codigo = codigo,
            Descri = NombreDe(plantilla, codigo),
            Tipo = 1,
            Tabla = plantilla.Tabla,
            Afesal = plantilla.Afesal,
            Signo = plantilla.Signo,
            Afestk = plantilla.MueveStock,
            Sigstk = plantilla.SignoStock,

            // El comprometido vive en un entero propio y en un eje aparte, Descpr
            // (Form_Load/actualizarEnTabla del escritorio). El pedido compromete y reserva;
            // el remito, que cierra lo reservado, lo descuenta.
            Cprstk = (short)(plantilla.Compromete ? 1 : 0),
            Sigcpr = plantilla.Compromete ? "-" : "+",
            Descpr = plantilla.Descpr,

            Libiva = plantilla.Libiva,
            Tipcue = 1,
            Contra = contra,
            Presup = 0,
            Letra = plantilla.Libiva == 1 ? null : "X",
            Detall = 1,
            Aplica = plantilla.Libiva == 1 ? (short)3 : (short)1,
            Forpag = 3,
            Deducc = 0,
            Estilo = 0,
            Tipnum = 2,
        };
    }

    private static string NombreDe(Plantilla plantilla, string codigo, string? sufijo = null)
    {
        // El original queda si el código pedido es el canónico; si no, se le marca para que el
        // operador sepa a qué comprobante pertenece sin mirar el código.
        var baseNombre = string.Equals(codigo, plantilla.Canonico, StringComparison.OrdinalIgnoreCase)
            ? plantilla.Descri
            : $"{plantilla.Descri} {codigo}";

        // La numeración agrega su propia apertura (" (Punto de Venta N)") después de crearlo.
        var nombre = sufijo == null ? baseNombre : $"{baseNombre} {sufijo}";

        // El JS recorta a 39; el tope real de COMPROBAN.DESCRI es 40, y trunca en lugar de
        // rechazar: el plan depende de que la creación no falle por un nombre largo.
        return nombre.Length <= LargoDescripcion ? nombre : nombre[..LargoDescripcion].TrimEnd();
    }

    /// <summary>
    /// Valida y normaliza el pedido de códigos exactos: familia existente en la plantilla,
    /// exactamente 3 caracteres letra o número, y sin repetidos dentro del mismo pedido. El código
    /// no existe en ningún escritorio todavía (es el punto: pedir uno ya ocupado no sirve), así
    /// que no hace falta mirar la tabla acá.
    /// </summary>
    private static (Dictionary<string, string> Codigos, string? Error) NormalizarCodigosPedidos(
        IReadOnlyDictionary<string, string>? pedidos,
        IReadOnlyList<string> familias)
    {
        // Keys are case-insensitive, so "fac" and "FAC" in one request map to the same entry and
        // the later one overwrites the earlier.
        var codigos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null or empty request is not an error: it returns an empty map.
        if (pedidos is null || pedidos.Count == 0)
        {
            return (codigos, null);
        }

        // The first invalid entry stops the loop. The partly filled map comes back together with
        // the error, so callers must check Error first.
        foreach (var (familia, codigo) in pedidos)
        {
            var fam = (familia ?? string.Empty).Trim().ToUpperInvariant();
            var cod = CodigoNuevo(codigo);

            if (!familias.Contains(fam, StringComparer.OrdinalIgnoreCase))
            {
                return (codigos, $"Pediste el código {cod} para '{fam}', que no es parte de este circuito. " +
                    $"Las familias son: {string.Join(", ", familias)}.");
            }

            if (cod.Length != 3 || !cod.All(char.IsLetterOrDigit))
            {
                return (codigos, $"El código {cod} no sirve: son exactamente 3 letras o números.");
            }

            // Duplicate codes across families are rejected ignoring case; duplicates against
            // existing tables are not checked here.
            if (codigos.Values.Contains(cod, StringComparer.OrdinalIgnoreCase))
            {
                return (codigos, $"Pusiste {cod} dos veces: cada comprobante necesita el suyo.");
            }

            codigos[fam] = cod;
        }

        return (codigos, null);
    }

    private static string ResumenDe(ComprobanteTipoDTO dto)
    {
        var tabla = string.Equals(dto.Tabla, TablaContable, StringComparison.OrdinalIgnoreCase) ? "contable" : "no contable";
        var impacto = new List<string> { tabla };

        if (dto.Afesal)
        {
            impacto.Add($"afecta saldo {dto.Signo}");
        }

        if (dto.Afestk)
        {
            impacto.Add($"mueve stock {dto.Sigstk}");
        }

        if (dto.Cprstk == 1)
        {
            impacto.Add("compromete stock");
        }

        // Descpr is compared with true, so a null value leaves out "descuenta el comprometido".
        if (dto.Descpr == true)
        {
            impacto.Add("descuenta el comprometido");
        }

        impacto.Add(dto.Libiva == 1 ? "entra al Libro IVA" : "no va al Libro IVA");

        return $"Crear {dto.Codigo}: {string.Join(" · ", impacto)}.";
    }
}
