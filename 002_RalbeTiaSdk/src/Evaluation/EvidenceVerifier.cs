using System.Globalization;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Core;

namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Chequeo de respaldo de la respuesta final: verifica que la <c>## Evidencia</c> y las
/// cifras de la <c>## Conclusión</c> aparezcan en lo que las herramientas devolvieron en
/// este turno; deriva un estado y calcula una <see cref="AnswerConfidence">confianza
/// derivada</see> que reemplaza o rebaja a la declarada.
/// </summary>
public static class EvidenceVerifier
{
    /// <summary>Tiempo máximo de cualquier expresión regular.</summary>
    private static readonly TimeSpan TiempoMaxRegex = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Referencia de código, con o sin barras y con o sin línea (<c>ruta.cs:N</c>).
    /// </summary>
    private static readonly Regex RutaRx = new(
        @"[\w\-./\\]+\.(?:md|cs|razor|csproj|json|sql|js|css|vb|xml|py|txt)(?![\w])(?::\d+(?:-\d+)?)?",
        RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex LineaDeRutaRx =
        new(@":\d+(?:-\d+)?$", RegexOptions.CultureInvariant, TiempoMaxRegex);

    /// <summary>
    /// Par <c>tabla.campo</c>, opcionalmente seguido de un separador y un valor; el
    /// miembro C# <c>Foo.Bar()</c> queda afuera por el <c>(</c>.
    /// </summary>
    private static readonly Regex ParRx = new(
        @"(?<![\w.])(?<tabla>[A-Za-z_][A-Za-z0-9_$]{1,63})\.(?<campo>[A-Za-z_][A-Za-z0-9_$]{1,63})(?![\w(])(?:\s*(?<sep>==|=|→|->|:)\s*(?<valor>""[^""]{1,100}""|'[^']{1,100}'|`[^`]{1,100}`|[^\s;)\]]{1,100}))?",
        RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex NombreDeToolRx = new(
        @"\b[a-z][a-z0-9]*(?:_[a-z0-9]+)+\b", RegexOptions.CultureInvariant, TiempoMaxRegex);

    /// <summary>
    /// Número con separadores adentro: empieza por dígito y no va pegado a nada de
    /// "palabra" ni a un dígito. El signo queda afuera.
    /// </summary>
    private static readonly Regex NumeroRx = new(
        @"(?<![\p{L}\d_])\d(?:[\d.,]*\d)?(?![\p{L}\d_])", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex NumeroEntero =
        new(@"^\d(?:[\d.,]*\d)?$", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex BloqueDeCodigoRx =
        new(@"```[\s\S]*?```", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex UrlRx =
        new(@"https?://\S+", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex FechaRx = new(
        @"\b\d{1,4}[-/.]\d{1,2}[-/.]\d{2,4}\b", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex HoraRx =
        new(@"\b\d{1,2}:\d{2}(?::\d{2})?\b", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex NumeroDeListaRx = new(
        @"^[ \t]*\d+[.)][ \t]", RegexOptions.Multiline | RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex FechaIsoRx = new(
        @"^(\d{4})-(\d{2})-(\d{2})$", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private static readonly Regex FechaLatinaRx = new(
        @"^(\d{2})/(\d{2})/(\d{4})$", RegexOptions.CultureInvariant, TiempoMaxRegex);

    private const int MaxItems = 40;
    private const int MaxCharsItem = 1000;
    private const int MaxCharsConclusion = 20_000;
    private const int MaxCharsContexto = 400_000;
    private const int MaxNumerosPorTexto = 20_000;
    private const int LargoMinimoNombre = 3;

    // ── API pública ──

    /// <summary>
    /// Verifica las evidencias y las cifras de la conclusión contra lo registrado en el
    /// turno, y deriva el estado, la confianza final y el detalle para el respondedor.
    /// </summary>
    public static EvidenceVerification Verificar(
        AnswerSections secciones, IReadOnlyList<ToolLogEntry> registro, VerificationContext contexto)
    {
        // Each log entry is wrapped once, so its flattened text and lazily built number set are
        // shared by every check below.
        var fuentes = registro.Select(e => new Fuente(e)).ToList();
        AnswerConfidence? declarada = secciones.Confidence;
        var recomendaciones = new List<string>();

        // Only the first MaxItems evidence items are checked; the rest count toward nothing and
        // are only mentioned in a recommendation.
        var evidence = secciones.Evidence.Take(MaxItems)
            .Select(texto => VerificarItem(texto, fuentes, contexto)).ToList();
        if (secciones.Evidence.Count > MaxItems)
        {
            recomendaciones.Add(
                $"Se verificaron los primeros {MaxItems} de {secciones.Evidence.Count} ítems de evidencia.");
        }

        // Conclusion figures are computed before the state branches because two branches and the
        // later recommendation depend on them.
        var (cifras, cifrasSinRespaldo) = CifrasDeLaConclusion(secciones.Conclusion, fuentes, contexto);
        // Items whose Verificado is null had no reference or figure to check, so they are left out
        // of the counts that drive the state.
        var afirmaciones = evidence.Where(i => i.Verificado is not null).ToList();
        int afirmacionesDebiles = afirmaciones.Count(i => i.Verificado == false);
        bool hayFuenteDeValores = fuentes.Any(f => f.EsFuenteDeValores);

        VerificationState estado;
        string detalle;
        // The branch order sets precedence. A declared "sin-conclusion" always wins, unbacked
        // figures with no value source come next, then evidence items, then conclusion figures
        // alone.
        if (declarada == AnswerConfidence.SinConclusion)
        {
            estado = VerificationState.NoAplica;
            detalle = string.Empty;
        }
        else if (cifrasSinRespaldo.Count > 0 && !hayFuenteDeValores)
        {
            estado = VerificationState.NoVerificada;
            detalle = "la conclusión trae cifras y el turno no consultó ningún dato que las respalde";
            recomendaciones.Add("La conclusión trae cifras y el turno no consultó ningún dato que las respalde.");
        }
        else if (afirmaciones.Count > 0)
        {
            // Example: 4 checkable items with 1 failing gives 3 of 4 ok, so the state is Parcial.
            estado = EstadoPorConteo(afirmaciones.Count - afirmacionesDebiles, afirmaciones.Count);
            detalle = $"{afirmacionesDebiles} de {afirmaciones.Count} evidencias no aparecen en los datos del turno";
        }
        else if (cifras.Count > 0)
        {
            estado = EstadoPorConteo(cifras.Count - cifrasSinRespaldo.Count, cifras.Count);
            detalle = $"{cifrasSinRespaldo.Count} de {cifras.Count} cifras de la conclusión " +
                      "no aparecen en los datos del turno";
        }
        else
        {
            estado = VerificationState.NoAplica;
            detalle = string.Empty;
        }

        // Listing at most five unbacked figures keeps the recommendation short. It is skipped when
        // no verification applies.
        if (cifrasSinRespaldo.Count > 0 && estado != VerificationState.NoAplica)
        {
            recomendaciones.Add("Cifras de la conclusión que no aparecen en los datos del turno: " +
                                string.Join(", ", cifrasSinRespaldo.Take(5)) + ".");
        }
        if (declarada is null && estado != VerificationState.NoAplica)
        {
            recomendaciones.Add("La respuesta no trae una confianza válida (alta, media, baja o sin-conclusion).");
        }

        // The final confidence never exceeds the declared one. It only stays equal or drops.
        AnswerConfidence final = ConfianzaFinal(declarada, estado);
        string? motivoRebaja = MotivoDeRebaja(declarada, final, estado, detalle);

        return new EvidenceVerification(
            estado, declarada, final, evidence, recomendaciones, motivoRebaja);
    }

    /// <summary>
    /// Motivo por el que la respuesta debe devolverse al agente por no cumplir el contrato
    /// de evidencia; <c>null</c> si cumple, si no aplica o si se agotó el tiempo de una
    /// expresión regular. Sólo aplica cuando el contexto exige evidencia y la respuesta no
    /// se declara "sin-conclusion".
    /// </summary>
    public static string? MotivoDeReintento(
        AnswerSections secciones, IReadOnlyList<ToolLogEntry> registro, VerificationContext contexto)
    {
        // A declared "sin-conclusion" is never sent back, because it already admits there is no
        // backed answer.
        if (!contexto.ExigeEvidencia || secciones.Confidence == AnswerConfidence.SinConclusion)
        {
            return null;
        }
        try
        {
            // A regex timeout means no retry, so a pathological answer is passed through rather
            // than blocking the turn.
            return MotivoDelContrato(secciones, registro, contexto);
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Regla: el turno ejecutó al menos una tool real, ningún especialista respondió, no
    /// hay <c>## Evidencia</c> y la conclusión trae cifras.
    /// </summary>
    private static string? MotivoDelContrato(
        AnswerSections secciones, IReadOnlyList<ToolLogEntry> registro, VerificationContext contexto)
    {
        // Sólo aplica cuando el turno tiene con qué fundamentar: una tool o una
        // especialidad ejecutada.
        bool hayToolReal = registro.Any(e => e.Perfil is null && e.Kind != ToolLogKind.Especialista);
        // Failed specialist entries do not count as having something to ground the answer on.
        bool hayEspecialista = registro.Any(e => e.Kind == ToolLogKind.Especialista && !e.IsError);
        // With neither a real tool nor a working specialist, there was nothing to cite, so
        // demanding evidence would be pointless.
        if (!hayToolReal && !hayEspecialista)
        {
            return null;
        }

        // Un turno con especialistas no se devuelve por contrato.
        if (!hayToolReal || hayEspecialista)
        {
            return null;
        }

        // Any evidence section, even an unverifiable one, satisfies the contract here. Its quality
        // is judged later by Verificar.
        if (secciones.Evidence.Count > 0)
        {
            return null;
        }

        var fuentes = registro.Select(e => new Fuente(e)).ToList();
        var (cifras, _) = CifrasDeLaConclusion(secciones.Conclusion, fuentes, contexto);
        // Only figures not already present in the known context trigger the retry. Prose without
        // numbers passes.
        if (cifras.Count == 0)
        {
            return null;
        }

        // The reason text tells the agent whether the confidence heading is also missing, which
        // AvisoDeContrato embeds in its instruction.
        return secciones.Confidence is not null
            ? "la conclusión trae cifras y no hay ## Evidencia que las sostenga"
            : "falta ## Confianza; la conclusión trae cifras y no hay ## Evidencia que " +
              "las sostenga";
    }

    /// <summary>
    /// Confianza de una respuesta: la declarada cuando la hay; si no, la que el estado de
    /// verificación merece. <c>null</c> cuando no aplica evidencia.
    /// </summary>
    public static AnswerConfidence? ConfianzaSinDeclarar(
        AnswerSections secciones, IReadOnlyList<ToolLogEntry> registro,
        VerificationContext contexto)
    {
        // A declared confidence is returned as is, without running verification.
        if (secciones.Confidence is { } declarada)
        {
            return declarada;
        }
        VerificationState estado = Verificar(secciones, registro, contexto).Estado;
        // NoAplica yields null so the caller can tell "nothing to verify" from a real low
        // confidence.
        return estado == VerificationState.NoAplica ? null : TopeDelEstado(estado);
    }

    /// <summary>Escribe la confianza indicada como el cuerpo de <c>## Confianza</c>.</summary>
    public static string ConConfianza(string texto, AnswerConfidence confianza) =>
        EscribirConfianza(texto ?? string.Empty, AnswerSections.ToLabel(confianza), string.Empty);

    /// <summary>
    /// Aviso para devolver la respuesta al agente con la instrucción de reescribirla
    /// cumpliendo el contrato de evidencia.
    /// </summary>
    public static string AvisoDeContrato(string motivo) =>
        $"Tu respuesta no cumple el contrato de evidencia ({motivo}). Reescribila completa, " +
        "sin hacer más consultas: dejá la ## Conclusión igual, agregá ## Confianza (una sola " +
        "palabra: alta, media, baja o sin-conclusion) y ## Evidencia con un ítem por cada " +
        "afirmación, citando el dato tal como apareció en los resultados de este turno " +
        "(tabla.campo = valor exacto) o la ruta del documento o código que leíste. La " +
        "evidencia se verifica contra lo que devolvieron las herramientas: no cites nada " +
        "que no hayas leído en este turno.";

    /// <summary>
    /// Aplica la confianza verificada a la respuesta: la escribe en <c>## Confianza</c>
    /// cuando fue rebajada o cuando la respuesta no declaró una y la evidencia aplica.
    /// </summary>
    public static string AplicarConfianza(string texto, EvidenceVerification verificacion)
    {
        // Empty or null text is returned unchanged rather than gaining a lone confidence section.
        if (string.IsNullOrEmpty(texto))
        {
            return texto;
        }
        // Text is left untouched when nothing was lowered and either a confidence was declared or
        // verification does not apply.
        if (verificacion.MotivoRebaja is null &&
            (verificacion.Declarada is not null || verificacion.Estado == VerificationState.NoAplica))
        {
            return texto;
        }

        string etiqueta = AnswerSections.ToLabel(verificacion.Final);
        // The reason for lowering goes on the line after the label, inside the same section.
        string nota = verificacion.MotivoRebaja is null ? string.Empty : "\n" + verificacion.MotivoRebaja;
        return EscribirConfianza(texto, etiqueta, nota);
    }

    /// <summary>Escribe la confianza y la nota como el cuerpo de <c>## Confianza</c>.</summary>
    private static string EscribirConfianza(string texto, string etiqueta, string nota)
    {
        const string encabezado = "## Confianza";
        int idx = EvidenceContract.IndexOfHeading(texto, encabezado);
        // Without an existing heading, the section is appended at the end after a blank line.
        if (idx < 0)
        {
            return texto.TrimEnd() + "\n\n" + encabezado + "\n" + etiqueta + nota + "\n";
        }

        int inicioBloque = idx + encabezado.Length;
        // The section ends at the next line starting with "## ", or at the end of the text.
        int proximo = texto.IndexOf("\n## ", inicioBloque, StringComparison.Ordinal);
        int finBloque = proximo < 0 ? texto.Length : proximo;
        string cuerpo = texto[inicioBloque..finBloque];
        // Only the first non-blank line of the body, which is the old label, is replaced; any
        // following lines are kept. Example: "\nalta\nnota" becomes "\nbaja" plus the reason, then
        // "\nnota".
        var primera = System.Text.RegularExpressions.Regex.Match(
            cuerpo, @"\S[^\n]*", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TiempoMaxRegex);
        // An empty body gets a newline so the next heading stays on its own line.
        string resto2 = primera.Success ? cuerpo[(primera.Index + primera.Length)..] : "\n";
        return texto[..inicioBloque] + "\n" + etiqueta + nota + resto2 + texto[finBloque..];
    }

    // ── Conclusión ──

    private static VerificationState EstadoPorConteo(int ok, int total) =>
        ok >= total ? VerificationState.Verificada
        : ok > 0 ? VerificationState.Parcial
        : VerificationState.NoVerificada;

    /// <summary>
    /// With no declaration, the answer gets Media when nothing could be verified and Baja
    /// otherwise, even if everything checked out.
    /// </summary>
    private static AnswerConfidence ConfianzaFinal(AnswerConfidence? declarada, VerificationState estado)
    {
        if (declarada is null)
        {
            return estado == VerificationState.NoAplica ? AnswerConfidence.Media : AnswerConfidence.Baja;
        }
        // Math.Min relies on AnswerConfidence having lower numeric values for lower confidence.
        // Reordering the enum would break this cap.
        return (AnswerConfidence)Math.Min((int)declarada, (int)TopeDelEstado(estado));
    }

    /// <summary>
    /// Verificada and NoAplica both cap at Alta, meaning they impose no reduction.
    /// </summary>
    private static AnswerConfidence TopeDelEstado(VerificationState estado) => estado switch
    {
        VerificationState.Parcial => AnswerConfidence.Media,
        VerificationState.NoVerificada => AnswerConfidence.Baja,
        _ => AnswerConfidence.Alta,
    };

    private static string? MotivoDeRebaja(
        AnswerConfidence? declarada, AnswerConfidence final, VerificationState estado, string detalle)
    {
        if (estado == VerificationState.NoAplica)
        {
            return null;
        }
        if (declarada is null)
        {
            return "rebajada: la respuesta no declaró una confianza válida" +
                   (estado == VerificationState.Verificada ? string.Empty : " y " + detalle);
        }
        // A reason is produced only when the final confidence is strictly below the declared one.
        return final < declarada ? "rebajada: " + detalle : null;
    }

    /// <summary>
    /// Cifras de la conclusión que no son del contexto conocido, y las que de ellas no
    /// aparecen en los resultados del turno; números de contexto (listas, URLs, fechas)
    /// no se cuentan.
    /// </summary>
    private static (List<string> Cifras, List<string> SinRespaldo) CifrasDeLaConclusion(
        string? conclusion, IReadOnlyList<Fuente> fuentes, VerificationContext contexto)
    {
        if (string.IsNullOrWhiteSpace(conclusion))
        {
            return (new List<string>(), new List<string>());
        }

        // Long conclusions are cut to bound regex and parsing cost. Figures past the cut are not
        // checked.
        string texto = conclusion.Length > MaxCharsConclusion
            ? conclusion[..MaxCharsConclusion]
            : conclusion;
        // The known context keeps its last MaxCharsContexto characters, so the most recent context
        // is what excuses figures.
        string contextoConocido = contexto.ContextoConocido.Length <= MaxCharsContexto
            ? contexto.ContextoConocido
            : contexto.ContextoConocido[^MaxCharsContexto..];
        var numerosConocidos = ConjuntoDeNumeros(contextoConocido);
        // Figures already present in the known context, such as numbers the user supplied, are not
        // the turn's claims and are dropped.
        var cifras = NumerosRelevantes(texto).Where(n => !EstaEn(numerosConocidos, n)).ToList();
        // Figures that appear only in failed tool results do not count as backed.
        var sinRespaldo = cifras
            .Where(n => !fuentes.Any(f => !f.EsError && EstaEn(f.Numeros, n)))
            .ToList();
        return (cifras, sinRespaldo);
    }

    // ── Ítems de evidencia ──

    private static EvidenceItemCheck VerificarItem(
        string texto, IReadOnlyList<Fuente> fuentes, VerificationContext contexto)
    {
        // Checks run on the truncated text, but the returned item keeps the full original text.
        string t = texto.Length > MaxCharsItem ? texto[..MaxCharsItem] : texto;
        var chequeos = new List<(bool Ok, string Detalle)>();

        // 1. Rutas de archivo.
        foreach (Match m in RutaRx.Matches(t))
        {
            chequeos.Add(VerificarRuta(m.Value, fuentes));
        }

        // 2. Pares tabla.campo, con o sin valor.
        string conRutas = RutaRx.Replace(t, " ");
        foreach (Match m in ParRx.Matches(conRutas))
        {
            string? valor = m.Groups["valor"].Success ? LimpiarValor(m.Groups["valor"].Value) : null;
            // After ":", the value is ambiguous with prose such as "Cliente.Nombre: el titular",
            // so it is accepted only when quoted or numeric.
            bool separadorApretado = m.Groups["sep"].Success && m.Groups["sep"].Value == ":";
            string tabla = m.Groups["tabla"].Value;
            string campo = m.Groups["campo"].Value;

            if (valor is null)
            {
                // A bare pair is checked only when both halves look like database names. This
                // leaves dotted prose and C# members such as "Foo.Bar" out.
                if (EsNombreDeBase(tabla) && EsNombreDeBase(campo))
                {
                    chequeos.Add(VerificarNombres(tabla, campo, fuentes));
                }
                continue;
            }
            // Tras ":" sólo se toma como valor lo que va entre comillas o es numérico.
            if (separadorApretado && !EsQuoted(m.Groups["valor"].Value) && !EsNumero(valor, out _))
            {
                valor = null;
            }
            chequeos.Add(valor is null
                ? VerificarNombres(tabla, campo, fuentes)
                : VerificarPar(tabla, campo, valor, fuentes));
        }

        // 3. Nombres de herramientas del catálogo.
        foreach (string nombre in NombresDeTools(conRutas, contexto.HerramientasConocidas))
        {
            bool llamada = fuentes.Any(f => string.Equals(f.Entrada.Tool, nombre, StringComparison.OrdinalIgnoreCase));
            chequeos.Add(llamada
                ? (true, $"la herramienta {nombre} se llamó en el turno")
                : (false, $"la herramienta {nombre} no se llamó en este turno"));
        }

        if (chequeos.Count > 0)
        {
            // The first failing check decides the item; when none fails, the first check's text is
            // reported.
            var fallo = chequeos.FirstOrDefault(c => !c.Ok);
            return fallo.Detalle is null
                ? new EvidenceItemCheck(texto, true, chequeos[0].Detalle)
                : new EvidenceItemCheck(texto, false, fallo.Detalle);
        }

        // Sin referencia alguna: el ítem afirma por cifras comparables.
        List<string> numeros = NumerosRelevantes(conRutas);
        if (numeros.Count == 0)
        {
            return new EvidenceItemCheck(texto, null, "sin referencias ni cifras que se puedan verificar");
        }
        var faltantes = numeros
            .Where(n => !fuentes.Any(f => !f.EsError && EstaEn(f.Numeros, n)))
            .ToList();
        return faltantes.Count == 0
            ? new EvidenceItemCheck(texto, true, "las cifras aparecen en los resultados del turno")
            : new EvidenceItemCheck(texto, false,
                "no aparece en los datos del turno: " + string.Join(", ", faltantes.Take(3)));
    }

    private static (bool Ok, string Detalle) VerificarRuta(string referencia, IReadOnlyList<Fuente> fuentes)
    {
        // The ":N" or ":N-M" line suffix is dropped and backslashes are turned into slashes, so
        // "src\\A.cs:12" becomes "src/A.cs".
        string linea = LineaDeRutaRx.Replace(referencia, string.Empty).Replace('\\', '/');
        int idx = linea.LastIndexOf('/');
        string archivo = idx < 0 ? linea : linea[(idx + 1)..];
        if (archivo.Length < 3)
        {
            return (false, "ruta no reconocible");
        }

        // Both sides are compared with all slashes removed, so the path matches regardless of
        // separator style in the logged arguments.
        string completa = BusquedaDeCodigo.Plano(linea.Replace("/", string.Empty));
        string soloArchivo = BusquedaDeCodigo.Plano(archivo);
        var sobreArchivo = fuentes
            .Where(f => f.Entrada.Kind is ToolLogKind.Documentacion or ToolLogKind.Codigo)
            .ToList();
        // Precedence goes from the full path read by a doc or code tool, to the file name alone
        // read the same way, to a specialist naming the file.
        return sobreArchivo.Any(f => f.SinSeparadores.Contains(completa, StringComparison.Ordinal))
            ? (true, "la ruta se leyó en el turno")
            : sobreArchivo.Any(f => f.SinSeparadores.Contains(soloArchivo, StringComparison.Ordinal))
                ? (true, "el archivo se leyó en el turno")
                : fuentes.Any(f => f.Entrada.Kind == ToolLogKind.Especialista && !f.EsError &&
                                   f.SinSeparadores.Contains(soloArchivo, StringComparison.Ordinal))
                    ? (true, "el archivo lo nombra un especialista")
                    : (false, archivo + " no se leyó en este turno");
    }

    private static (bool Ok, string Detalle) VerificarPar(
        string tabla, string campo, string valor, IReadOnlyList<Fuente> fuentes)
    {
        string plano = BusquedaDeCodigo.Plano(valor).Trim();
        bool esNumero = EsNumero(valor, out string numero);
        // Values that are only 0 or 1, or text shorter than three characters, would match almost
        // any result. Only the names are checked for them.
        if (esNumero ? Variantes(numero, esConsulta: true).All(v => v is "0" or "1") : plano.Length < LargoMinimoNombre)
        {
            // Un valor 0/1 o demasiado corto no se puede verificar como afirmación.
            return VerificarNombres(tabla, campo, fuentes).Ok
                ? (true, "valor demasiado corto para verificar: sólo se comprobó la tabla o el campo")
                : (false, "la tabla y el campo no aparecen en el turno");
        }

        var fuentesDeValores = fuentes.Where(f => f.EsFuenteDeValores).ToList();
        // Text values are tried as written and, when they are dates, in the other day-month-year
        // order.
        var alternativas = esNumero ? new List<string>() : VariantesDeFecha(plano);
        var variantesNumericas = esNumero ? Variantes(numero, esConsulta: true) : new List<string>();
        // Only successful Php or specialist entries can back a value. Reading a file or doc never
        // does.
        bool coincide = fuentesDeValores.Any(f =>
            variantesNumericas.Any(v => f.Numeros.Contains(v)) ||
            alternativas.Any(a => f.ResultadoPlano.Contains(a, StringComparison.Ordinal)));

        return coincide
            ? (true, "el valor aparece en los resultados del turno")
            : (false, "el valor " + valor + " no aparece en los datos del turno");
    }

    private static (bool Ok, string Detalle) VerificarNombres(string tabla, string campo, IReadOnlyList<Fuente> fuentes)
    {
        // Names shorter than LargoMinimoNombre are ignored; a match in the arguments counts even
        // when the call failed.
        bool aparece = new[] { tabla, campo }
            .Where(n => n.Length >= LargoMinimoNombre)
            .Select(BusquedaDeCodigo.Plano)
            .Any(n => fuentes.Any(f =>
                f.ArgsPlano.Contains(n, StringComparison.Ordinal) ||
                (!f.EsError && f.ResultadoPlano.Contains(n, StringComparison.Ordinal))));
        return aparece ? (true, "la tabla o el campo aparecen en el turno") : (false, tabla + "." + campo + " no aparece en este turno");
    }

    /// <summary>Nombres de herramienta del catálogo que aparecen en el texto.</summary>
    private static IEnumerable<string> NombresDeTools(string texto, IReadOnlySet<string> conocidas)
    {
        if (conocidas.Count == 0)
        {
            return [];
        }
        // Names must match the regex (lowercase with at least one underscore) and be in the
        // catalog. Duplicates in different case are reported once.
        return NombreDeToolRx.Matches(texto).Select(m => m.Value)
            .Where(conocidas.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Nombres de base de datos (con guion bajo o en mayúsculas): el par sin valor se
    /// verifica como nombres sólo si ambos lo son.
    /// </summary>
    private static bool EsNombreDeBase(string nombre) =>
        nombre.Contains('_') || nombre.All(c => !char.IsLetter(c) || char.IsUpper(c));

    /// <summary>
    /// Only the first character is checked; LimpiarValor also requires the closing quote to match.
    /// </summary>
    private static bool EsQuoted(string valor) =>
        valor.Length >= 2 && (valor[0] is '"' or '\'' or '`');

    private static string? LimpiarValor(string valor)
    {
        string t = valor.Trim();
        // Example: "'ACT'" becomes "ACT"; empty quotes become null, meaning no value.
        if (EsQuoted(t) && t.Length >= 2 && t[^1] == t[0])
        {
            t = t[1..^1].Trim();
            return t.Length == 0 ? null : t;
        }
        // Coma + palabra = doble asignación: el valor es lo que hay antes.
        for (int i = 0; i < t.Length - 1; i++)
        {
            if (t[i] == ',' && char.IsLetter(t[i + 1]))
            {
                t = t[..i];
                break;
            }
        }
        // Example: "15%." becomes "15".
        t = t.TrimEnd('.', ',', ';', ':', ')', '%').Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>Si el valor es una cifra sola (con signo o ARS) y qué número queda.</summary>
    private static bool EsNumero(string valor, out string numero)
    {
        // Example: "-$ ARS 1.500%" leaves "1.500". The sign and currency are ignored for matching.
        string t = valor.Trim().TrimStart('+', '-', '$', ' ').Trim();
        if (t.StartsWith("ARS", StringComparison.OrdinalIgnoreCase))
        {
            t = t[3..].Trim();
        }
        t = t.TrimEnd('%', ' ');
        numero = t;
        // The limit of 30 characters matches the length limit in Variantes, which returns nothing
        // beyond it.
        return t.Length is > 0 and <= 30 && NumeroEntero.IsMatch(t);
    }

    /// <summary>Variantes de una misma fecha escrita en otro orden.</summary>
    private static List<string> VariantesDeFecha(string plano)
    {
        var alt = new List<string> { plano };
        if (FechaIsoRx.Match(plano) is { Success: true } iso)
        {
            // Example: "2024-03-05" also tries "05/03/2024".
            alt.Add($"{iso.Groups[3].Value}/{iso.Groups[2].Value}/{iso.Groups[1].Value}");
        }
        else if (FechaLatinaRx.Match(plano) is { Success: true } lat)
        {
            alt.Add($"{lat.Groups[3].Value}-{lat.Groups[2].Value}-{lat.Groups[1].Value}");
        }
        return alt;
    }

    // ── Números ──

    private static List<string> Variantes(string token, bool esConsulta)
    {
        // Every reading is normalised by Canonico, so sets and queries compare plain digit strings
        // with "." as the decimal point.
        string t = token.Trim().TrimEnd('.', ',');
        var variantes = new List<string>(2);
        if (t.Length == 0 || t.Length > 30)
        {
            return variantes;
        }

        int puntos = t.Count(c => c == '.');
        int comas = t.Count(c => c == ',');
        if (puntos == 0 && comas == 0)
        {
            // A query with leading zeros, such as "007", only matches "007" literally. Sources
            // also store "7", so a source "007" still matches a query "7".
            if (!esConsulta || t.Length == 1 || t[0] != '0')
            {
                variantes.Add(Canonico(t, string.Empty));
            }
            if (t.Length > 1 && t[0] == '0')
            {
                variantes.Add(t); // cifra con ceros a la izquierda
            }
            return variantes.Where(v => v.Length > 0).Distinct().ToList();
        }

        if (puntos > 0 && comas > 0)
        {
            // Formato mixto: el último separador es el decimal, los otros son de miles.
            char dec = t.LastIndexOf('.') > t.LastIndexOf(',') ? '.' : ',';
            int cut = t.LastIndexOf(dec);
            string entera = t[..cut].Replace(".", string.Empty).Replace(",", string.Empty);
            variantes.Add(Canonico(entera, t[(cut + 1)..]));
            return variantes.Where(v => v.Length > 0).Distinct().ToList();
        }

        // Un único tipo de separador: con una sola aparición y 3 cifras después puede ser
        // de miles o decimal; se agregan ambas lecturas.
        char sep = puntos > 0 ? '.' : ',';
        int n = puntos > 0 ? puntos : comas;
        string sinSeparador = t.Replace(sep.ToString(), string.Empty);
        // Example: "1.234.567" always reads as "1234567".
        if (n > 1) // varios separadores = miles siempre
        {
            variantes.Add(Canonico(sinSeparador, string.Empty));
            return variantes.Where(v => v.Length > 0).Distinct().ToList();
        }
        int pos = t.IndexOf(sep);
        string fraccion = t[(pos + 1)..];
        variantes.Add(Canonico(t[..pos], fraccion));
        // Example: "1.234" gives both "1.234" and "1234"; "1.25" gives only "1.25".
        if (fraccion.Length == 3)
        {
            variantes.Add(Canonico(sinSeparador, string.Empty));
        }
        return variantes.Where(v => v.Length > 0).Distinct().ToList();
    }

    private static string Canonico(string entera, string fraccion)
    {
        // Any non-digit part yields the empty string, which callers filter out.
        if (entera.Length == 0 || !entera.All(char.IsAsciiDigit) || !fraccion.All(char.IsAsciiDigit))
        {
            return string.Empty;
        }
        // Example: "000" becomes "0" and "0.500" becomes "0.5".
        string e = entera.TrimStart('0');
        if (e.Length == 0)
        {
            e = "0";
        }
        string f = fraccion.TrimEnd('0');
        return f.Length == 0 ? e : e + "." + f;
    }

    private static HashSet<string> ConjuntoDeNumeros(string texto)
    {
        var conjunto = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(texto))
        {
            return conjunto;
        }
        int n = 0;
        foreach (Match m in NumeroRx.Matches(texto))
        {
            // At most MaxNumerosPorTexto matches are read, bounding the cost of very large
            // results.
            if (++n > MaxNumerosPorTexto)
            {
                break;
            }
            foreach (string v in Variantes(m.Value, esConsulta: false))
            {
                conjunto.Add(v);
            }
        }
        return conjunto;
    }

    private static bool EstaEn(HashSet<string> conjunto, string numero) =>
        Variantes(numero, esConsulta: true).Any(conjunto.Contains);

    /// <summary>
    /// Cifras de un texto que valen para contrastar contra un resultado: se saltan los
    /// bloques de código, URLs, fechas, horas, ordinales de lista, los dígitos sueltos,
    /// los años y los valores 0 y 1.
    /// </summary>
    private static List<string> NumerosRelevantes(string texto)
    {
        // Removal order matters. Code blocks and URLs go first so their digits are not later read
        // as dates, times or figures.
        string t = BloqueDeCodigoRx.Replace(texto, " ");
        t = UrlRx.Replace(t, " ");
        t = FechaRx.Replace(t, " ");
        t = HoraRx.Replace(t, " ");
        // List ordinals such as "3." or "2)" at line start are removed before digit extraction.
        t = NumeroDeListaRx.Replace(t, " ");

        var bruto = new List<string>();
        foreach (Match m in NumeroRx.Matches(t))
        {
            if (bruto.Count >= MaxNumerosPorTexto)
            {
                break;
            }
            string num = m.Value.TrimEnd('.', ',');
            bool entero = num.All(char.IsAsciiDigit);
            if (entero && num.Length == 1)
            {
                continue; // rutas, listas, flags
            }
            // Los años sueltos no cuentan como cifras a respaldar.
            if (entero && num.Length == 4 && int.Parse(num, CultureInfo.InvariantCulture) is >= 1900 and <= 2100)
            {
                continue;
            }
            // Values such as "0", "1.0" or "01" are skipped because nearly any result contains
            // them.
            if (Variantes(num, esConsulta: true).All(v => v is "0" or "1"))
            {
                continue;
            }
            bruto.Add(num);
        }
        // Duplicates are removed so one repeated figure counts once in the totals.
        return bruto.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Fuente material del registro: la forma plana de sus argumentos y resultado y,
    /// perezosamente, el conjunto de números de su resultado.
    /// </summary>
    private sealed class Fuente
    {
        private HashSet<string>? _numeros;
        private string? _sinSeparadores;

        public Fuente(ToolLogEntry entrada)
        {
            Entrada = entrada;
            // Both forms are built eagerly because nearly every check reads them.
            ArgsPlano = BusquedaDeCodigo.Plano(entrada.Args);
            ResultadoPlano = BusquedaDeCodigo.Plano(entrada.Result);
        }

        public ToolLogEntry Entrada { get; }

        public string ArgsPlano { get; }

        /// <summary>Resultado en forma plana.</summary>
        public string ResultadoPlano { get; }

        public bool EsError => Entrada.IsError;

        /// <summary>
        /// Una tool exitosa o un reporte de especialista: sólo estos orígenes validan un
        /// chequeo de valores.
        /// </summary>
        public bool EsFuenteDeValores => !Entrada.IsError && Entrada.Kind is ToolLogKind.Datos or ToolLogKind.Especialista;

        /// <summary>Forma plana de argumentos y resultado sin barras (se calcula una vez por fuente).</summary>
        public string SinSeparadores =>
            _sinSeparadores ??= (ArgsPlano + " " + ResultadoPlano).Replace("/", string.Empty).Replace("\\", string.Empty);

        /// <summary>Números del resultado.</summary>
        public HashSet<string> Numeros => _numeros ??= EvidenceVerifier.ConjuntoDeNumeros(Entrada.Result);
    }
}
