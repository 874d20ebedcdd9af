using Comunes;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Tools;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Domain;

public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    // ---------------------------------------------------------------------
    //  Cuentas: grabar por planilla
    // ---------------------------------------------------------------------

    /// <summary>
    /// Planilla de cuentas. Una fila con nº de cuenta es un cambio y sin él es un alta, y no hay otro
    /// discriminador: el mismo criterio de la pantalla de importación de cuentas.
    /// </summary>
    public async Task<string> ProponerLoteCuentasAsync(
        string alias,
        MaestroWriteSesion sesion,
        string archivo,
        List<CuentaGrabarRequestDTO> filas,
        CancellationToken ct = default)
    {
        if (filas.Count == 0) return "No quedó ninguna fila para grabar.";

        // Row number zero or below means a new account; any other value is a change to that
        // account number.
        var altas = filas.Count(f => f.NumInt <= 0);
        var cambios = filas.Count - altas;

        var avisos = new List<string>();
        var detalles = new List<string>();

        // Tipo obligatorio y que exista: el molde se lee de la ficha de otra cuenta del mismo tipo,
        // y un tipo vacío no tiene de dónde copiarlo.
        if (altas > 0)
        {
            var catalogo = await ObtenerAsync(alias, ct: ct);
            foreach (var tipo in filas.Where(f => f.NumInt <= 0).Select(f => f.Tipo).Distinct())
            {
                // Returns on the first type not found, so the preview is not stored and later
                // types go unchecked.
                var t = catalogo.Tipos.FirstOrDefault(t => t.Numero == tipo);
                if (t == null)
                    return $"El tipo {tipo} no existe en esta base. Los que hay: "
                         + string.Join(", ", catalogo.Tipos.Select(t => $"{t.Numero} {t.Nombre}")) + ".";

                detalles.Add($"Altas de tipo {t.Nombre} (#{t.Numero}): "
                             + $"{filas.Count(f => f.NumInt <= 0 && f.Tipo == tipo):N0}");

                // A type with no accounts has no template to copy required options from, so the
                // new account may be rejected when saved.
                if (t.Cuantas == 0)
                    avisos.Add($"No hay ninguna cuenta de tipo «{t.Nombre}» todavía: no tengo molde "
                               + $"del que copiar las opciones obligatorias.");
            }
        }

        // Lo que el grabado rechaza igual: CUIT mal, correo mal. Se dicen ahora para que el usuario
        // no se entere tarde.
        var sinCuit = Contar(f => f.NumInt <= 0 && string.IsNullOrWhiteSpace(f.Cuit));
        if (sinCuit > 0)
            avisos.Add($"{sinCuit:N0} altas sin CUIT: se pueden grabar, pero no se les puede facturar "
                       + $"con comprobante fiscal.");

        // Only 11-digit IDs are checked for the verifying digit; shorter or longer ones give no
        // warning here.
        var cuitMal = Contar(f => CuitHelper.SoloDigitos(f.Cuit).Length == 11 && !CuitHelper.EsCuitValido(f.Cuit));
        if (cuitMal > 0)
            avisos.Add($"{cuitMal:N0} con el CUIT mal (el último número no verifica): si el tipo pide "
                       + $"CUIT, no van a entrar.");

        var correoMal = Contar(f => !string.IsNullOrWhiteSpace(f.Mail)
                                    && !Comunes.FuncionesComunes.SonMailsValidos(f.Mail!.Trim()));
        if (correoMal > 0)
            avisos.Add($"{correoMal:N0} con el correo mal escrito: el ABM no las graba así.");

        // El mismo CUIT dos veces en el lote: la segunda no entra salvo que el tipo lo permita, y
        // el usuario tiene que saberlo antes de decir que sí.
        var repetidos = filas
            .Where(f => CuitHelper.SoloDigitos(f.Cuit).Length >= 7)
            .GroupBy(f => (Cuit: CuitHelper.SoloDigitos(f.Cuit), f.Tipo))
            .Where(g => g.Count() > 1)
            .Sum(g => g.Count() - 1);

        if (repetidos > 0)
            avisos.Add($"{repetidos:N0} repiten el CUIT de otra fila del mismo tipo: entra la primera "
                       + $"y las demás sólo si el usuario puede repetir CUIT.");

        // Only the first 25 rows are detailed so the preview stays readable; the rest are summed
        // up in one line.
        foreach (var f in filas.Take(25))
        {
            var quedan = new List<string>();
            AgregarDetalle(quedan, "CUIT", f.Cuit);
            AgregarDetalle(quedan, "Domicilio", f.Domicilio);
            AgregarDetalle(quedan, "Teléfono", f.Telefono);
            AgregarDetalle(quedan, "Correo", f.Mail);
            if (f.LimiteCuenta is { } limite) quedan.Add($"Límite: {limite:N2}");

            var quien = f.NumInt <= 0 ? $"Alta · {f.Nombre ?? f.Denominacion ?? "(sin nombre)"}" : $"Cambio #{f.NumInt} · {f.Nombre ?? f.Denominacion ?? "(sin nombre)"}";

            detalles.Add(quien + (quedan.Count > 0 ? " — " + string.Join(" · ", quedan) : ""));
        }
        if (filas.Count > 25) detalles.Add($"… y {filas.Count - 25:N0} filas más");

        var titulo = $"Planilla «{archivo}»";
        Guardar(sesion, alias, new MaestrosIAPreviaStore.Item
        {
            Tipo = TipoLoteCuentas,
            Destino = archivo.Trim().ToLowerInvariant(),
            Accion = altas > 0 ? "alta" : "editar",
            Titulo = titulo,
            Resumen = $"{altas:N0} altas y {cambios:N0} cambios de cuentas",
            Advertencias = avisos,
            Detalles = detalles,
            PayloadJson = MaestrosIAPreviaStore.Empaquetar(new LoteCuentasPayload { Filas = filas })
        });

        return Confirmacion(sesion, alias,
            "Lote en el borrador",
            $"{titulo}: {altas:N0} altas y {cambios:N0} cambios",
            avisos,
            "Con el sí, `aplicar_maestros` lo graba por tandas con las reglas del ABM de cuentas, "
            + "y queda como una versión.");

        int Contar(Func<CuentaGrabarRequestDTO, bool> condicion)
            => filas.Count(condicion);
    }

    /// <summary>
    /// Busca un vendedor por una pista (nombre, apellido o mail): primero por texto, sin tildes y
    /// por palabras; si no aparece ninguno, por parecidos.
    /// </summary>
    private static (VendedorRadiografiaDTO? Vendedor, string? Aviso, List<string> Posibles)
        BuscarVendedorPorPista(List<VendedorRadiografiaDTO> filas, string pista)
    {
        var plegada = Plegar(pista);
        var palabras = PalabrasDePista(plegada);

        // A vendor matches if the folded hint is inside the folded name, the raw hint is inside
        // the mail ignoring case, or every hint word starts some vendor word. An empty folded hint
        // skips the first test so it cannot match every name.
        var que = filas
            .Where(v => (plegada.Length > 0 && Plegar(v.Nombre).Contains(plegada, StringComparison.Ordinal))
                        || (v.Mail ?? "").Contains(pista, StringComparison.OrdinalIgnoreCase)
                        || (palabras.Count > 0
                            && palabras.All(p => PalabrasDeVendedor(v).Any(w => w.StartsWith(p, StringComparison.Ordinal)))))
            .ToList();

        if (que.Count == 1) return (que[0], null, []);

        if (que.Count > 1)
            return (null,
                    $"Hay {que.Count} vendedores que matchean «{pista}». Preguntá cuál con `elegir` "
                    + "(id = número del vendedor).",
                    que.Take(TopeParecidos).Select(v => $"#{v.Numero} {v.Nombre}").ToList());

        // Nada textual: el pedido puede venir con un error de tipeo, así que se buscan parecidos.
        var parecidos = filas
            .Select(v => Parecido(v, palabras))
            .Where(p => p != null)
            .Select(p => p!)
            .OrderByDescending(p => p.SeToma)
            .ThenByDescending(p => p.PorApellido)   // el apellido manda sobre el nombre
            .ThenByDescending(p => p.Coinciden.Count)
            .ThenBy(p => p.Faltan)
            .ToList();

        var seToman = parecidos.Where(p => p.SeToma).ToList();
        // Only a single surname match is taken on its own. Two or more surname matches fall
        // through and are offered as a list.
        if (seToman.Count == 1)
        {
            var unico = seToman[0].Vendedor;
            // Inserted first so this note leads the vendor's warnings.
            unico.Avisos.Insert(0,
                $"No hay ninguno que se llame «{pista}» tal cual: es {unico.Nombre} (#{unico.Numero}), "
                + "el único parecido con ese apellido. Decilo en la respuesta («tomé a "
                + $"{unico.Nombre}, #{unico.Numero}»): la tarjeta lleva su nombre y el sí del usuario lo confirma.");
            return (unico, null, []);
        }

        if (parecidos.Count == 0)
            return (null,
                    $"No encontré ningún vendedor con «{pista}», ni parecido (sin tildes y por palabras). "
                    + "Mirá la lista de `listar_vendedores` antes de preguntar.", []);

        var coinciden = parecidos.Count == 1 ? "un parecido" : $"{parecidos.Count} parecidos";
        var resto = parecidos.Count == 1
            ? "Si el resto de la pista es contexto (un apodo, «la de ventas»), tomalo: pedí su "
              + "ficha con el número y nombralo en la respuesta. Si la pista nombra a otra persona, preguntá."
            : "Preguntá cuál con `elegir` (id = número del vendedor). No rechaces el pedido por la ortografía.";
        return (null,
                $"No hay ningún vendedor que se llame «{pista}» tal cual; hay {coinciden}. {resto}",
                parecidos.Take(TopeParecidos)
                         .Select(p => $"#{p.Vendedor.Numero} {p.Vendedor.Nombre} "
                                      + $"(coincide «{string.Join(" ", p.Coinciden)}»"
                                      + (p.PorApellido ? ", el apellido)" : ")"))
                         .ToList());
    }

    /// <summary>
    /// Compara la pista con las palabras de un vendedor, sin tildes y palabra por palabra: una
    /// palabra coincide si la del vendedor empieza con ella o se le parece (misma fonética o pocas
    /// letras de diferencia). El apellido es la última palabra del nombre.
    /// </summary>
    private static MaestrosIAService.VendedorParecido? Parecido(
        VendedorRadiografiaDTO v, List<string> palabras)
    {
        if (palabras.Count == 0) return null;

        var partes = Plegar(v.Nombre).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var apellido = partes.Length >= 2 ? partes[^1] : null;
        var de = PalabrasDeVendedor(v);

        var coinciden = new List<string>();
        var seToma = false;
        var mejor = int.MaxValue;
        var noSeSabeCual = 0;

        foreach (var p in palabras)
        {
            // A prefix match wins over a fuzzy one, so "gonz" takes "gonzalez" without checking
            // distance, and the distance recorded for a surname prefix is 0.
            var exacta = de.FirstOrDefault(w => w.StartsWith(p, StringComparison.Ordinal));
            // Takes the first similar word in order of name words then mail words, so with two
            // similar words the one nearer the front of the name is picked.
            var casi = exacta ?? de.FirstOrDefault(w => PalabraParecida(p, w));

            if (casi == null)
            {
                // Sin parecido: se cuenta la palabra de la pista que no contiene ni las cuatro
                // primeras letras de ninguna palabra del vendedor.
                if (!de.Any(w => w.Length >= 4 && p.Contains(w[..4], StringComparison.Ordinal)))
                    noSeSabeCual++;
                continue;
            }

            // The surname is the last folded name word and needs at least two words; a single-word
            // name never marks a match as taken by surname.
            var coincideApellido = casi == apellido;
            if (coincideApellido)
            {
                seToma = true;
                mejor = Math.Min(mejor, exacta != null ? 0 : Distancia(p, casi));
            }

            // Las palabras cortas solo cuentan si coinciden con el apellido.
            if ((p.Length >= 4 || coincideApellido) && !coinciden.Contains(casi))
                coinciden.Add(casi);
        }

        // Null when nothing was listed, even if the unplaced count rose, so a vendor with no
        // listed word never enters the similar-match ranking.
        return coinciden.Count == 0 ? null : new VendedorParecido(v, coinciden, seToma, mejor, noSeSabeCual);
    }

    /// <summary>
    /// Parecidas si suenan igual, o si empiezan con la misma letra y difieren en una letra (pista
    /// de cuatro o cinco letras) o en dos (pista de seis o más).
    /// </summary>
    private static bool PalabraParecida(string pista, string palabra)
    {
        // Tolerance by hint length: up to 3 letters none, 4 to 5 letters one edit, 6 or more two
        // edits. Example: "perez" vs "peres" passes with one, "ana" never passes this test.
        var tope = pista.Length >= 6 ? 2 : pista.Length >= 4 ? 1 : 0;
        if (tope == 0) return false;

        // Sounding the same is accepted before the first-letter and length checks, so a phonetic
        // match may start with a different letter.
        if (CuentasPorNombre.Fonetica(pista) == CuentasPorNombre.Fonetica(palabra)) return true;

        // Checking the length gap first avoids computing the distance for words that cannot be
        // within the tolerance.
        return palabra.Length > 0 && pista[0] == palabra[0]
               && Math.Abs(pista.Length - palabra.Length) <= tope
               && Distancia(pista, palabra) <= tope;
    }

    /// <summary>
    /// Levenshtein distance using two rows swapped each pass, so memory grows with the length of b
    /// only. Example: "gomes" to "gomez" is 1.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        var fila = new int[b.Length + 1];
        var nueva = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) fila[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            nueva[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var costo = a[i - 1] == b[j - 1] ? 0 : 1;
                nueva[j] = Math.Min(Math.Min(nueva[j - 1] + 1, fila[j] + 1), fila[j - 1] + costo);
            }
            (fila, nueva) = (nueva, fila);
        }
        // After the last swap the final row is in fila; with an empty a this is b.Length.
        return fila[b.Length];
    }

    /// <summary>
    /// Palabras del nombre y de la parte local del mail de un vendedor: el mail sirve cuando el
    /// vendedor no tiene nombre cargado.
    /// </summary>
    private static List<string> PalabrasDeVendedor(VendedorRadiografiaDTO v)
    {
        var mail = v.Mail ?? "";
        var arroba = mail.IndexOf('@');
        // With no '@', or '@' first, the whole mail is used as the local part.
        var antesDeArroba = arroba > 0 ? mail[..arroba] : mail;
        return Plegar(v.Nombre + " " + antesDeArroba).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Words under three letters and filler words are dropped, so a hint made only of them gives no
    /// words and no similar-match search.
    /// </summary>
    private static List<string> PalabrasDePista(string plegada)
        => plegada.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                  .Where(w => w.Length >= 3 && !ConectoresDePista.Contains(w))
                  .Distinct()
                  .ToList();

    /// <summary>Minúsculas, sin tildes y sin signos, para que «campana» case con «Campaña».</summary>
    private static string Plegar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
        var sb = new StringBuilder(texto.Length);
        // FormD splits accented letters into base plus mark; marks are dropped and any other
        // non-letter, non-digit becomes a space, so "Núñez-Pérez" folds to "nunez perez".
        foreach (var c in texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        // Collapses runs of spaces so word splits and substring tests see single separators.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// El código del caso de uso que va entre paréntesis detrás del título de un permiso.
    /// </summary>
    private static readonly Regex CodigoDePermiso = new(@"\s*\(caso de uso [^)]*\)", RegexOptions.CultureInvariant);

    /// <summary>Palabras de relleno que no cuentan al buscar por palabras.</summary>
    private static readonly HashSet<string> ConectoresDePista = new(StringComparer.Ordinal)
    {
        "de", "del", "la", "las", "el", "los", "lo", "al", "y", "e"
    };

    private static string EtiquetaUsuarioInterno(UsuarioInterno usuario)
        => usuario.Nombre.Length > 0 && !string.Equals(usuario.Nombre, usuario.Login, StringComparison.OrdinalIgnoreCase)
            ? $"{usuario.Login} ({usuario.Nombre}, #{usuario.Numero})"
            : $"{usuario.Login} (#{usuario.Numero})";

    private static (string?, string?, string?) UsuarioResuelto(UsuarioInterno usuario)
        => (usuario.Numero.ToString(), EtiquetaUsuarioInterno(usuario), null);

    private static List<string> PalabrasDeUsuario(UsuarioInterno usuario)
    {
        // El dominio del mail no dice nada de la persona: entra solo la parte local.
        var mail = usuario.Email;
        var arroba = mail.IndexOf('@');
        var local = arroba > 0 ? mail[..arroba] : mail;
        return Plegar(usuario.Nombre + " " + usuario.Login + " " + local)
               .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private sealed class LoteCuentasPayload
    {
        public int? Version { get; set; }
        public int Altas { get; set; }
        public int Cambios { get; set; }
        public List<CuentaGrabarRequestDTO> Filas { get; set; } = new();
    }

}
