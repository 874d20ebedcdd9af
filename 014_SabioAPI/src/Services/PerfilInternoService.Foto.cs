namespace SabioAPI.Services;

using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using SkiaSharp;

/// <summary>
/// Foto del perfil interno: la de Microsoft cuando se puede cambiar,
/// la que elija el usuario, o ninguna.
/// </summary>
public sealed partial class PerfilInternoService
{
    /// <inheritdoc />
    public async Task<PerfilFotoDTO> FotoAsync(CancellationToken ct)
    {
        var dto = new PerfilFotoDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        await using var db = dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        var guardada = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigo)
            .Select(p => new { p.Memo1, p.Memo2, p.Texto1, p.Fecha1 })
            .FirstOrDefaultAsync(ct);

        // Si era de Microsoft se revisa cada tanto: el dueño cambia la foto cuando se le canta.
        var caducada = guardada?.Texto1 == "microsoft" &&
            (guardada.Fecha1 ?? DateTime.MinValue) < DateTime.Now - VidaFotoMicrosoft;
        // If the refresh finds no photo or it cannot be shrunk, the stored one is kept and nothing
        // is saved.
        if (caducada)
        {
            var fotoMicrosoft = await mail.FotoMicrosoftAsync(ct);
            if (fotoMicrosoft is not null)
            {
                var achicada = Achicar(fotoMicrosoft);
                if (achicada is not null)
                {
                    await GuardarAsync(alias, usuario, achicada, "microsoft");
                    return Foto(Convert.ToBase64String(achicada), "microsoft");
                }
            }
        }

        // Any existing row is answered as is, including "sin-foto" or "subida"; Foto returns no
        // image when Memo1 and Memo2 are empty.
        if (guardada is not null)
        {
            return Foto(guardada.Memo1 + guardada.Memo2, guardada.Texto1!);
        }

        // No tiene nada guardado: se mira Microsoft una vez y se guarda lo que haya, aunque no haya foto.
        var mails = await mail.CuentasAsync();
        // Unlike ObtenerAsync, this does not check mails.Success before reading Cuentas.
        var conectada = mails.Cuentas.Any(c => c.Conectada);

        if (!conectada)
        {
            return new PerfilFotoDTO { Success = true };
        }

        var fotoDeLaCuenta = await mail.FotoMicrosoftAsync(ct);
        var achicadaDeLaCuenta = fotoDeLaCuenta is null ? null : Achicar(fotoDeLaCuenta);

        // The row is saved even when there is no photo, with origin "sin-foto", so the next call
        // reads the row and skips Microsoft.
        await GuardarAsync(alias, usuario, achicadaDeLaCuenta, achicadaDeLaCuenta is null ? SinFoto : "microsoft");
        return Foto(achicadaDeLaCuenta is null ? null : Convert.ToBase64String(achicadaDeLaCuenta), "microsoft");
    }

    /// <inheritdoc />
    public async Task<PerfilFotoDTO> SubirFotoAsync(string base64, CancellationToken ct)
    {
        var dto = new PerfilFotoDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        byte[] bytes;
        try
        {
            var texto = base64?.Trim() ?? string.Empty;
            // A data URL prefix is removed at the first comma; plain base64 goes through
            // unchanged.
            if (texto.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // `data:image/jpeg;base64,` al principio y el resto es la foto.
                var coma = texto.IndexOf(',');
                if (coma > 0) texto = texto[(coma + 1)..];
            }

            bytes = Convert.FromBase64String(texto);
        }
        catch (FormatException)
        {
            return Fallar(dto, CreateParameterError("La imagen no llegó bien. Probá de nuevo."));
        }

        if (bytes.Length == 0)
        {
            return Fallar(dto, CreateParameterError("Elegí una imagen."));
        }

        // The 8 MB limit applies to the decoded bytes, not the base64 text, which is about a third
        // larger.
        if (bytes.Length > 8 * 1024 * 1024)
        {
            return Fallar(dto, CreateParameterError("La imagen pesa más de 8 MB."));
        }

        var jpeg = Achicar(bytes);
        if (jpeg is null)
        {
            return Fallar(dto, CreateParameterError("No se pudo leer la imagen. Probá con una JPG o PNG."));
        }

        await GuardarAsync(alias, usuario, jpeg, "subida");
        return Foto(Convert.ToBase64String(jpeg), "subida");
    }

    /// <inheritdoc />
    public async Task<PerfilFotoDTO> FotoDeMicrosoftAsync(CancellationToken ct)
    {
        var dto = new PerfilFotoDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        var mails = await mail.CuentasAsync();
        // Here a missing connection is an error, because the user asked for the Microsoft photo
        // directly.
        if (!mails.Cuentas.Any(c => c.Conectada))
        {
            return Fallar(dto, CreateParameterError("Conectá tu cuenta de Microsoft en la Agenda (solapa Mail) para traer su foto."));
        }

        var bytes = await mail.FotoMicrosoftAsync(ct);
        var jpeg = bytes is null ? null : Achicar(bytes);
        if (jpeg is null)
        {
            return Fallar(dto, CreateParameterError("Tu cuenta de Microsoft no tiene foto de perfil."));
        }

        await GuardarAsync(alias, usuario, jpeg, "microsoft");
        return Foto(Convert.ToBase64String(jpeg), "microsoft");
    }

    /// <inheritdoc />
    public async Task<PerfilFotoDTO> FotoFijaAsync(CancellationToken ct)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(new PerfilFotoDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        await using var db = dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        var guardada = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);

        // With no stored image there is nothing to pin, and the response is a success with no
        // photo.
        if (guardada is null || string.IsNullOrEmpty(guardada.Memo1))
        {
            return new PerfilFotoDTO { Success = true };
        }

        // Queda elegida: que no la vuelva a traer de Microsoft.
        guardada.Texto1 = "subida";
        guardada.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync(ct);
        return Foto(guardada.Memo1 + guardada.Memo2, "subida");
    }

    /// <inheritdoc />
    public async Task<MailFotosDTO> FotosDeMailsAsync(IReadOnlyCollection<string> direcciones, CancellationToken ct)
    {
        var dto = new MailFotosDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        // Direcciones limpias, sin repetir y con tope.
        var pedido = (direcciones ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().ToLowerInvariant())
            .Distinct()
            .Take(MaxFotosPorPedido)
            .ToHashSet();

        if (pedido.Count == 0)
        {
            dto.Success = true;
            return dto;
        }

        // Las direcciones de las cuentas conectadas del propio usuario llevan su foto de perfil,
        // la misma que se ve en la portada.
        var cuentas = await mail.CuentasAsync();
        // The user's own addresses get the current photo from FotoAsync, which can refresh it, not
        // a stored row read directly.
        var porUsuario = cuentas.Cuentas.Select(c => c.Direccion.ToLowerInvariant()).Where(pedido.Contains).ToList();
        if (porUsuario.Count > 0)
        {
            var propia = await FotoAsync(ct);
            if (propia.DataUrl is not null)
            {
                foreach (var d in porUsuario) dto.Fotos[d] = propia.DataUrl;
            }
        }

        // El correo de cada usuario del sistema sale de la CACHÉ, y de la BASE solo cuando ese dato
        // no está o venció.
        var porMail = await MailsUsuariosAsync(alias, ct);

        // Agrupadas por usuario: cada usuario se busca en la base una sola vez, por más mails que
        // tenga encima.
        var porCodigo = pedido
            .Where(d => !dto.Fotos.ContainsKey(d) && porMail.ContainsKey(d))
            .GroupBy(d => porMail[d])
            .ToDictionary(g => Codigo(g.Key), g => g.ToList());

        if (porCodigo.Count > 0)
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var codigos = porCodigo.Keys.ToList();
            // Users without a photo have no row, so their addresses stay out of the result.
            var filas = await db.Parametros.AsNoTracking()
                .Where(p => codigos.Contains(p.Codigo) && p.Memo1 != null && p.Memo1 != string.Empty)
                .Select(p => new { p.Codigo, p.Memo1, p.Memo2 })
                .ToListAsync(ct);

            foreach (var fila in filas)
            {
                var dataUrl = "data:image/jpeg;base64," + fila.Memo1 + fila.Memo2;
                foreach (var direccion in porCodigo[fila.Codigo])
                {
                    dto.Fotos[direccion] = dataUrl;
                }
            }
        }

        dto.Success = true;
        return dto;
    }

    /// <summary>
    /// Fotos de los usuarios activos y con nombre de la empresa, cada uno con SU foto. Va entera en
    /// una sola consulta de usuarios y otra de parámetros.
    /// </summary>
    public async Task<EquipoFotosDTO> FotosDelEquipoAsync(CancellationToken ct)
    {
        var dto = new EquipoFotosDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        // Antes, la propia: si es de Microsoft y venció, se renueva y el equipo ve la actual.
        await FotoAsync(ct);

        await using var db = dbFactory.CreateDbContext(alias);

        // Habili != true keeps users whose Habili is null or false; only users with a number and a
        // non-blank name are included.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Where(u => u.Habili != true && u.Numero > 0 && u.Nombre != null && u.Nombre != string.Empty)
            .Select(u => new { u.Numero, u.Nombre })
            .ToListAsync(ct);

        var codigos = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo.StartsWith("USFT") && p.Memo1 != null && p.Memo1 != string.Empty)
            .Select(p => new { p.Codigo, p.Memo1, p.Memo2 })
            .ToListAsync(ct);

        // No uno por usuario: el diccionario de toda la tabla de una vez, y a cada quien lo suyo
        // por su código.
        var porCodigo = codigos.ToDictionary(
            p => p.Codigo,
            p => "data:image/jpeg;base64," + p.Memo1 + p.Memo2,
            StringComparer.Ordinal);

        dto.Fotos = [.. usuarios
            .Where(u => porCodigo.ContainsKey(Codigo(u.Numero)))
            .Select(u => new EquipoFotoDTO
            {
                Usuario = u.Numero,
                Nombre = u.Nombre!.Trim(),
                DataUrl = porCodigo[Codigo(u.Numero)],
            })];

        dto.Success = true;
        return dto;
    }

    /// <summary>
    /// Los correos de todos los usuarios activos del sistema, por empresa: se guardan unos minutos
    /// en CACHÉ para no ir a la base en cada pedido.
    /// </summary>
    private async Task<Dictionary<string, int>> MailsUsuariosAsync(string alias, CancellationToken ct)
    {
        // The expiry uses UtcNow, while photo dates use local time. An entry is only replaced when
        // it has expired, never removed, so changes can take up to five minutes to show.
        if (MailsUsuarios.TryGetValue(alias, out var guardado) && guardado.Vence > DateTime.UtcNow)
        {
            return guardado.Mails;
        }

        await using var db = dbFactory.CreateDbContext(alias);
        var filas = await db.Usuarios.AsNoTracking()
            .Where(u => u.Habili != true && u.Numero > 0 && u.Email != null && u.Email != string.Empty)
            .Select(u => new { u.Numero, u.Email })
            .ToListAsync(ct);

        var mails = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in filas)
        {
            // If two users share an email, TryAdd keeps the first row returned and ignores the
            // others.
            mails.TryAdd(fila.Email!.Trim().ToLowerInvariant(), fila.Numero);
        }

        // Two requests at the same moment may both query the database; the last one to write wins,
        // and both results are equivalent.
        MailsUsuarios[alias] = (mails, DateTime.UtcNow + VidaMailsUsuarios);
        return mails;
    }

    /// <inheritdoc />
    public async Task<PerfilFotoDTO> QuitarFotoAsync(CancellationToken ct)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(new PerfilFotoDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        // Saves an empty row marked "sin-foto" instead of deleting it, so FotoAsync does not fetch
        // the Microsoft photo again.
        await GuardarAsync(alias, usuario, null, SinFoto);
        return new PerfilFotoDTO { Success = true };
    }
}
