using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioDbContext;

namespace SabioAPI.RalbeTia.ApiErp;

/// <summary>
/// Las pantallas ABM de la app (USECASE con Formul = frmABMobj y el nombre
/// de la tabla en Parame) descritas como entidades de la API.
/// </summary>
public sealed class AbmGenerico(ISabioDbContextFactory dbFactory, ISistemaConfigService sistema)
{
    private readonly ISabioDbContextFactory _dbFactory = dbFactory;
    private readonly ISistemaConfigService _sistema = sistema;

    public sealed record Pantalla(string Codigo, string Nombre, string Entidad);

    /// <summary>
    /// Busca la pantalla ABM que graba la entidad pedida y verifica que el usuario
    /// tenga permiso para usarla. Si no se puede, devuelve el motivo del rechazo.
    /// </summary>
    /// <param name="entidad">La tabla que pide el usuario.</param>
    /// <param name="prefijo">La operacion (ALTA, MODI o ELIM). Sin el, el permiso es el codigo de la pantalla.</param>
    /// <param name="casoDeUso">El USECASE exacto a usar.</param>
    public async Task<(Pantalla? Pantalla, string? Rechazo)> ResolverAsync(
        string alias, string entidad, string? prefijo, string? casoDeUso, CancellationToken ct)
    {
        // La tabla que tiene su pantalla propia no se cambia por el ABM generico:
        // se le dice al usuario desde donde se hace.
        if (ObjAlcanceAbm.PantallaPropia(entidad) is { } especialista)
            return (null, $"{entidad} no se cambia por el ABM genérico: se hace desde {especialista} (para usuarios y permisos, el especialista de usuarios).");

        await using var db = _dbFactory.CreateDbContext(alias);

        // Las pantallas ABM y las tablas que graba cada una.
        var candidatos = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null && u.Parame != null)
            .Select(u => new { u.Codigo, u.Descri, u.Label, u.Formul, u.Parame })
            .ToListAsync(ct);
        // Formul is compared trimmed and case-insensitively in memory, after the query. A given
        // use case narrows the list to that single code.
        var graban = candidatos
            .Where(u => string.Equals((u.Formul ?? "").Trim(), "frmABMobj", StringComparison.OrdinalIgnoreCase)
                     && (string.IsNullOrWhiteSpace(casoDeUso)
                         || string.Equals((u.Codigo ?? "").Trim(), casoDeUso.Trim(), StringComparison.OrdinalIgnoreCase)))
            .SelectMany(u => ObjAlcanceAbm.TablasQueGraba(u.Parame).Select(t =>
            {
                var codigo = (u.Codigo ?? "").Trim();
                // The name comes from Label, then Descri, then the code itself when both are
                // blank.
                var nombre = string.IsNullOrWhiteSpace(u.Label) ? u.Descri : u.Label;
                return new { Pantalla = new Pantalla(codigo, (nombre?.Trim() is { Length: > 0 } n) ? n : codigo, t), Parecido = Parecido(entidad, t) };
            }))
            .ToList();
        // Solo cuentan las pantallas mas parecidas a lo pedido.
        var mejor = graban.Count == 0 ? 0 : graban.Max(a => a.Parecido);
        // Zero covers both cases: there are no ABM screens at all, or none resembles the request.
        if (mejor == 0)
        {
            // With a use case given, the answer says what that screen writes instead of the
            // generic refusal.
            if (!string.IsNullOrWhiteSpace(casoDeUso))
            {
                var grabaOtras = graban.Count != 0
                    ? $"La pantalla {casoDeUso} graba {string.Join(", ", graban.Select(a => a.Pantalla.Entidad).Distinct())}, no {entidad}."
                    : $"{casoDeUso} no es una pantalla ABM: sacá `caso_de_uso` y te busco la de la tabla.";
                return (null, grabaOtras);
            }
            return (null, $"Ninguna pantalla ABM de la empresa administra {entidad}: no se puede cambiar por acá. Decile al usuario en qué pantalla se hace.");
        }
        // Ties at the best score stay together, so the next steps decide between them.
        var masParecidas = graban.Where(a => a.Parecido == mejor);
        var candidatos2 = masParecidas.Select(a => a.Pantalla).ToList();
        // Several screens that write the same table count as one name. That case goes on to the
        // permission check instead of asking the user.
        var nombres = candidatos2.Select(c => c.Entidad).Distinct().ToList();

        // Si las candidatas son entidades distintas, no se elige sola: se pide el nombre exacto.
        if (nombres.Count > 1)
            return (null, $"«{entidad}» puede ser {string.Join(" o ", candidatos2.DistinctBy(c => c.Entidad).Select(c => $"{c.Entidad} («{c.Nombre}»)"))}: usá el nombre exacto.");

        // Al supervisor no hace falta chequearle permisos.
        if (await _sistema.EsUsuarioSupervisorAsync(alias))
            return (candidatos2[0], null);

        // El permiso de cada pantalla: su codigo, o el derivado de la operacion pedida.
        var permiso = candidatos2.ToDictionary(a => a.Codigo, a => prefijo == null ? a.Codigo : ObjAbmPermisos.DerivarCodigo(prefijo, a.Codigo));
        // Empty codes are never sent, so a screen whose permission code is empty can never pass
        // this check.
        var tiene = await _sistema.CheckPermisosAsync(alias, permiso.Values.Where(p => p.Length > 0).Distinct());
        // Takes the first candidate, in list order, whose permission is granted. A code missing
        // from the result counts as not granted.
        if (candidatos2.FirstOrDefault(a => tiene.GetValueOrDefault(permiso[a.Codigo])) is { } pantalla)
            return (pantalla, null);

        // Any prefix other than the three operations is reported as "ver".
        var operacion = prefijo switch { "ALTA" => "dar de alta", "MODI" => "modificar", "ELIM" => "eliminar", _ => "ver" };
        return (null, $"El usuario no tiene permiso para {operacion} en {string.Join(" ni en ", candidatos2.Select(a => $"«{a.Nombre}» ({permiso[a.Codigo]})"))}: " +
                      "se lo da el administrador en Seguridad. Decíselo; no busques otro camino.");
    }

    /// <summary>
    /// Qué tan parecida es la tabla pedida a la tabla de la pantalla: 3 si es la misma,
    /// 2 si es su plural, 1 si una empieza con la otra (con al menos cuatro letras), 0 si no.
    /// </summary>
    private static int Parecido(string pedida, string tabla)
    {
        var p = ObjAlcanceAbm.Normalizar(pedida);
        var t = ObjAlcanceAbm.Normalizar(tabla);
        // An empty request never matches, not even a table whose name is also empty.
        if (p.Length == 0) return 0;
        if (p == t) return 3;
        // La misma palabra en plural no es otra pantalla.
        if ((p.EndsWith("ES", StringComparison.Ordinal) && p[..^2] == t) || (p.EndsWith('S') && p[..^1] == t)) return 2;
        var s = p.EndsWith('S') ? p[..^1] : p;
        // The minimum of four letters keeps short fragments from matching. For example, ARTIC
        // against ARTICULO scores 1, while ART scores 0.
        if (s.Length >= 4 && (t.StartsWith(s, StringComparison.Ordinal) || s.StartsWith(t, StringComparison.Ordinal))) return 1;
        return 0;
    }
}
