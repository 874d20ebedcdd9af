/*
 * Builds one Markdown report on a use case code and returns it with a small dictionary of the same
 * facts. The detail comes from the configuration service, scoped to the caller's data alias. The
 * key catalog is loaded from the doc corpus, but only for screens that name a form. The desktop
 * page is looked up by form name, and the web page through WebDe. AgregarPlataformas merges both
 * platforms' keys through Unir and decides which keys get their full explanation. The PARAME list
 * then marks, through DondeVale, where each configured key is declared.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Todo lo que la BD y el corpus saben sobre un caso de uso, en una llamada: si es pantalla
/// o permiso, qué formulario la abre, de qué rama cuelga, si está oculta, sus hijos, quién
/// lo tiene otorgado y qué claves del PARAME acepta cada plataforma.
/// </summary>
public sealed class RadiografiaCasoUsoTool : IAgentTool
{
    public const string ToolName = "radiografia_caso_uso";

    public RadiografiaCasoUsoTool(IConfiguracionIAService configuracion, IDocCorpus corpus)
    {
        _configuracion = configuracion;
        _corpus = corpus;
    }

    /// <summary>
    /// Only codigo is required. buscar only widens which catalog keys show their full explanation
    /// and never filters the PARAME list. The limits cap the result at 14,000 characters and 60
    /// seconds.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Todo sobre un caso de uso en una llamada: si es pantalla o permiso, qué abre, de qué\r\n" +
            "rama cuelga, si está oculta, sus hijos, quién lo tiene otorgado y su PARAME partido.\r\n" +
            "Para una pantalla trae además las PLATAFORMAS: qué formulario del escritorio la abre\r\n" +
            "y qué claves acepta (tipo y default), y qué página del portal la abre y con qué\r\n" +
            "parámetros, marcando cada clave como de las dos, sólo escritorio o sólo web.\r\n\r\n" +
            "Llamala SIEMPRE antes de modificar, copiar o nombrar un caso de uso (en una copia, la\r\n" +
            "del molde). El mismo código puede ser pantalla en una base y permiso en otra, y el\r\n" +
            "PARAME cambia en cada cliente. Si la clave que necesitás no aparece, recién ahí\r\n" +
            "buscala en el código.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["codigo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Código del caso de uso (máximo 10 caracteres).",
                },
                ["buscar"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Opcional: palabras de lo que se quiere configurar (por ejemplo «stock semaforo»). " +
                        "Las claves cuyo nombre o explicación las contienen salen con la explicación " +
                        "completa aunque la pantalla tenga muchas.",
                },
            },
            ["required"] = new JsonArray("codigo"),
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.configuracion",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 14_000, TimeoutSeconds: 60),
    };

    /// <summary>Cuántas claves llevan el detalle aunque la consulta no las nombre.</summary>
    private const int TopeClavesConDetalle = 40;

    /// <summary>Hasta dónde se corta la explicación cuando no se la pidieron.</summary>
    private const int LargoEfecto = 110;

    /// <summary>El formulario cuyo comprobante sale de lo que sigue al último guion del código.</summary>
    internal const string AperturaPorGuion = "frmMovimientosDeStock";

    private readonly IConfiguracionIAService _configuracion;
    private readonly IDocCorpus _corpus;

    /// <summary>
    /// This is the progress label for the call. It falls back to the generic text when codigo is
    /// missing or is not a JSON string.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        arguments.TryGetProperty("codigo", out var c) && c.ValueKind == JsonValueKind.String
            ? "Mirando el caso de uso " + c.GetString()
            : "Mirando un caso de uso";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A missing or non-string argument becomes an empty string instead of an error, so an
        // empty codigo still reaches the service, which decides what to return for it.
        var codigo = arguments.TryGetProperty("codigo", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? string.Empty
            : string.Empty;
        var buscar = arguments.TryGetProperty("buscar", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() ?? string.Empty
            : string.Empty;

        // The lookup goes through the principal's data alias, so the same code can come back as a
        // screen in one base and as a permission in another.
        var dto = await _configuracion
            .RadiografiaCasoUsoAsync(context.Principal.AliasDatos, codigo, cancellationToken)
            .ConfigureAwait(false);
        // An unknown code is still an Ok result, flagged existe=false, so the agent gets a
        // readable answer. The code is echoed trimmed and upper-cased.
        if (dto is null)
        {
            return ToolResult.Ok(
                "No existe el caso de uso " + codigo.Trim().ToUpperInvariant() + " en esta base.",
                new Dictionary<string, object?> { ["existe"] = false });
        }

        var sb = new StringBuilder();
        sb.Append("## ").Append(dto.Codigo).Append(" — ").Append(dto.Descri).Append('\n');
        sb.Append('\n')
            .Append(dto.EsNodo
                ? "Es una **pantalla** del menú."
                : "Es un **permiso de acción**: no aparece en el menú, lo chequea una pantalla.")
            .Append('\n');
        if (!string.IsNullOrWhiteSpace(dto.Label))
        {
            sb.Append("Etiqueta: ").Append(dto.Label).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(dto.Formul))
        {
            sb.Append("Abre: ").Append(dto.Formul).Append('\n');
        }

        // A blank branch prints "(ninguna)". The suffix depends only on RamaExiste, so a blank
        // branch with RamaExiste false reads "(ninguna) — NO EXISTE".
        sb.Append("Rama: ")
            .Append(string.IsNullOrWhiteSpace(dto.Rama) ? "(ninguna)" : dto.Rama)
            .Append(dto.RamaExiste ? " (" + dto.RamaLabel + ")" : " — NO EXISTE")
            .Append('\n');
        if (!string.IsNullOrWhiteSpace(dto.Nodo))
        {
            sb.Append("Padre: ").Append(dto.Nodo).Append('\n');
        }

        // Permissions never appear in the menu, so the two visibility lines are written only for
        // screens.
        if (dto.EsNodo)
        {
            // La visibilidad de una pantalla son dos banderas: la del menú y la de la web.
            sb.Append(LineaOculta(dto)).Append('\n');
            sb.Append(LineaOcultaEnWeb(dto)).Append('\n');
        }

        sb.Append("Otorgado a: ").Append(dto.UsuariosDirectos).Append(" usuario(s) directo(s) y ")
            .Append(dto.Grupos).Append(" grupo(s).\n");

        // Only the sample is listed, while the parentheses show the full count. For example, with
        // Hijos = 12 and five sampled, five lines are written, then "… y 7 más".
        if (dto.HijosMuestra.Count > 0)
        {
            sb.Append("\nHijos (").Append(dto.Hijos).Append("):\n");
            foreach (var h in dto.HijosMuestra)
            {
                sb.Append("- ").Append(h).Append('\n');
            }
            if (dto.Hijos > dto.HijosMuestra.Count)
            {
                sb.Append("- … y ").Append(dto.Hijos - dto.HijosMuestra.Count).Append(" más\n");
            }
        }

        // Cuando la pantalla es la apertura de un comprobante, el código nuevo tiene que
        // seguir la misma regla o abre otro comprobante.
        var reglaApertura = ReglaApertura(dto.Formul, dto.Codigo);
        // ReglaApertura returns null unless the form is one of the opening forms and the code has
        // at least three characters, so most use cases skip this block.
        if (reglaApertura is not null)
        {
            sb.Append('\n').Append(reglaApertura).Append('\n');
        }

        // El catálogo de claves dice qué declara cada plataforma, para contestar sin ir al código.
        var catalogo = dto.EsNodo && !string.IsNullOrWhiteSpace(dto.Formul)
            ? ClavesPorPantalla.Cargar(_corpus)
            : null;
        // The catalog is loaded only for screens with a form. Otherwise escritorio and web stay
        // null, the Plataformas section is skipped and the PARAME lines carry no per-platform
        // marks.
        var escritorio = catalogo?.Escritorio(dto.Formul);
        var web = catalogo is not null ? WebDe(catalogo, dto) : null;

        if (catalogo is not null)
        {
            AgregarPlataformas(sb, catalogo, dto, escritorio, web, buscar);
        }

        // The PARAME length is shown against 2048, and a null PARAME counts as zero. Each key gets
        // a DondeVale suffix only when a catalog was loaded.
        if (dto.Parametros.Count > 0)
        {
            sb.Append("\nPARAME (").Append((dto.Parame ?? string.Empty).Length).Append("/2048), ")
                .Append(dto.Parametros.Count).Append(" clave(s):\n");
            foreach (var pa in dto.Parametros)
            {
                sb.Append("- ").Append(pa.Clave).Append(" = ").Append(pa.Valor)
                    .Append(catalogo is null ? "" : DondeVale(pa.Clave, escritorio, web, catalogo.Fecha))
                    .Append('\n');
            }
            // This warning matters because the edit tool takes the whole PARAME: sending only the
            // new keys would drop every key listed above.
            sb.Append("Al editar, `parame` reemplaza el PARAME entero: mandá estas claves más las nuevas.\n");
        }
        else if (dto.EsNodo)
        {
            sb.Append("\nSin PARAME: la pantalla abre con sus valores por defecto.\n");
        }

        // Cargar can return null even for a screen with a form. That is the only way the first
        // message, asking to confirm each key in the code, gets written.
        if (dto.EsNodo && !string.IsNullOrWhiteSpace(dto.Formul))
        {
            sb.Append(
                catalogo is null
                    ? "\nNo tengo el catálogo de claves por pantalla: confirmá cada clave en el código " +
                      "antes de escribirla.\n"
                    : "\nSi la clave que necesitás no está arriba, recién ahí buscala en el código " +
                      "(`path:` con la carpeta y `filename:` con el .vb o el .razor).\n");
        }

        if (dto.Avisos.Count > 0)
        {
            sb.Append("\nPara tener en cuenta:\n");
            foreach (var a in dto.Avisos)
            {
                sb.Append("- ").Append(a).Append('\n');
            }
        }

        // The metadata mirrors the text. escritorio and web hold the resolved page names, or null
        // when no page matched or no catalog was loaded.
        return ToolResult.Ok(
            sb.ToString(),
            new Dictionary<string, object?>
            {
                ["existe"] = true,
                ["es_pantalla"] = dto.EsNodo,
                ["claves_parame"] = dto.Parametros.Count,
                ["escritorio"] = escritorio?.Nombre,
                ["web"] = web?.Nombre,
                ["avisos"] = dto.Avisos.Count,
            });
    }

    /// <summary>Los formularios cuyo comprobante sale de las tres últimas letras del código.</summary>
    internal static readonly string[] AperturasPorUltimasTres =
    {
        "frmNoCon",
        "frmVenCom",
        "frmCobPag",
        "FrmLiqTar",
    };

    /// <summary>
    /// El sufijo del código que decide qué comprobante abre: para <see cref="AperturaPorGuion"/>,
    /// lo que sigue al último guion (sin guion, las tres últimas letras); para los formularios de
    /// <see cref="AperturasPorUltimasTres"/>, las tres últimas letras. Null si el formulario no es
    /// la apertura de un comprobante o el código tiene menos de tres caracteres.
    /// </summary>
    internal static string? SufijoDeApertura(string? formul, string? codigo)
    {
        // Both inputs are trimmed and the code is upper-cased. The length check runs before the
        // form check, so a two-character code gives null even for an opening form.
        var form = (formul ?? string.Empty).Trim();
        var cod = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        if (cod.Length < 3)
        {
            return null;
        }

        // Lo que sigue al último guion.
        if (string.Equals(form, AperturaPorGuion, StringComparison.OrdinalIgnoreCase))
        {
            // Under AperturaPorGuion, "AB-REMITO" gives "REMITO" and "STKFAC" gives "FAC". A
            // trailing hyphen counts as no suffix: "ABC-" falls back to the last three characters,
            // "BC-".
            var guion = cod.LastIndexOf('-');
            return guion >= 0 && guion < cod.Length - 1
                ? cod[(guion + 1)..]
                : cod[^3..];
        }

        // Form names compare case-insensitively. Any form outside both lists is not an opening and
        // gives null.
        if (!AperturasPorUltimasTres.Any(f => string.Equals(f, form, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // For example, "VENFAC" under frmVenCom gives "FAC".
        return cod[^3..];
    }

    private static string? ReglaApertura(string? formul, string? codigo)
    {
        var sufijo = SufijoDeApertura(formul, codigo);
        if (sufijo is null)
        {
            return null;
        }

        // The wording uses the same form test as SufijoDeApertura, so the sentence always matches
        // how the suffix was taken. The example copy code is "CERRO-" plus that suffix.
        var de = string.Equals((formul ?? "").Trim(), AperturaPorGuion, StringComparison.OrdinalIgnoreCase)
            ? "lo que sigue al último guion del código"
            : "las tres últimas letras del código";

        return $"Apertura de comprobante: el comprobante que abre sale de {de} ({sufijo}). Una copia " +
            $"tiene que terminar igual (por ejemplo CERRO-{sufijo}) y abre el mismo comprobante, con la " +
            $"misma numeración y los mismos comportamientos. Si el código termina en otras letras, abre " +
            $"otro comprobante. proponer_caso_uso con copiar_de ya arma el código así si no le pasás uno.";
    }

    /// <summary>
    /// Si la pantalla está oculta del menú y, cuando lo está, si la web la sigue mostrando
    /// porque WEBMNU empieza con SABIO.
    /// </summary>
    private static string LineaOculta(CasoUsoDetalleDTO dto)
    {
        // Visible screens get a one-line answer. The WEBMNU check applies only to hidden ones.
        if (!dto.Oculta)
        {
            return "Oculta del menú: no.";
        }

        // The prefix test is case-insensitive, and a null Webmnu counts as not starting with
        // SABIO.
        var queda = (dto.Webmnu ?? string.Empty).StartsWith("SABIO", StringComparison.OrdinalIgnoreCase);
        return "Oculta del menú: sí — en el escritorio no aparece en el menú" +
            (queda
                ? "; en la web sí aparece, porque WEBMNU empieza con SABIO"
                : " ni en la web") +
            ". Se abre por código o desde otra pantalla. Una copia nace visible salvo que pases " +
            "oculta=true.";
    }

    /// <summary>
    /// Si el portal la esconde aunque el escritorio la muestre.
    /// </summary>
    private static string LineaOcultaEnWeb(CasoUsoDetalleDTO dto)
    {
        // Whether the page is hidden, and whether it counts as a voucher opening, is decided by
        // UseCaseVisibilidadWeb from Weburl and Codigo. This method only picks the sentence.
        if (!UseCaseVisibilidadWeb.OcultaEnWeb(dto.Weburl))
        {
            return "Oculta sólo en la web: no (se cambia con ocultar_en_web, sin tocar el escritorio).";
        }

        // Una apertura de comprobante la siguen abriendo las consultas para mostrar el comprobante.
        var alcance = UseCaseVisibilidadWeb.EsAperturaDeComprobante(dto.Codigo)
            ? ". Carga comprobantes: las consultas la siguen abriendo para mostrar el comprobante."
            : ". Tampoco abre por enlace.";

        return "Oculta sólo en la web: sí — no está en el menú ni en la búsqueda del portal; el " +
            "escritorio la muestra" + alcance;
    }

    /// <summary>
    /// La página del portal que la abre.
    /// </summary>
    /// <remarks>
    /// Para <c>frmABMobj</c> decide la <c>Clase</c> del PARAME: el ABM de casos de uso o del árbol
    /// lo abre <c>AbmMenu</c>.
    /// </remarks>
    private static ClavesPorPantalla.Pantalla? WebDe(ClavesPorPantalla catalogo, CasoUsoDetalleDTO dto)
    {
        // The Clase value keeps its last dot segment, then "Model" and underscores are removed and
        // the rest is upper-cased. For example, "X.Y.UseCaseModel" becomes "USECASE" and
        // "Arbol_Model" becomes "ARBOL". A missing Clase becomes empty and matches neither.
        if (string.Equals(dto.Formul?.Trim(), "frmABMobj", StringComparison.OrdinalIgnoreCase))
        {
            var clase = dto.Parametros
                .FirstOrDefault(p => string.Equals(p.Clave, "Clase", StringComparison.OrdinalIgnoreCase))
                ?.Valor ?? string.Empty;
            var abm = clase.Split('.').Last().Replace("Model", "", StringComparison.OrdinalIgnoreCase)
                .Replace("_", "").ToUpperInvariant();
            if (abm is "USECASE" or "ARBOL")
            {
                // If the catalog has no AbmMenu page, this falls back to the page for the form
                // itself.
                return catalogo.WebPorNombre("AbmMenu") ?? catalogo.Web(dto.Formul);
            }
        }

        return catalogo.Web(dto.Formul);
    }

    private static void AgregarPlataformas(
        StringBuilder sb,
        ClavesPorPantalla catalogo,
        CasoUsoDetalleDTO dto,
        ClavesPorPantalla.Pantalla? escritorio,
        ClavesPorPantalla.Pantalla? web,
        string buscar)
    {
        // The catalog date is printed so a reader can weigh how current the key lists are.
        sb.Append("\n### Plataformas (catálogo de claves generado el ").Append(catalogo.Fecha).Append(")\n");

        // Formul is non-blank here because the caller builds a catalog only when it is, so Trim
        // runs on a real value.
        var formulario = dto.Formul.Trim();
        if (escritorio is not null)
        {
            sb.Append("Escritorio: la abre ").Append(escritorio.Nombre).Append(" (").Append(escritorio.Archivo).Append(')');
            sb.Append(escritorio.Claves.Count == 0
                ? ". No declara variables propias: cualquier clave en el PARAME hace que el escritorio NO ABRA.\n"
                : $", {escritorio.Claves.Count} clave(s).\n");
        }
        else
        {
            // The second sentence depends on the "frm" prefix: only a form-like name suggests a
            // custom desktop form that the catalog cannot confirm.
            sb.Append("Escritorio: ningún formulario de MainMelvaZa se llama ").Append(formulario).Append(". ");
            sb.Append(formulario.StartsWith("frm", StringComparison.OrdinalIgnoreCase)
                ? "Si el cliente la usa en el escritorio, es un formulario a medida que no está en el repo: sus claves no se pueden confirmar acá.\n"
                : "El escritorio no la abre.\n");
        }

        if (web is not null)
        {
            sb.Append("Web: la abre ").Append(web.Nombre).Append(" (").Append(web.Archivo).Append(')');
            sb.Append(web.Claves.Count == 0
                ? ". No tiene parámetros: el PARAME no cambia nada en la web.\n"
                : $", {web.Claves.Count} parámetro(s).\n");
        }
        else
        {
            sb.Append("Web: ninguna página del portal se llama ").Append(formulario)
                .Append(" ni lo declara en [UseCaseNames]: la pantalla no existe en el portal y ningún permiso ")
                .Append("la hace aparecer. Llevarla a la web es desarrollo.\n");
        }

        // With no keys on either side, the method stops before the value-format guidance and the
        // key list.
        var unidas = Unir(escritorio, web);
        if (unidas.Count == 0)
        {
            return;
        }

        // The guidance depends on which pages exist. When only the web page was found, no
        // value-format line is written.
        if (escritorio is not null && web is not null)
        {
            sb.Append("La fila la abren las dos con el mismo PARAME: una clave que el escritorio no declara hace ")
                .Append("que el escritorio NO ABRA; una que la web no declara, la web la ignora. ")
                .Append("Valores: Integer con 1/0, Boolean con true/false; en la web vale el tipo de la columna W.\n");
        }
        else if (escritorio is not null)
        {
            sb.Append("Valores: Integer con 1/0, Boolean con true/false. Una clave que no está en la lista hace que NO ABRA.\n");
        }

        // Con el detalle de todas: una pantalla con pocas es lo común, y ahí el corte por
        // `buscar` solo abriría el paso de rehacer la pregunta.
        var pedidas = buscar.Split(' ', ',', ';')
            .Select(Normalizar)
            .Where(p => p.Length >= 3)
            .ToList();
        // Las que el cliente YA configuró se listan aunque la pregunta las aparte: de qué
        // sirve marcarlas «en el PARAME» si nadie las puede mirar.
        var enUso = new HashSet<string>(dto.Parametros.Select(p => p.Clave), StringComparer.OrdinalIgnoreCase);

        // Up to 40 merged keys, every key gets its explanation. Beyond that, only keys matching a
        // search word or already in the PARAME do. Search words split on space, comma and
        // semicolon, are normalized and kept at three or more characters, so "stock de semaforo"
        // keeps "stock" and "semaforo".
        var conDetalle = unidas.Count <= TopeClavesConDetalle;
        sb.Append("Claves (E = escritorio, W = web; tipo y default):\n");
        var resto = new List<string>();
        foreach (var clave in unidas)
        {
            // A key on both platforms reads like "E Integer = 1 · W bool". The null-forgiving Web
            // is sound because Unir never builds an entry with both sides null.
            var plataformas = clave.Escritorio is not null && clave.Web is not null
                ? $"E {clave.Escritorio.Tipo}{Def(clave.Escritorio)} · W {clave.Web.Tipo}{Def(clave.Web)}"
                : clave.Escritorio is not null
                    ? "sólo E " + clave.Escritorio.Tipo + Def(clave.Escritorio)
                    : "sólo W " + clave.Web!.Tipo + Def(clave.Web);
            // The web explanation wins when it is not blank. Otherwise the desktop one is used,
            // then an empty string.
            var efecto = !string.IsNullOrWhiteSpace(clave.Web?.Efecto)
                ? clave.Web.Efecto
                : clave.Escritorio?.Efecto ?? "";

            // Matching is an ordinal substring test on the normalized name or explanation, so
            // accents and case do not matter. With no usable words, no key counts as asked for.
            var pedida = pedidas.Count > 0 && pedidas.Any(p =>
                Normalizar(clave.Nombre).Contains(p, StringComparison.Ordinal)
                || Normalizar(efecto).Contains(p, StringComparison.Ordinal));

            if (conDetalle || pedida || enUso.Contains(clave.Nombre))
            {
                sb.Append("- ").Append(clave.Nombre).Append(" (").Append(plataformas).Append(')');
                if (efecto.Length > 0)
                {
                    // Asked-for keys keep the full text. Any other explanation longer than 110
                    // characters is cut, so a 150-character one prints its first 110 characters
                    // plus "…".
                    sb.Append(": ").Append(pedida || efecto.Length <= LargoEfecto
                        ? efecto
                        : efecto[..LargoEfecto] + "…");
                }
                sb.Append('\n');
            }
            else
            {
                // Keys left out of the detail keep only their name and platform text, so none
                // disappears from the report.
                resto.Add(clave.Nombre + " (" + plataformas + ")");
            }
        }

        if (resto.Count > 0)
        {
            // All the left-out keys go on a single line joined by "; ", to save space in the
            // result.
            sb.Append("- Sin explicación por espacio (pasá `buscar` con lo que querés configurar para verla): ")
                .Append(string.Join("; ", resto)).Append('\n');
        }
    }

    /// <summary>
    /// Para una clave del PARAME, si la declara cada plataforma según el catálogo.
    /// </summary>
    private static string DondeVale(
        string clave,
        ClavesPorPantalla.Pantalla? escritorio,
        ClavesPorPantalla.Pantalla? web,
        string fecha)
    {
        // A platform contributes a mark only when its page was found, and names compare
        // case-insensitively. Example result: " — escritorio: sí · web: no la usa". With neither
        // page found, the suffix is empty.
        var partes = new List<string>();

        if (escritorio is not null)
        {
            partes.Add(escritorio.Claves.Any(k => string.Equals(k.Nombre, clave, StringComparison.OrdinalIgnoreCase))
                ? "escritorio: sí"
                : "escritorio: NO FIGURA en el catálogo del " + fecha + " (confirmalo en el .vb: si no existe, hoy el escritorio no abre esta pantalla)");
        }

        if (web is not null)
        {
            partes.Add(web.Claves.Any(k => string.Equals(k.Nombre, clave, StringComparison.OrdinalIgnoreCase))
                ? "web: sí"
                : "web: no la usa");
        }

        return partes.Count == 0 ? "" : " — " + string.Join(" · ", partes);
    }

    /// <summary>
    /// Las claves de las dos pantallas en una sola lista, cada una con la declaración de cada
    /// plataforma por separado.
    /// </summary>
    private static List<ClaveUnida> Unir(ClavesPorPantalla.Pantalla? escritorio, ClavesPorPantalla.Pantalla? web)
    {
        // Names are merged case-insensitively. TryAdd keeps the first desktop declaration of a
        // repeated name, while the web pass overwrites, so the last web declaration wins. A key
        // declared on both keeps the desktop spelling, and the list is sorted case-insensitively.
        var porNombre = new Dictionary<string, ClaveUnida>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in escritorio?.Claves ?? Array.Empty<ClavesPorPantalla.Clave>())
        {
            porNombre.TryAdd(c.Nombre, new ClaveUnida(c.Nombre, c, null));
        }

        foreach (var c in web?.Claves ?? Array.Empty<ClavesPorPantalla.Clave>())
        {
            porNombre[c.Nombre] = porNombre.TryGetValue(c.Nombre, out var antes)
                ? antes with { Web = c }
                : new ClaveUnida(c.Nombre, null, c);
        }

        return porNombre.Values.OrderBy(k => k.Nombre, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A blank default adds nothing. Otherwise it adds " = " and the value, as in "Integer = 1".
    /// </summary>
    private static string Def(ClavesPorPantalla.Clave k) =>
        string.IsNullOrWhiteSpace(k.Default) ? "" : " = " + k.Default;

    /// <summary>Una clave con la declaración de cada plataforma (null, la que no la declara).</summary>
    private sealed record ClaveUnida(
        string Nombre,
        ClavesPorPantalla.Clave? Escritorio,
        ClavesPorPantalla.Clave? Web);

    /// <summary>
    /// The text is lower-cased, decomposed with FormD, and its non-spacing marks are dropped, so
    /// "Semáforo" becomes "semaforo". Null becomes empty, and the result is left decomposed.
    /// </summary>
    private static string Normalizar(string texto)
    {
        var normalizado = (texto ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sinAcentos = new StringBuilder(normalizado.Length);
        foreach (var ch in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sinAcentos.Append(ch);
            }
        }
        return sinAcentos.ToString();
    }
}
