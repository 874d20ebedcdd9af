using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// La cartera de contactos del CRM, sobre la tabla de cuentas del Sabio.
/// </summary>
/// <remarks>
/// Un contacto no es una cuenta aparte: es una fila de <c>cuentas</c> con el tipo de
/// <see cref="NombreTipoContacto"/> y usa esas columnas para lo que el CRM sabe de él:
/// <c>nombre</c>, <c>movil</c>, <c>telefo</c> y <c>mail</c>. Lo demás de la ficha de una
/// cuenta se deja como lo haya grabado quien la abra en Consulta. Agendarlo a una empresa
/// es armar el vínculo, y lo que le toca a él es la columna <c>cuenta</c> de
/// <c>crm_contactos</c>: la cuenta indefinida es la 9999.
/// </remarks>
public sealed class CrmContactosService(ISabioDbContextFactory dbFactory, ICRMTicketsService tickets) : ServiceErrorBase, ICrmContactosService
{
    // El tipo del que son los contactos.
    // Los tipos de cuenta no traen un id fijo entre un Sabio y otro: se buscan por el nombre
    // de cada uno, y acá eso es "Contacto".
    private const string NombreTipoContacto = "Contacto";

    // Un contacto suelto sin empresa precisa de una: la cuenta indefinida (9999).
    private const int EmpresaIndefinida = 9999;
    private const int Tope = 200;

    public async Task<List<CrmContactoDTO>> ListarAsync(string? alias, string? texto, CancellationToken ct = default)
    {
        // Each method opens and disposes its own context. The final read after a change always
        // uses a fresh one.
        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var tipo = await TipoContactoAsync(db, ct);
            // With no contact type in this database there can be no contacts, so the list is
            // empty.
            if (tipo == 0)
            {
                return [];
            }

            var q = from c in db.Cuentas.AsNoTracking() where c.Tipo == tipo select c;
            if (!string.IsNullOrWhiteSpace(texto))
            {
                // The name and mail are uppercased on both sides, so "ana" finds "Ana". The phones
                // are compared against the same uppercased text, which only matters if the search
                // holds letters.
                var t = texto.Trim().ToUpper();
                q = q.Where(c => c.Nombre.ToUpper().Contains(t)
                    || (c.Movil != null && c.Movil.Contains(t))
                    || (c.Telefo != null && c.Telefo.Contains(t))
                    || (c.Mail != null && c.Mail.ToUpper().Contains(t)));
            }

            // Results are sorted by name and cut to Tope (200) before companies are loaded, so
            // companies are fetched only for the rows returned.
            var filas = await q.OrderBy(c => c.Nombre).Take(Tope)
                .Select(c => new { c.Numint, c.Nombre, c.Movil, c.Telefo, c.Mail })
                .ToListAsync(ct);
            var empresas = await EmpresasAsync(db, filas.Select(f => f.Numint).ToList(), ct);

            return filas.Select(f => new CrmContactoDTO
            {
                Numint = f.Numint,
                Nombre = f.Nombre.Trim(),
                Telefono = Limpio(f.Movil) ?? Limpio(f.Telefo),
                Email = Limpio(f.Mail),
                Empresas = empresas.GetValueOrDefault(f.Numint) ?? [],
            }).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<CrmContactoDTO> CrearAsync(string? alias, CrmContactoGuardarDTO pedido, CancellationToken ct = default)
    {
        // The agent check runs before validation and before any database work. Listing has no such
        // check.
        await ExigirAgenteAsync();
        var (nombre, telefono, email) = Validar(pedido);

        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var tipo = await TipoContactoAsync(db, ct);
            // Only the mobile column of contact-type rows is checked for a duplicate; landlines
            // and other account types are not. When the contact type is missing (0), the check is
            // skipped entirely.
            if (telefono is not null && tipo != 0)
            {
                // This lookup uses its own context, which is disposed before the contact is
                // created further down.
                var otro = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Tipo == tipo && c.Movil == telefono)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync(ct);
                if (otro is not null)
                {
                    throw new InvalidOperationException($"Ya hay un contacto con ese teléfono: {otro.Trim()}.");
                }
            }
        }
        finally
        {
            await db.DisposeAsync();
        }

        // The tickets service gets only the name and the phone, so a mail needs a second write.
        // GrabarAsync then sets the name and mobile again to the same values and adds the mail.
        // Without a mail, that second write is skipped.
        var numint = await tickets.CrearContactoAsync(nombre, telefono);
        if (email is not null)
        {
            await GrabarAsync(alias, numint, nombre, telefono, email, ct);
        }

        return await LeerAsync(alias, numint, ct);
    }

    public async Task<CrmContactoDTO> GuardarAsync(string? alias, int contacto, CrmContactoGuardarDTO pedido, CancellationToken ct = default)
    {
        // Saving requires the same agent check as creating and unlinking.
        await ExigirAgenteAsync();
        var (nombre, telefono, email) = Validar(pedido);
        await GrabarAsync(alias, contacto, nombre, telefono, email, ct);
        return await LeerAsync(alias, contacto, ct);
    }

    public async Task<CrmContactoDTO> QuitarEmpresaAsync(string? alias, int contacto, int empresa, CancellationToken ct = default)
    {
        await ExigirAgenteAsync();
        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var vinculo = await db.Crm_Contactos.FirstOrDefaultAsync(c => c.Cuenta == empresa && c.Contacto == contacto, ct)
                ?? throw new KeyNotFoundException("El contacto no está agendado a esa empresa.");
            // A link that any ticket refers to is kept, so those tickets still point at an
            // existing contact–company pair.
            var conTickets = await db.Crm_Mov_Relaciones.AsNoTracking()
                .AnyAsync(m => m.Cuenta == empresa && m.Contacto == contacto, ct);
            if (conTickets)
            {
                throw new InvalidOperationException("Tiene tickets con esa empresa: no se puede quitar.");
            }

            db.Crm_Contactos.Remove(vinculo);
            // Remove is only staged until SaveChangesAsync, so this query still sees the link
            // being removed. That is why the company is excluded by hand here.
            var quedanotras = await db.Crm_Contactos
                .AnyAsync(c => c.Contacto == contacto && c.Cuenta != empresa, ct);
            if (!quedanotras)
            {
                // No pertenece a ninguna empresa ahora: pasa a la indefinida para seguir apareciendo.
                db.Crm_Contactos.Add(new Crm_ContactosModel { Cuenta = EmpresaIndefinida, Contacto = contacto, Rol = vinculo.Rol });
            }
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }

        return await LeerAsync(alias, contacto, ct);
    }

    /// <summary>
    /// Vuelve a armar un contacto desde la base de Sabio, para mostrarlo después de un cambio.
    /// </summary>
    private async Task<CrmContactoDTO> LeerAsync(string? alias, int contacto, CancellationToken ct)
    {
        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var c = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == contacto)
                .Select(c => new { c.Numint, c.Nombre, c.Movil, c.Telefo, c.Mail })
                .FirstOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException($"No existe el contacto {contacto}.");
            return new CrmContactoDTO
            {
                Numint = c.Numint,
                Nombre = c.Nombre.Trim(),
                Telefono = Limpio(c.Movil) ?? Limpio(c.Telefo),
                Email = Limpio(c.Mail),
                Empresas = (await EmpresasAsync(db, [contacto], ct)).GetValueOrDefault(contacto) ?? [],
            };
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Graba los datos del contacto sobre las columnas que el CRM ya usaba: el nombre, el
    /// teléfono y el mail. No toca el resto de la ficha.
    /// </summary>
    private async Task GrabarAsync(string? alias, int contacto, string nombre, string? telefono, string? email, CancellationToken ct)
    {
        var db = dbFactory.CreateDbContext(alias);
        try
        {
            var tipo = await TipoContactoAsync(db, ct);
            var fila = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == contacto, ct)
                ?? throw new KeyNotFoundException($"No existe el contacto {contacto}.");
            // Accounts of any other type are refused, so this form cannot rewrite a company's or
            // client's name.
            if (tipo == 0 || fila.Tipo != tipo)
            {
                throw new InvalidOperationException("Esa cuenta no es un contacto: se cambia desde su ficha.");
            }

            fila.Nombre = nombre;
            // Only the mobile is written, and the landline is left as it was. If the phone is
            // cleared, a later read falls back to the landline, so the contact can still show a
            // phone.
            fila.Movil = telefono;
            fila.Mail = email;
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Las empresas de cada contacto, con el rol de cada vínculo. La indefinida
    /// (9999) no juega: por ella pasa el que todavía no pertenece a ninguna empresa.
    /// </summary>
    private static async Task<Dictionary<int, List<CrmContactoEmpresaDTO>>> EmpresasAsync(SabioDbContext.SabioDbContext db, List<int> contactos, CancellationToken ct)
    {
        // The catch-all account is filtered both on the link column and through the joined
        // account. Either way it never appears among a contact's companies.
        var filas = await (from r in db.Crm_Contactos.AsNoTracking()
                           join cu in db.Cuentas.AsNoTracking() on r.Cuenta equals cu.Numint
                           join ro in db.Crm_Roles.AsNoTracking() on r.Rol equals ro.Numero into roles
                           from ro in roles.DefaultIfEmpty()
                           where contactos.Contains(r.Contacto) && r.Cuenta != EmpresaIndefinida && cu.Numint != EmpresaIndefinida
                           select new { r.Contacto, r.Cuenta, cu.Nombre, Rol = ro == null ? null : ro.Nombre })
            .OrderBy(f => f.Nombre)
            .ToListAsync(ct);
        // Contacts with no real company get no key here. Callers turn a missing key into an empty
        // list.
        return filas.GroupBy(f => f.Contacto)
            .ToDictionary(g => g.Key, g => g.Select(f => new CrmContactoEmpresaDTO
            {
                Cuenta = f.Cuenta,
                Nombre = f.Nombre.Trim(),
                Rol = Limpio(f.Rol),
            }).ToList());
    }

    /// <summary>
    /// El tipo de cuenta "Contacto", por su nombre. El id de cada uno no es el mismo entre un
    /// Sabio y otro, así que no viaja nunca: lo resuelve el servidor. Cero cuando el tipo no
    /// existe en esta base, y entonces no hay ningún contacto.
    /// </summary>
    private static async Task<short> TipoContactoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var tipos = await db.Tipocuenta.AsNoTracking()
            .Select(t => new { t.Numero, t.Nombre })
            .ToListAsync(ct);
        // All account types are loaded and matched in memory, ignoring case and surrounding
        // spaces. So " contacto " counts as a match, and the first match wins.
        var tipo = tipos.FirstOrDefault(t => string.Equals((t.Nombre ?? "").Trim(), NombreTipoContacto, StringComparison.OrdinalIgnoreCase));
        return tipo is null ? (short)0 : tipo.Numero;
    }

    /// <summary>
    /// Recorta los datos del pedido y avisa de lo que no cabe en las columnas. El nombre es
    /// obligatorio, y la cuenta de tipo contacto exige uno.
    /// </summary>
    private static (string Nombre, string? Telefono, string? Email) Validar(CrmContactoGuardarDTO pedido)
    {
        // The name is trimmed first, so a name of only spaces counts as missing.
        var nombre = Limpio(pedido.Nombre) ?? throw new InvalidOperationException("Escribí el nombre del contacto.");
        var telefono = Limpio(pedido.Telefono);
        var email = Limpio(pedido.Email);

        // Nombre, hasta 100. El resto, sobre su propia columna
        // (el teléfono hasta 40; el mail hasta 250). Si no, Postgres
        // tira un error de longitud de dato sin explicar qué falló.
        if (nombre.Length > 100)
        {
            throw new InvalidOperationException("El nombre va hasta 100 letras.");
        }
        // A null phone or mail gives a null length, and the comparison is false, so empty fields
        // pass.
        if (telefono?.Length > 40)
        {
            throw new InvalidOperationException("El teléfono va hasta 40 caracteres.");
        }
        if (email?.Length > 250)
        {
            throw new InvalidOperationException("El mail va hasta 250 caracteres.");
        }
        return (nombre, telefono, email);
    }

    private async Task ExigirAgenteAsync()
    {
        if (await tickets.ValidarAgenteActualAsync() is null)
        {
            throw new UnauthorizedAccessException("Para cambiar contactos tenés que ser agente del CRM.");
        }
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional columns get NULL rather than empty
    /// text.
    /// </summary>
    private static string? Limpio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
