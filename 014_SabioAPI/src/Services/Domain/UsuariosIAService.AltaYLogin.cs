using SabioAPI.RalbeTia;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

/// <summary>
/// El mostrador de Usuarios, hablado.
/// </summary>
public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    // === Retoques de un renglón que el operador buscó y cambió ===
    //
    // Si el alta está prevista y el operador cambia algo, se retoca ese mismo renglón: no se anota una segunda.
    // Toma lo que ya tenía el renglón y le pone encima lo que el operador pidió ahora.
    /// <summary>El alta previa de <paramref name="alias"/> para este login, si la hay y el operador la está retocando.</summary>
    /// <remarks>
    /// El renglón tiene que ser un alta que todavía no se hizo (las que ya se grabaron no se tocan), de esa persona:
    /// mismo nombre (o, en una edición, el mismo login), y el mismo mail si los dos traen uno. Si el mail es otro,
    /// es otra persona.
    /// </remarks>
    private (UsuariosIAPreviaStore.Item Renglon, UsuarioGrabarRequestDTO Pedido)? AltaPendienteQueRetoca(
        UsuarioWriteSesion sesion, string alias, UsuarioGrabarRequestDTO request, bool crear)
    {
        // Un renglón que corre en lote (EnLote) no se retoca: ese es de grabarlos todos juntos.
        // Tampoco un pedido sobre un usuario que ya existe (con número). Y sin sujeto no hay qué retocar.
        if (request.EnLote || request.Numero is > 0) return null;
        var quien = crear ? request.Nombre : request.Quien;
        var sujeto = (quien ?? "").Trim();
        if (sujeto.Length == 0) return null;
        var clave = Fold(sujeto);
        var mail = (request.Email ?? "").Trim();

        foreach (var item in _previa.Items(sesion, alias))
        {
            // Only "grabar" rows still pending; rows already done are never touched.
            if (item.Hecho || !item.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase)) continue;
            // Solo un alta que todavía no se hizo.
            if (!item.Huella.StartsWith("crear|", StringComparison.Ordinal)
                || item.Huella.StartsWith("crear|ya|", StringComparison.Ordinal)) continue;
            var previo = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
            if (previo is null || string.IsNullOrWhiteSpace(previo.Nombre)) continue;

            // El mismo sujeto: el mismo nombre — o el login, que en una edición es como se dice a quién.
            var mismoNombre = Fold(previo.Nombre.Trim()) == clave;
            // In an edit the operator may name the person by login, so a login match is enough.
            var mismoLogin = !crear && !string.IsNullOrWhiteSpace(previo.Login) &&
                             previo.Login.Trim().Equals(sujeto, StringComparison.OrdinalIgnoreCase);
            if (!mismoNombre && !mismoLogin) continue;

            var mailPrevio = (previo.Email ?? "").Trim();
            // Two different non-empty mails mean a different person even with the same name; an
            // empty mail on either side does not rule it out.
            if (crear && mailPrevio.Length > 0 && mail.Length > 0 && !mailPrevio.Equals(mail, StringComparison.OrdinalIgnoreCase))
                continue;

            return (item, previo);
        }
        return null;
    }

    /// <summary>Lo que pedía el previo, con lo que el operador agregó o cambió ahora encima.</summary>
    /// <remarks>Lo que no se volvió a decir se queda como estaba. Los grupos suman: se agregan los nuevos a los que ya estaban.
    /// Para quitar hay un verbo aparte — <see cref="UsuarioGrabarRequestDTO.QuitarGrupos"/>.</remarks>
    private static UsuarioGrabarRequestDTO FusionarRetoqueDeAlta(UsuarioGrabarRequestDTO previo, UsuarioGrabarRequestDTO pedido)
    {
        var grupos = previo.Grupos?.ToList();
        // Groups only add up; the ones already there stay unless QuitarGrupos names them.
        if (pedido.Grupos is { Count: > 0 })
            grupos = [.. (grupos ?? []).Concat(pedido.Grupos).Distinct(StringComparer.OrdinalIgnoreCase)];
        if (pedido.QuitarGrupos is { Count: > 0 } && grupos is not null)
            grupos = grupos.Where(g => !pedido.QuitarGrupos.Any(q => Fold(q.Trim()) == Fold(g.Trim()))).ToList();

        // Code and name of each catalogue are taken from the same side, so an old code never ends
        // up next to a new name.
        var tieneDep = pedido.Deposi is > 0 || !string.IsNullOrWhiteSpace(pedido.DepositoNombre);
        var tieneArea = pedido.Area is > 0 || !string.IsNullOrWhiteSpace(pedido.AreaNombre);
        var tieneFn = pedido.Unineg is > 0 || !string.IsNullOrWhiteSpace(pedido.UninegNombre);
        return new UsuarioGrabarRequestDTO
        {
            Crear = true,
            Login = string.IsNullOrWhiteSpace(pedido.Login) ? previo.Login : pedido.Login,
            Nombre = string.IsNullOrWhiteSpace(pedido.Nombre) ? previo.Nombre : pedido.Nombre,
            Email = string.IsNullOrWhiteSpace(pedido.Email) ? previo.Email : pedido.Email,
            ClavePlano = string.IsNullOrWhiteSpace(pedido.ClavePlano) ? previo.ClavePlano : pedido.ClavePlano,
            // Estas tres quedan juntas: código y nombre de cada una.
            Deposi = tieneDep ? pedido.Deposi : previo.Deposi,
            DepositoNombre = tieneDep ? pedido.DepositoNombre : previo.DepositoNombre,
            Area = tieneArea ? pedido.Area : previo.Area,
            AreaNombre = tieneArea ? pedido.AreaNombre : previo.AreaNombre,
            Unineg = tieneFn ? pedido.Unineg : previo.Unineg,
            UninegNombre = tieneFn ? pedido.UninegNombre : previo.UninegNombre,
            Ptovta = pedido.Ptovta ?? previo.Ptovta,
            PuedeIngresar = pedido.PuedeIngresar ?? previo.PuedeIngresar,
            EsRoot = pedido.EsRoot ?? previo.EsRoot,
            Grupos = grupos,
            CopiarDe = string.IsNullOrWhiteSpace(pedido.CopiarDe) ? previo.CopiarDe : pedido.CopiarDe,
        };
    }

    /// <summary>
    /// Si el renglón retocado va ahora a otro destino, se quitan los pendientes del mismo tipo y
    /// destino que tenía, para que no quede el de antes.
    /// </summary>
    private void SacarRenglonRetocado(UsuarioWriteSesion sesion, string alias, UsuariosIAPreviaStore.Item renglon, string destinoNuevo)
    {
        // Same destination: the row is rewritten in place and there is nothing to remove.
        if (renglon.Destino.Equals(destinoNuevo, StringComparison.OrdinalIgnoreCase)) return;
        var sesionPrevia = _previa.CargarSesion(sesion, alias);
        // Every pending row of the same type and old destination is removed, not only this one;
        // rows already done are kept.
        var quitados = sesionPrevia.Items.RemoveAll(i =>
            i.Tipo.Equals(renglon.Tipo, StringComparison.OrdinalIgnoreCase) &&
            i.Destino.Equals(renglon.Destino, StringComparison.OrdinalIgnoreCase) &&
            !i.Hecho);
        // The session is saved only when something was removed.
        if (quitados > 0) _previa.GuardarSesion(sesion, alias, sesionPrevia);
    }

    /// <summary>
    /// El área y la unidad de negocio del operador que está pidiendo, para el alta que no las dijo.
    /// Si no se encuentran, 1 y 1.
    /// </summary>
    private async Task<(short área, short función)> AreaYUninegDelOperadorAsync(string alias, CancellationToken ct)
    {
        short área = 1, función = 1;
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var usuarios = await db.Usuarios.AsNoTracking().Where(u => u.Url == alias || u.Login.ToLower() == alias).ToListAsync(ct);
            // Root users are skipped, since their area and unit do not say where the operator
            // works.
            if (usuarios.FirstOrDefault(u => !(u.Esroot ?? false)) is { } than)
            {
                área = than.Area ?? 1;
                función = than.Unineg ?? 1;
            }
        }
        catch (Exception) { /* sin datos del operador: quedan 1 y 1 */ }
        return (área, función);
    }

    /// <summary>
    /// Un valor del alta sobre el maestro: el actual es bueno si existe en el catálogo de la
    /// empresa (o si no hay con qué medirlo). Si el operador lo pidió y no existe, va un aviso
    /// con los que hay; si no se pidió, va el del operador, o el primero.
    /// </summary>
    private static (short número, string? dicho, string? aviso) MaestroParaAlta(
        IReadOnlyList<UsuarioMaestroItemDTO> items, short actual, bool pedida, short delOperador, string que)
    {
        var delUsuario = items.FirstOrDefault(x => x.Numero == actual);
        // An empty catalogue cannot rule the value out, so the current one stays.
        if (items.Count == 0 || delUsuario is not null)
            return (actual, pedida && delUsuario is not null ? $"{que} {delUsuario.Nombre.Trim()}" : null, null);

        // A value the operator asked for and that does not exist is kept as it is and goes with a
        // warning listing up to 15 names; no other value is chosen in its place.
        if (pedida)
            return (actual, null,
                $"No existe esa {que} en esta empresa. Hay: {string.Join(", ", items.Take(15).Select(x => x.Nombre.Trim()))}.");

        var delOpe = items.FirstOrDefault(x => x.Numero == delOperador);
        // Not said: the operator's own one if it exists in the catalogue, otherwise the first in
        // the list.
        var pick = delOpe ?? items[0];
        return (pick.Numero, $"{que} {pick.Nombre.Trim()}" + (delOpe is not null ? " (la misma que la tuya)" : " (no se dijo: va la primera de la empresa)"), null);
    }

    /// <summary>Los nombres de grupo para decirle a la IA cuáles existen, cuando el alta quedó sin grupo.</summary>
    /// <remarks>Hasta 40 nombres distintos, sin las etiquetas vacías.</remarks>
    private static string GruposParaElegir(IReadOnlyList<GrupoDTO> grupos)
    {
        // Blank names and those made only of slashes or spaces are dropped; duplicates are
        // compared without case.
        var nombres = grupos.Select(g => (g.Nombre ?? "").Trim()).Where(EtiquetaMenuUtil).Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
        return nombres.Count == 0
            ? ""
            : "Quedó sin grupo, así que no va a ver pantallas. Grupos de esta empresa: " + string.Join(", ", nombres) +
              ". Si el pedido nombró el sector o el puesto y es uno de esos, volvé a armar el alta con ese grupo (retoca este mismo renglón) y decilo; si no, decí que queda sin grupo.\n";
    }

    /// <summary>Un login libre para el alta: el primer candidato que no esté tomado.</summary>
    /// <remarks>
    /// Los candidatos son, en orden, el pedido, el primer nombre, las dos primeras palabras del nombre
    /// y la parte local del mail. Si todos están tomados, el último con un número al final.
    /// </remarks>
    private static async Task<string> ReservarLoginAltaAsync(
        SabioDbContext.SabioDbContext db, string pedido, string nombre, string email, IReadOnlyCollection<string> ocupados, CancellationToken ct)
    {
        var reservados = await db.Usuarios.AsNoTracking().Select(u => u.Login).ToListAsync(ct);
        var tomados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both the table's logins and those held in this session go through LoginCorto, so a
        // comparison against a candidate, also shortened, is like for like.
        foreach (var login in reservados) { var corto = LoginCorto(login); if (corto.Length > 0) tomados.Add(corto); }
        foreach (var login in ocupados) { var corto = LoginCorto(login); if (corto.Length > 0) tomados.Add(corto); }

        var candidatos = new List<string>();
        void Agregar(string raw)
        {
            var corto = LoginCorto(raw);
            if (corto.Length > 0 && !candidatos.Contains(corto, StringComparer.OrdinalIgnoreCase)) candidatos.Add(corto);
        }
        Agregar(pedido);
        Agregar(PrimerNombre(nombre));
        var palabras = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // First and second word together, for example "Ana Maria Lopez" gives "AnaMaria".
        if (palabras.Length > 1) Agregar(palabras[0] + palabras[1]);
        Agregar(LocalDeEmail(email));

        foreach (var candidato in candidatos)
            if (!tomados.Contains(candidato)) return candidato;
        // The fallback base is the last candidate, usually the mail's local part; with no
        // candidates at all it is "usuario".
        var corte = candidatos.Count > 0 ? candidatos[^1] : "usuario";
        for (var numero = 2; numero <= 99; numero++)
        {
            var sufijo = numero.ToString();
            // The base is cut so base plus suffix stays at 10 characters: for "martinezlo" and 12
            // this gives "martinez12"; Math.Max keeps at least one character of the base.
            var probar = Left(corte, Math.Max(1, 10 - sufijo.Length)) + sufijo;
            if (!tomados.Contains(probar)) return probar;
        }
        // With 2 to 99 all taken, the base cut to 10 comes back, possibly taken; the caller has to
        // check again.
        return Left(corte, 10);
    }

    /// <summary>Un login a partir de un texto: sin acentos, solo letras y dígitos, hasta 10.
    /// Un correo no da login.</summary>
    private static string LoginCorto(string raw)
    {
        var s = SinDiacriticos((raw ?? "").Trim());
        // Un texto con arroba es un CORREO, no un login. Aquí no hay login con arroba, nunca.
        if (s.Contains('@', StringComparison.Ordinal)) s = "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) if (char.IsLetterOrDigit(c)) sb.Append(c);
        var limpio = sb.ToString();
        return Left(limpio, 10);
    }

    /// <summary>Los logins que se proponen al editar a un usuario, uno preferido y uno alternativo,
    /// que no estén tomados.</summary>
    private static async Task<(string preferido, string alternativo)> LoginDeEdicionAsync(
        SabioDbContext.SabioDbContext db, string pedido, UsuarioDetalleDTO actual, CancellationToken ct)
    {
        var ocupados = await db.Usuarios.AsNoTracking().Select(u => u.Login).ToListAsync(ct);
        var tomados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var login in ocupados) { var corto = LoginCorto(login); if (corto.Length > 0) tomados.Add(corto); }
        var o = actual.Login.ToUpperInvariant();
        // The current login is added as taken when it is one of these fixed names, so no proposal
        // lands on it; for any other current login, equality with it is handled below by blanking
        // the proposal.
        if (o is "SUPERVIS" or "SUPERVI" or "SUPER" or "SU") tomados.Add(o);

        // El orden se arma con lo que ya tenía el usuario —nombre de pila, segundo nombre y apellido— y
        // lo que trajo el pedido no tapa un dato que sí tenía.
        string? armado = null;
        if (UsuarioSinComas.ContarPalabras(pedido) >= 2)
        {
            // The stored name is read as "surname, given names"; with no comma the whole text
            // counts as given names and there is no surname.
            var partida = actual.Nombre.Split(',', 2, StringSplitOptions.TrimEntries);
            var apellidos = partida.Length == 1 ? [] : partida[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var pila = partida.Length == 1 ? partida[0] : partida[1];
            var nombres = pila.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var pedidas = pedido.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var p1 = nombres.Length > 0 ? nombres[0] : pedidas[0];
            var p2 = nombres.Length > 1 ? nombres[1] : (nombres.Length == 0 && pedidas.Length > 1 ? pedidas[1] : (string?)null);
            // The surname comes from the stored name first; otherwise from the request: its first
            // word if the stored name gave given names, or its last word if there are two or more.
            var ap = apellidos.Length > 0 ? apellidos[^1] : (nombres.Length > 0 ? pedidas[0] : (pedidas.Length > 1 ? pedidas[^1] : null));
            // Initials of the first and second given names plus the surname, up to 10: given names
            // "Juan Carlos" and surname "Perez" give "JCPEREZ".
            if (ap is not null) armado = Left((Inicial(p1) + (p2 is null ? "" : Inicial(p2)) + ap).ToUpperInvariant(), 10);
        }
        var conDato = NombreCompletoDesde(armado ?? pedido, actual.Nombre);

        var preferido = LoginCorto(conDato);
        var alternativo = LoginCorto(NombreCompletoDesde(conDato, actual.Nombre));
        if (preferido == actual.Login) preferido = "";
        if (alternativo == actual.Login) alternativo = "";
        foreach (var que in new[] { preferido, alternativo })
        {
            if (que.Length == 0 || tomados.Contains(que)) continue;
            // El número que el operador puso a la par, o uno del mismo tipo: uno suelto perdido
            // dentro del nombre no quiere decir que sea un número de login.
            var numerico = que.Length > 0 && que.All(char.IsDigit);
            // This is numerico == (actual login non-empty and all digits): a
            // proposal counts as the same type only when both are all digits or both are not.
            var mismoTipo = numerico == (actual.Login.Length > 0 && actual.Login.All(char.IsDigit));
            // The alternative is left empty when the type differs from the current login or the
            // proposal is shorter than it; the preferred one always goes back.
            return (que, !mismoTipo || que.Length < actual.Login.Length ? "" : que);
        }
        // Reached only when both proposals are empty, equal to the current login, or taken, so at
        // least one login always comes back, even if it is taken or empty.
        var nuevo = PrimerLoginLibre(preferido, alternativo, tomados);
        return (nuevo, nuevo);
    }

    private static string PrimerLoginLibre(string preferido, string alternativo, HashSet<string> tomados)
    {
        if (alternativo.Length > 0 && !tomados.Contains(alternativo)) return alternativo;
        for (var numero = 2; numero <= 99; numero++)
        {
            var sufijo = numero.ToString(CultureInfo.InvariantCulture);
            // Same 10-character limit as in ReservarLoginAltaAsync; the suffix uses the invariant
            // culture so the digits do not depend on the server's locale.
            var probar = Left(preferido, Math.Max(1, 10 - sufijo.Length)) + sufijo;
            if (!tomados.Contains(probar)) return probar;
        }
        // If 2 to 99 are all taken, the preferred one comes back unchanged even though it is
        // taken.
        return preferido;
    }

    /// <summary>La primera letra de una palabra, o nada si está vacía.</summary>
    private static string Inicial(string palabra) =>
        string.IsNullOrWhiteSpace(palabra) ? "" : palabra.Trim()[..1];

    /// <summary>Lo que sigue a la primera palabra del texto (el nombre de pila puesto adelante);
    /// si no queda nada, el nombre que el usuario ya tenía.</summary>
    private static string NombreCompletoDesde(string texto, string guardado)
    {
        var partes = (texto ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return partes.Length > 1 ? partes[1] : (guardado ?? "").Trim();
    }

    /// <summary>Un nombre leído sin sus comas ("PEREZ, Juan" son dos palabras).</summary>
    private static class UsuarioSinComas
    {
        public static int ContarPalabras(string? texto) =>
            (texto ?? "").Replace(',', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static string LocalDeEmail(string email)
    {
        var arroba = email.IndexOf('@');
        // If the at sign is missing or first, the whole text goes to LoginCorto, which empties it
        // when it holds an at sign.
        return LoginCorto(arroba > 0 ? email[..arroba] : email);
    }

    private static string PrimerNombre(string nombre)
    {
        var palabras = (nombre ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return palabras.Length == 0 ? "usuario" : palabras[0];
    }

    private static string SinDiacriticos(string s)
    {
        // Decompose, drop the combining marks, recompose: "José" becomes "Jose".
        var descompuesto = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // Una etiqueta que se ve en un menú o en una pantalla: tiene su nombre, no es una línea suelta
    // (nada más barras o espacios).
    private static bool EtiquetaMenuUtil(string? raw)
    {
        var s = (raw ?? "").Trim();
        return s.Length > 0 && s.Any(c => c != '/' && !char.IsWhiteSpace(c));
    }

    private static string Left(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max]);

    /// <summary>Los códigos de las capacidades que se resuelven, para comparar sin caja.</summary>
    private static readonly HashSet<string> CapacidadesIA =
        RalbeTiaCapabilityCodes.Capacidades
            .Select(RalbeTiaCapabilityCodes.Resolver)
            .Where(c => c is not null)
            .Select(c => c!.Codigo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // Palabras vacías para buscar grupos por nombre: sin "la"/"el"/"de" el "de la administración"
    // y el "todos los de facturación" no encuentran grupo.
    private static readonly HashSet<string> TokensVacios = new(StringComparer.Ordinal)
    {
        "la", "el", "lo", "de", "del", "los", "las", "y", "a", "en", "un", "una",
        "al", "para", "con", "su", "sus", "que", "es", "se", "le", "les", "por",
    };

    /// <summary>
    /// Un candado por clave, para que dos altas a la vez no se pisen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CandadosAlta = new(StringComparer.Ordinal);

    /// <summary>La etiqueta, y si no hay, la descripción.</summary>
    internal static string EtiquetaODescripcion(string label, string descri) =>
        string.IsNullOrWhiteSpace(label) ? (descri ?? "").Trim() : label.Trim();

    /// <summary>Una fila del listado de usuarios, con sus grupos, cuántos comparten su mail y su actividad.</summary>
    internal static UsuarioListadoFilaDTO FilaDeListado(UsuariosModel u,
        Dictionary<short, List<string>> gruposDe, Dictionary<string, int> porMail,
        (int Generados, DateTime? Ultimo)? actividad) => new()
    {
        Numero = u.Numero,
        Login = (u.Login ?? "").Trim(),
        Nombre = (u.Nombre ?? "").Trim(),
        Email = (u.Email ?? "").Trim(),
        Bloqueado = u.Habili ?? false,
        EsRoot = u.Esroot ?? false,
        SinClave = string.IsNullOrWhiteSpace(u.Url),
        CompartenElMail = porMail.GetValueOrDefault(MailNorm(u.Email)),
        Grupos = gruposDe.GetValueOrDefault(u.Numero, []),
        ComprobantesGenerados = actividad?.Generados,
        UltimoComprobante = actividad?.Ultimo,
    };

    private sealed class PersonaHallada
    {
        public UsuariosModel? Interno { get; init; }
        public List<UsuariosModel> Internos { get; init; } = new();
        public List<IdentidadExterna> Externos { get; init; } = new();
        public List<UsuariosModel> Homonimos { get; init; } = new();
        public List<UsuariosModel> Duplicados { get; init; } = new();
        public string Como { get; init; } = "";
    }

    private sealed class IdentidadExterna
    {
        public short Permiso { get; init; }
        public string? LoginInterno { get; init; }
        public string? Mail { get; init; }
        public string Tipo { get; init; } = "";
        public string Etiqueta { get; init; } = "";
    }
}
