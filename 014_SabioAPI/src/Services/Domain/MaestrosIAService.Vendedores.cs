using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lo que el supervisor consulta antes de las fases: el maestro de vendedores y el aviso de
/// los mails que se chocan en el login.
/// </summary>
public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    public async Task<(List<VendedorRadiografiaDTO> vendedores, string? mensaje)> GetVendedoresAsync(
        string alias, bool operadorSupervisor, CancellationToken ct)
    {
        // Supervisors skip the permission lookup. Without permission, the caller gets an empty
        // list and a message, and no database context is opened.
        if (!operadorSupervisor && !await _config.TienePermisoAsync(alias, PermisoVerVendedores))
            return ([], SinLectura(PermisoVerVendedores, "el maestro de vendedores"));

        // The context is opened for this alias's database and disposed when the method returns.
        await using var db = _db.CreateDbContext(alias);

        var vendedores = await db.Vendedores.AsNoTracking().OrderBy(v => v.Numero).ToListAsync(ct);

        var usuarios = await db.Usuarios.AsNoTracking()
            .Select(u => new { u.Numero, u.Login })
            .ToListAsync(ct);

        // Cuántas cuentas tiene cada vendedor en su cartera.
        var cartera = await db.Cuentas.AsNoTracking()
            .GroupBy(c => c.Vended)
            .Select(g => new { Vended = g.Key, Cuantas = g.Count() })
            .ToListAsync(ct);

        List<VendedorRadiografiaDTO> filas = vendedores
            .Select(Registro)
            .ToList();

        // On success the message is always null.
        return (filas, null);

        VendedorRadiografiaDTO Registro(VendedoresModel v)
        {
            // A status whose first non-blank character is '#', '~', 'x' or '*' marks the rep
            // inactive. A null status counts as active, because null never equals those marks.
            var motivo = MotivoSinPortal(v.Mail, v.Passwd, v.Deshab == true, true);
            return new VendedorRadiografiaDTO
            {
                NumInt = v.Numero,
                Numero = v.Numero,
                Nombre = (v.Nombre ?? "").Trim(),
                Mail = Vacio(v.Mail),
                Deshabilitado = v.Deshab == true,
                Cartera = cartera.FirstOrDefault(c => c.Vended == v.Numero)?.Cuantas ?? 0,
                Zona = Vacio(v.Zona),
                Categoria = Vacio(v.Catego),
                Tarea = Vacio(v.Tarea),
                Ingreso = v.Fecing,
                UsuarioInterno = Vacio(usuarios.FirstOrDefault(u => u.Numero == v.Usuari)?.Login),
                Formula1 = Vacio(v.Formu1),
                Formula2 = Vacio(v.Formu2),
                Factor = v.Factor ?? 0,
                PlantillaWeb = Vacio(usuarios.FirstOrDefault(u => u.Numero == v.Permiso)?.Login),
                MotivoSinPortal = motivo,
                EntraAlPortal = motivo == null,
                Activo = v.Estatus?.TrimStart().PadRight(1).Substring(0, 1) != "#"
                         && v.Estatus?.TrimStart().PadRight(1).Substring(0, 1) != "~"
                         && v.Estatus?.TrimStart().PadRight(1).Substring(0, 1) != "x"
                         && v.Estatus?.TrimStart().PadRight(1).Substring(0, 1) != "*"
            };
        }
    }

    /// <summary>
    /// El maestro de vendedores que leen las tools: el mismo de <see cref="GetVendedoresAsync"/>.
    /// </summary>
    public Task<(List<VendedorRadiografiaDTO> Vendedores, string? Error)> ListarVendedoresAsync(
        string alias, CancellationToken ct = default, bool operadorSupervisor = false)
        => GetVendedoresAsync(alias, operadorSupervisor, ct);

    /// <summary>
    /// Si dos cuentas tienen mails que empiezan igual, chocan en la pantalla de login por el
    /// prefijo. El mail chocado se calcula recorriendo todas las cuentas con mail del maestro
    /// y no solo las filas consultadas. Solo se revisan las filas que tienen mail.
    /// </summary>
    private static async Task AdvertirChoqueDeMailsAsync(
        SabioDbContext.SabioDbContext db, List<CuentaRadiografiaDTO> filas, CancellationToken ct)
    {
        var mails = filas
            .Where(f => !string.IsNullOrWhiteSpace(f.Mail))
            .Select(f => f.Mail)
            .ToList();

        // When no row has a mail, the master is not queried at all.
        if (mails.Count == 0)
            return;

        // All accounts with a mail are loaded once, so the case-insensitive prefix comparison runs
        // in memory for every row.
        var todas = await db.Cuentas.AsNoTracking()
            .Where(c => c.Mail != null && c.Mail != "")
            .Select(c => new { c.Numint, c.Nombre, c.Mail, c.Cuit })
            .ToListAsync(ct);

        foreach (var f in filas.Where(f => !string.IsNullOrWhiteSpace(f.Mail)))
        {
            var choques = todas
                .Where(o => o.Numint != f.NumInt && o.Mail != null
                            && (o.Mail.StartsWith(f.Mail!, StringComparison.OrdinalIgnoreCase)
                                || f.Mail!.StartsWith(o.Mail, StringComparison.OrdinalIgnoreCase)))
                .Select(o => $"#{o.Numint} {(o.Nombre ?? "").Trim()} ({o.Mail})")
                .Take(5)
                .ToList();

            if (choques.Count > 0)
            {
                f.Choques.AddRange(choques);
                f.Avisos.Add("El correo choca en el login del portal con: "
                             + string.Join("; ", choques)
                             + ". El login busca por prefijo, así que no entraría ninguna.");
            }

            // Aviso independiente del choque: otras cuentas con el mismo CUIT.
            if (!string.IsNullOrWhiteSpace(f.Cuit))
            {
                // Counts only the accounts loaded above, which are those with a mail. CUITs are
                // trimmed on both sides and compared ordinally, so letter case counts.
                int mismo = todas.Count(o => o.Numint != f.NumInt
                                             && string.Equals((o.Cuit ?? "").Trim(), f.Cuit.Trim(),
                                                 StringComparison.Ordinal));
                if (mismo > 0)
                    f.Avisos.Add($"Hay {mismo} cuenta(s) más con el mismo CUIT.");
            }
        }
    }
}
