using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;
using QuataTia.DTOs.Mail;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Resuelve a quién le llega una corrida automática: cuentas (clientes o proveedores),
/// vendedores o usuarios, cada uno con sus mails válidos.
/// </summary>
public sealed class AutomatizacionAudiencias
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IFenriTecSender _mailSender;
    private readonly AutomatizacionConsultas _consultas;

    /// <summary>
    /// Como mucho, 5 mails por destinatario: si tiene más, van los primeros cinco.
    /// </summary>
    internal const int MaxMailsPorDestinatario = 5;

    public AutomatizacionAudiencias(ISabioDbContextFactory dbFactory,
                                    IFenriTecSender mailSender, AutomatizacionConsultas consultas)
    {
        _dbFactory = dbFactory;
        _mailSender = mailSender;
        _consultas = consultas;
    }

    /// <summary>
    /// Vendedores habilitados para el picker de Audiencia, ordenados por nombre.
    /// </summary>
    public async Task<List<AutomatizacionOpcionDTO>> VendedoresAsync(string alias)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        // The display name is built in memory after loading, and sorting happens there too with
        // the current culture, ignoring case.
        return (await db.Vendedores.AsNoTracking()
            .Where(v => v.Deshab != true && v.Numero > 0)
            .Select(v => new { v.Numero, v.Nombre })
            .ToListAsync())
            .Select(v => new AutomatizacionOpcionDTO
            {
                Numero = v.Numero,
                Nombre = string.IsNullOrWhiteSpace(v.Nombre) ? $"Vendedor {v.Numero}" : v.Nombre.Trim()
            })
            .OrderBy(v => v.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Devuelve los candidatos con sus mails válidos, los elegidos para la corrida y los que
    /// quedaron afuera con el motivo. Si hay una consulta, sólo quedan los destinatarios que trae.
    /// </summary>
    public async Task<AutomatizacionAudienciaResuelta> ResolverAsync(string alias,
        AutomatizacionConfigDTO config, CancellationToken ct)
    {
        // An unknown audience resolves to an empty list, which skips the query and returns no
        // candidates.
        var fichas = config.Audiencia switch
        {
            AutomatizacionAudiencia.Clientes or AutomatizacionAudiencia.Proveedores =>
                await CuentasAsync(alias, config, ct),
            AutomatizacionAudiencia.Vendedores => await VendedoresFichasAsync(alias, ct),
            AutomatizacionAudiencia.Usuarios => await UsuariosAsync(alias, ct),
            _ => new List<Ficha>()
        };

        // Si además hay una consulta, sólo determina a quiénes les llega; los mails salen
        // de la ficha igual. Si falla, no se resuelve a nadie.
        if (fichas.Count > 0 && !string.IsNullOrWhiteSpace(config.Consulta))
        {
            // Any query error yields an empty result carrying the message, so nobody is mailed
            // instead of mailing the unfiltered audience.
            var (filtradas, error) = await FiltrarConConsultaAsync(alias, config.Consulta, fichas, ct);
            if (error != null)
                return new AutomatizacionAudienciaResuelta(Array.Empty<AutomatizacionDestinatario>(),
                    Array.Empty<AutomatizacionDestinatario>(),
                    Array.Empty<AutomatizacionDestinatarioDTO>(), error);
            fichas = filtradas;
        }

        // Los excluidos a mano no figuran entre los que quedan afuera.
        var excluidos = (config.Excluidos ?? new List<int>()).ToHashSet();
        var candidatos = new List<AutomatizacionDestinatario>();
        var afuera = new List<AutomatizacionDestinatarioDTO>();
        // Sorting by id keeps the candidate and left-out lists in a stable order between runs.
        foreach (var f in fichas.OrderBy(f => f.Id))
        {
            // Invalid addresses are discarded before the cap, so the five kept are the first five
            // valid ones, not the first five written.
            var mails = CuboEnvioAgenda.Destinatarios(f.Mail).Validos
                .Where(CuboEnvioAgenda.EsMailValido).Take(MaxMailsPorDestinatario).ToList();
            // Sin un mail válido no hay a quién mandarle: queda afuera con el motivo.
            if (mails.Count > 0)
                candidatos.Add(new AutomatizacionDestinatario(config.Audiencia, f.Id, f.Codigo,
                    f.Nombre, mails, f.Saldo, f.Datos));
            else if (!excluidos.Contains(f.Id))
                afuera.Add(new AutomatizacionDestinatarioDTO
                {
                    Id = f.Id, Codigo = f.Codigo, Nombre = f.Nombre,
                    Mail = string.IsNullOrWhiteSpace(f.Mail) ? null : f.Mail.Trim(), Saldo = f.Saldo,
                    Motivo = string.IsNullOrWhiteSpace(f.Mail)
                        ? "No tiene mail cargado." : "El mail no es válido: " + f.Mail.Trim()
                });
        }

        candidatos = await SinSuprimidosAsync(candidatos, afuera, excluidos, ct);
        var elegidos = (config.Elegidos ?? new List<int>()).ToHashSet();
        // With an explicit pick list the left-out report is emptied, since only the chosen ids
        // matter then; manually excluded ids are dropped from the chosen set either way.
        return new AutomatizacionAudienciaResuelta(candidatos,
            candidatos.Where(d => (elegidos.Count == 0 || elegidos.Contains(d.Id))
                                  && !excluidos.Contains(d.Id)).ToList(),
            elegidos.Count == 0 ? afuera : new List<AutomatizacionDestinatarioDTO>(), null);
    }

    /// <summary>
    /// Saca los mails dados de baja. Si al destinatario le quedan otros, sigue con esos;
    /// si no le queda ninguno, queda afuera con el motivo de la baja, salvo que esté excluido.
    /// </summary>
    private async Task<List<AutomatizacionDestinatario>> SinSuprimidosAsync(
        List<AutomatizacionDestinatario> candidatos, List<AutomatizacionDestinatarioDTO> afuera,
        HashSet<int> excluidos, CancellationToken ct)
    {
        if (candidatos.Count == 0)
            return candidatos;
        // The suppression lookup is keyed case-insensitively and keeps the first entry per
        // address, so repeated or differently cased rows for one mail never throw on ToDictionary.
        var suprimidos = (await _mailSender.SuprimidosAsync(
                candidatos.SelectMany(c => c.Mails), ct))
            .GroupBy(s => s.Mail, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        if (suprimidos.Count == 0)
            return candidatos;
        var conservados = new List<AutomatizacionDestinatario>();
        foreach (var c in candidatos)
        {
            // A candidate left with no mails uses the suppression of its first mail as the reason;
            // every mail was suppressed, so that lookup always finds an entry.
            var validos = c.Mails.Where(m => !suprimidos.ContainsKey(m)).ToList();
            if (validos.Count == c.Mails.Count)
                conservados.Add(c);
            else if (validos.Count > 0)
                conservados.Add(c with { Mails = validos });
            else if (!excluidos.Contains(c.Id))
                afuera.Add(new AutomatizacionDestinatarioDTO
                {
                    Id = c.Id, Codigo = c.Codigo, Nombre = c.Nombre,
                    Mail = string.Join(", ", c.Mails), Saldo = c.Saldo,
                    Motivo = SabioAPI.Services.Mail.FenriTecSupresion.Texto(suprimidos[c.Mails[0]])
                });
        }
        return conservados;
    }

    /// <summary>
    /// Corre la consulta y se queda sólo con los destinatarios que trae. Los datos de cada
    /// fila se guardan por nombre de columna: después el mail arma las variables desde
    /// ahí, sin volver a tocar la base. Los que no vienen en la consulta no se tienen en cuenta.
    /// </summary>
    private async Task<(List<Ficha> Fichas, string? Error)> FiltrarConConsultaAsync(
        string alias, string consulta, List<Ficha> fichas, CancellationToken ct)
    {
        var r = await _consultas.EjecutarAsync(alias, consulta, ct);
        if (r.Error != null)
            return (new List<Ficha>(), "La consulta que elige a quién le llega falló: " + r.Error);
        // A truncated result is rejected instead of used partially, because a partial list would
        // silently leave recipients out.
        if (r.Recortada)
            return (new List<Ficha>(),
                $"La consulta que elige a quién le llega trae más de {20000:N0} filas: hay que acotarla.");
        var datos = new Dictionary<int, IReadOnlyDictionary<string, string>>();
        foreach (var fila in r.Filas)
        {
            // The first column must parse as an int id using invariant culture; one bad row aborts
            // the whole resolution rather than skipping that row.
            if (fila.Length == 0
                || !int.TryParse(Convert.ToString(fila[0], CultureInfo.InvariantCulture), out var id))
                return (new List<Ficha>(),
                    "La primera columna de la consulta que elige a quién le llega tiene que ser el número del destinatario (NUMINT de la cuenta, número del vendedor o del usuario).");
            // When the query returns an id more than once, only its first row supplies data; later
            // rows are ignored.
            if (!datos.ContainsKey(id))
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Column 0 is the id, so per-recipient data starts at index 1, and a row shorter
                // than the header only fills the columns it has.
                for (var i = 1; i < r.Columnas.Count && i < fila.Length; i++)
                    d[r.Columnas[i].Trim().ToLowerInvariant()] = AutomatizacionConsultas.Texto(fila[i]);
                datos[id] = d;
            }
        }
        // Recipients absent from the query are dropped without being reported as left out.
        return (fichas.Where(f => datos.ContainsKey(f.Id))
            .Select(f => f with { Datos = datos[f.Id] }).ToList(), null);
    }

    private async Task<List<Ficha>> CuentasAsync(string alias, AutomatizacionConfigDTO config, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var clientes = config.Audiencia == AutomatizacionAudiencia.Clientes;

        var q = db.Cuentas.AsNoTracking()
            .Where(c => c.Habili != true);
        // Customers are accounts whose type is a debtor type; suppliers are every other type,
        // including a type whose flag is null.
        q = clientes
            ? q.Where(c => db.Tipocuenta.Any(t => t.Numero == (int)c.Tipo && t.Esdeud == true))
            : q.Where(c => db.Tipocuenta.Any(t => t.Numero == (int)c.Tipo && t.Esdeud != true));
        // A salesperson filter of zero or less means all salespeople.
        if (config.Vendedor > 0)
            q = q.Where(c => (int)c.Vended == config.Vendedor);

        var cuentas = (await q.Select(c => new { c.Numint, c.Numero, c.Nombre, c.Mail }).ToListAsync(ct));
        // El saldo se usa para "sólo con saldo" y se muestra en el detalle.
        var saldos = (await SabioAPI.Services.Domain.SaldosCtaCte.Pendientes(db)
            .Join(q, s => s.Ctacte, c => c.Numint, (s, c) => new { s, c })
            .GroupBy(x => x.s.Ctacte, x => x.s)
            .Select(g => new { Ctacte = g.Key, Saldo = g.Sum(x => x.Saldo) })
            .ToListAsync(ct))
            .ToDictionary(s => s.Ctacte, s => clientes ? s.Saldo : -s.Saldo);

        return cuentas
            .Select(c => new Ficha(c.Numint, c.Numero ?? 0, c.Nombre?.Trim() ?? $"Cuenta {c.Numero}", c.Mail,
                saldos.TryGetValue(c.Numint, out var s) ? s : 0m))
            .Where(f => !config.SoloConSaldo || Math.Abs(f.Saldo ?? 0) >= SaldoCero)
            .ToList();
    }

    private const decimal SaldoCero = 0.01m;

    private async Task<List<Ficha>> VendedoresFichasAsync(string alias, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var vendedores = await db.Vendedores.AsNoTracking()
            .Where(v => v.Deshab != true && v.Numero > 0)
            .Select(v => new { v.Numero, v.Nombre, v.Mail })
            .ToListAsync(ct);
        // Salespeople and users have no separate code, so their number serves as both Id and
        // Codigo, and their balance is null.
        return vendedores.Select(v => new Ficha((int)v.Numero, (int)v.Numero,
            v.Nombre?.Trim() ?? $"Vendedor {v.Numero}", v.Mail, null)).ToList();
    }

    private async Task<List<Ficha>> UsuariosAsync(string alias, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var usuarios = await db.Usuarios.AsNoTracking()
            .Where(u => u.Habili != true && u.Numero > 0)
            .Select(u => new { u.Numero, u.Nombre, u.Email })
            .ToListAsync(ct);
        return usuarios.Select(u => new Ficha((int)u.Numero, (int)u.Numero,
            u.Nombre?.Trim() ?? $"Usuario {u.Numero}", u.Email, null)).ToList();
    }

    /// <param name="Datos">
    /// Las columnas de la consulta que eligió a quiénes les llega, por nombre en
    /// minúsculas. El mail arma las variables desde ahí.
    /// </param>
    private sealed record Ficha(int Id, int Codigo, string Nombre, string? Mail, decimal? Saldo,
        IReadOnlyDictionary<string, string>? Datos = null);
}
