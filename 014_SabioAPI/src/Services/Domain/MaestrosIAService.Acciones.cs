/*
 * Builds draft proposals for master-data changes without writing them: new or edited accounts,
 * portal access for an existing account, and new or edited salespeople. Each Proponer method
 * checks the request and looks for a pending draft of the same type and destination key through
 * Pendiente. When it finds one, a Sumar helper carries over the fields the new request leaves
 * empty. The method then reads the current record to build warning and detail lines, stores one
 * item per session and alias through Guardar, and returns the text built by Confirmacion. Each
 * returned text ends by pointing to `aplicar_maestros` for recording once the user agrees.
 */
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using System.Globalization;
using System.Text;
using LiqAdmin = QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    private readonly IVersionesService _versiones;
    private readonly ISabioDbContextFactory _db;
    private readonly ISistemaConfigService _config;
    private readonly IMaestrosAdminService _admin;
    /// <summary>
    /// Draft store that Pendiente searches; its items are kept per session and alias.
    /// </summary>
    private readonly MaestrosIAPreviaStore _previa;
    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly PlanIAStore _planes;

    private const string PermisoVerClientes = "ABMCLIENTE";
    private const string PermisoVerCuentas = "ABMCUENTAS";
    private const string PermisoVerVendedores = "ABMVENDED";
    private const int TopeBusqueda = 25;
    /// <summary>
    /// Instruction texts aimed at the assistant that reads the replies, telling it when to call
    /// again with `numint` or `rol` and when to hand candidates back for `elegir`.
    /// </summary>
    private const string SiHayVarias = "Si el encargo ya dice cuál (el nro. interno, cliente o proveedor, la ficha abierta), es ésa: volvé a llamar con `numint` o con `rol`. Si no, devolvé estas candidatas para que Selrovik pregunte con `elegir`.";
    private const string SiEsParecida = "Si es claramente la que pidieron y sólo vas a leer, volvé a llamar con su `numint` y nombrala como figura. Para grabar sobre ella, devolvé la candidata para que Selrovik la confirme con `elegir`.";
    internal const string TipoLoteCuentas = "lote_cuentas";
    private const int FilasMostradas = 25;
    private const int TopeParecidos = 10;
    /// <summary>
    /// Appended as the last line of the closing text in each of the three Proponer methods.
    /// </summary>
    private const string ComoSeGrabaEnMaestros = "Para grabar, cuando el usuario diga que sí: `aplicar_maestros` (es la tarjeta de cuentas y vendedores, no la de usuarios).";

    /// <summary>
    /// Proposes a new account when NumInt is zero or negative, otherwise an edit of that account
    /// number; it only stores a draft item and returns the confirmation text.
    /// </summary>
    public async Task<string> ProponerCuentaAsync(
        string alias, MaestroWriteSesion sesion, CuentaGrabarRequestDTO dto,
        CancellationToken ct = default)
    {
        if (dto is null) return "No llegó la cuenta.";
        var esAlta = dto.NumInt <= 0;
        if (esAlta && string.IsNullOrWhiteSpace(dto.Nombre))
            return "Una cuenta nueva necesita nombre.";

        // Destination key used to find an earlier draft of the same account: for a new one,
        // "alta:" plus the trimmed, lowercased name, so " Ferretería Sur " becomes
        // "alta:ferretería sur"; for an edit, the number as text.
        var destino = esAlta ? $"alta:{dto.Nombre!.Trim().ToLowerInvariant()}" : dto.NumInt.ToString();
        var previa = Pendiente("cuenta", destino, sesion, alias);
        if (previa is not null)
        {
            // If the stored payload can't be unpacked the new request stands alone; otherwise
            // fields it leaves null are taken from the earlier draft.
            if (MaestrosIAPreviaStore.Desempaquetar<CuentaGrabarRequestDTO>(previa.PayloadJson) is { } anterior)
                SumarCuenta(dto, anterior);
        }
        // Cleaning runs after the merge, so an email carried over from the earlier draft is
        // cleaned too.
        var (mail, cambioCorreo) = CorreoSinTildes(dto.Mail);
        dto.Mail = mail;

        // Checked after the merge, so a type given in an earlier dictation of the same new account
        // is enough.
        if (esAlta && dto.Tipo is null or 0)
            return "Falta el tipo de cuenta. Miralo con `catalogo_cuentas`: en cada base se llaman distinto.";
        // The catalog is read only for a new account; for an edit it stays null, and the property
        // pattern below never matches null, so that check only applies to new accounts.
        LiqAdmin.CuentaCatalogoDTO? catalogo = esAlta
            ? await ObtenerAsync(alias, false, ct) : null;
        if (catalogo is { Tipos.Count: 0 })
            return "No pude leer el maestro de cuentas de esta base.";

        var avisos = new List<string>();
        var detalles = new List<string>();
        LiqAdmin.CuentaRadiografiaDTO? actual = null;
        string titulo;

        if (esAlta)
        {
            // The type must exist by number in this database; otherwise the reply lists every type
            // as "number name" and nothing is stored.
            var tipo = catalogo!.Tipos.FirstOrDefault(t => t.Numero == dto.Tipo);
            if (tipo is null)
            {
                return $"El tipo {dto.Tipo} no existe en esta base. Los que hay: " +
                    string.Join(", ", catalogo.Tipos.Select(t => $"{t.Numero} {t.Nombre}")) + ".";
            }
            titulo = dto.Nombre!.Trim();
            detalles.Add($"Tipo: {tipo.Nombre} (#{tipo.Numero}{(tipo.EsDeudor ? ", deudor" : "")})");
            // Sin molde la ficha sale con opciones que nadie cargó. Mejor decirlo.
            if (tipo.Cuantas == 0)
                avisos.Add($"No hay ninguna cuenta de tipo «{tipo.Nombre}» todavía: no tengo molde del que copiar las opciones obligatorias.");
            // Missing CUIT or salesperson only adds warnings; the new account is still proposed.
            if (string.IsNullOrWhiteSpace(dto.Cuit))
                avisos.Add("Sin CUIT. Se puede grabar, pero no va a poder facturarle con comprobante fiscal.");
            if (dto.Vendedor is null && catalogo.Vendedores.Count > 0)
                avisos.Add("Sin vendedor asignado: queda con el del molde.");
        }
        else
        {
            // Edit path: the current record is needed for the title, the type shown in the header
            // and the old email; the lookup's own error message is preferred when it gives one.
            var (ficha, error) = await FichaPorNumIntAsync(alias, dto.NumInt, ct);
            if (ficha is null) return error ?? $"No encontré la cuenta {dto.NumInt}.";
            actual = ficha;
            titulo = ficha.Nombre;
            detalles.Add($"Cuenta #{ficha.NumInt} ({ficha.Tipo})");
            // Warns only when the record already has vouchers and the request names a type number
            // different from the current one.
            if (ficha.Movimientos > 0 && dto.Tipo is { } tc && tc != ficha.TipoNumero)
                avisos.Add($"Tiene {ficha.Movimientos} comprobantes: cambiarle el tipo mueve de lugar su cuenta corriente.");
        }

        AgregarDetalle(detalles, "Nombre", dto.Nombre);
        AgregarDetalle(detalles, "Razón social", dto.Denominacion);
        AgregarDetalle(detalles, "CUIT", dto.Cuit);
        AgregarDetalle(detalles, "Correo", dto.Mail);
        if (cambioCorreo is not null) detalles.Add(cambioCorreo);
        // A Mail that is non-null but blank means "clear the email", because CorreoSinTildes
        // returns blank input unchanged; the old value is shown only when the record had one.
        if (dto.Mail is not null && string.IsNullOrWhiteSpace(dto.Mail) && !string.IsNullOrWhiteSpace(actual?.Mail))
            detalles.Add($"Correo: se borra (era «{actual!.Mail!.Trim()}»)");
        AgregarDetalle(detalles, "Domicilio", dto.Domicilio);
        AgregarDetalle(detalles, "Teléfono", dto.Telefono);
        // Formatted with two decimals in the current culture.
        if (dto.LimiteCuenta is { } limite)
            detalles.Add($"Límite de cuenta: {limite:N2}");
        if (dto.Inhabilitar is { } deshabilitada)
            detalles.Add(deshabilitada ? "Queda inhabilitada" : "Queda habilitada");
        if (dto.EsDePrueba) avisos.Add("Son datos de prueba inventados a pedido, no de un cliente real.");

        // Validates the email that will be in effect: the new one if given, else the stored one;
        // the second argument is true when no email was dictated.
        var mailConLetra = dto.Mail ?? actual?.Mail;
        var mailMalo = MailInvalido(mailConLetra, dto.Mail is null, true);
        if (mailMalo is { } problema) avisos.Add(problema.Item1);
        // The duplicate-email check runs only for a non-blank new email; for a new account NumInt
        // is zero or negative here.
        if (!string.IsNullOrWhiteSpace(dto.Mail))
            if (await ChoqueDeMailAsync(alias, dto.Mail, dto.NumInt, ct) is { } choqueCuenta)
                avisos.Add(choqueCuenta);

        // The item is stored even when there are warnings; they travel with it for the user to see
        // before applying.
        Guardar(sesion, alias, new MaestrosIAPreviaStore.Item
        {
            Tipo = "cuenta",
            Destino = destino,
            Accion = esAlta ? "alta" : "editar",
            Titulo = titulo,
            Resumen = esAlta ? "Cuenta nueva" : "Cambios en la ficha",
            Advertencias = avisos,
            Detalles = detalles,
            PayloadJson = MaestrosIAPreviaStore.Empaquetar(dto),
        });
        // The closing text joins the email question from MailInvalido, if any, with the recording
        // hint, skipping blanks; for edits the header adds number and current type.
        return Confirmacion(sesion, alias, esAlta ? "Cuenta nueva en el borrador" : "Cambio en el borrador",
            esAlta ? titulo
                : $"cuenta #{dto.NumInt} {titulo} ({actual!.Tipo})",
            avisos,
            string.Join('\n', new[] { mailMalo?.Item2, ComoSeGrabaEnMaestros }
                .Where(t => !string.IsNullOrWhiteSpace(t))),
            detalles);
    }

    /// <summary>
    /// First item not yet done whose type and destination match ignoring case, so once a draft is
    /// marked done the next proposal starts a fresh one.
    /// </summary>
    private MaestrosIAPreviaStore.Item? Pendiente(
        string tipo, string destino, MaestroWriteSesion sesion, string alias)
    {
        return _previa.Items(sesion, alias).FirstOrDefault(i =>
            !i.Hecho &&
            string.Equals(i.Tipo, tipo, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(i.Destino, destino, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fills only the fields the new request left null: an earlier draft with Nombre and Telefono
    /// plus a new request with only Mail gives all three. An explicit empty string in the new
    /// request is kept, and EsDePrueba is OR-ed, so once marked as test it stays test.
    /// </summary>
    private static void SumarCuenta(CuentaGrabarRequestDTO nuevo, CuentaGrabarRequestDTO anterior)
    {
        nuevo.Nombre ??= anterior.Nombre;
        nuevo.Denominacion ??= anterior.Denominacion;
        nuevo.Tipo ??= anterior.Tipo;
        nuevo.Cuit ??= anterior.Cuit;
        nuevo.RegimenIva ??= anterior.RegimenIva;
        nuevo.Vendedor ??= anterior.Vendedor;
        nuevo.Localidad ??= anterior.Localidad;
        nuevo.Domicilio ??= anterior.Domicilio;
        nuevo.Telefono ??= anterior.Telefono;
        nuevo.Mail ??= anterior.Mail;
        nuevo.Zona ??= anterior.Zona;
        nuevo.Categoria ??= anterior.Categoria;
        nuevo.LimiteCuenta ??= anterior.LimiteCuenta;
        nuevo.Obsolmedornes ??= anterior.Obsolmedornes;
        nuevo.Inhabilitar ??= anterior.Inhabilitar;
        nuevo.EsDePrueba |= anterior.EsDePrueba;
    }

    /// <summary>
    /// Same null-filling rule as SumarCuenta, applied to the salesperson fields.
    /// </summary>
    private static void SumarVendedor(VendedorGrabarRequestDTO nuevo, VendedorGrabarRequestDTO anterior)
    {
        nuevo.Nombre ??= anterior.Nombre;
        nuevo.Zona ??= anterior.Zona;
        nuevo.Categoria ??= anterior.Categoria;
        nuevo.Tarea ??= anterior.Tarea;
        nuevo.Productos ??= anterior.Productos;
        nuevo.Mail ??= anterior.Mail;
        nuevo.Ingreso ??= anterior.Ingreso;
        nuevo.UsuarioInterno ??= anterior.UsuarioInterno;
        nuevo.Deshabilitar ??= anterior.Deshabilitar;
        nuevo.EsDePrueba |= anterior.EsDePrueba;
    }

    /// <summary>
    /// Text fields use a blank check instead of null, so an empty mail, password or template in the
    /// new request never erases the earlier one, unlike SumarCuenta.
    /// </summary>
    private static void SumarAcceso(AccesoPortalRequestDTO nuevo, AccesoPortalRequestDTO anterior)
    {
        if (string.IsNullOrWhiteSpace(nuevo.Mail)) nuevo.Mail = anterior.Mail;
        if (string.IsNullOrWhiteSpace(nuevo.Clave)) nuevo.Clave = anterior.Clave;
        if (string.IsNullOrWhiteSpace(nuevo.PlantillaWeb)) nuevo.PlantillaWeb = anterior.PlantillaWeb;
        nuevo.Inhabilitar ??= anterior.Inhabilitar;
        nuevo.EsDePrueba |= anterior.EsDePrueba;
    }

    // Saca tildes y espacios y pasa a minúsculas; si eso cambió lo dictado, lo dice.
    private static (string? Mail, string? Cambio) CorreoSinTildes(string? mail)
    {
        // Null or blank input comes back as given with no notice, which the account path relies on
        // to mean deletion.
        if (string.IsNullOrWhiteSpace(mail)) return (mail, null);
        var limpio = new StringBuilder(mail.Length);
        foreach (var letra in mail.Normalize(NormalizationForm.FormD))
        {
            if (!char.IsWhiteSpace(letra) &&
                CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark)
                limpio.Append(char.ToLowerInvariant(letra));
        }
        // Recomposed to FormC so any remaining characters are back in their usual composed form.
        var resultado = limpio.ToString().Normalize(NormalizationForm.FormC);
        var dictado = mail.Trim();
        return string.Equals(resultado, dictado, StringComparison.OrdinalIgnoreCase)
            ? (resultado, null)
            : (resultado, $"Correo sin tildes ni espacios: lo dictado decía «{dictado}»");
    }

    /// <summary>
    /// Proposes portal access for an existing account; the draft uses the type "acceso_cuenta" and
    /// the key "acceso:" plus the number, so it never merges with edits to the account record
    /// itself.
    /// </summary>
    public async Task<string> ProponerAccesoCuentaAsync(
        string alias, MaestroWriteSesion sesion, AccesoPortalRequestDTO dto,
        CancellationToken ct = default)
    {
        // A positive account number is required and the account must exist; otherwise nothing is
        // stored.
        if (dto is null || dto.NumInt <= 0) return "Decime a qué cuenta. Buscala antes con `radiografia_cuenta`.";
        var (ficha, error) = await FichaPorNumIntAsync(alias, dto.NumInt, ct);
        if (ficha is null) return error ?? $"No encontré la cuenta {dto.NumInt}.";

        var destino = $"acceso:{dto.NumInt}";
        var previa = Pendiente("acceso_cuenta", destino, sesion, alias);
        if (previa is not null &&
            MaestrosIAPreviaStore.Desempaquetar<AccesoPortalRequestDTO>(previa.PayloadJson) is { } anterior)
        {
            SumarAcceso(dto, anterior);
        }
        // Tilde y espacios afuera, con aviso.
        var (limpio, cambioCorreo) = CorreoSinTildes(dto.Mail);
        dto.Mail = limpio;

        var avisos = new List<string>();
        var detalles = new List<string>
        {
            $"Cuenta #{ficha.NumInt} — {ficha.Nombre} ({ficha.Tipo})",
        };
        if (!ficha.EsDeudor)
            avisos.Add($"El tipo «{ficha.Tipo}» no es deudor: el portal no la va a dejar entrar aunque tenga clave.");

        // Effective login email: the cleaned new one, else the stored one; with neither, the
        // method refuses and stores nothing.
        var mail = string.IsNullOrWhiteSpace(dto.Mail) ? ficha.Mail : dto.Mail.Trim();
        if (string.IsNullOrWhiteSpace(mail))
            return "Esa cuenta no tiene correo y no me pasaste uno: sin correo no hay usuario con el que entrar.";
        detalles.Add($"Entra con: {mail}");
        if (cambioCorreo is not null) detalles.Add(cambioCorreo);

        // The second argument is true when the email comes from the record rather than from the
        // request.
        var mailMalo = MailInvalido(mail, string.IsNullOrWhiteSpace(dto.Mail), false);
        if (mailMalo is { } problema) avisos.Add(problema.Item1);

        // Without a new password, the warning appears only when the account can't enter now and
        // the stored reason contains "clave" (case-sensitive).
        if (!string.IsNullOrWhiteSpace(dto.Clave))
        {
            detalles.Add($"Clave nueva: {dto.Clave.Trim()}");
            detalles.Add("Va a poder entrar: el campo Activo queda en 01/01/2100, así no dice clave vencida.");
        }
        else if (!ficha.EntraAlPortal && (ficha.MotivoSinPortal?.Contains("clave") ?? false))
        {
            avisos.Add("No le estás poniendo clave y no tiene: va a seguir sin poder entrar.");
        }

        // The template named in the request wins; with none, a warning appears only if the record
        // has no template either.
        if (!string.IsNullOrWhiteSpace(dto.PlantillaWeb))
            detalles.Add($"Hereda permisos de: {dto.PlantillaWeb.Trim()}");
        else if (string.IsNullOrWhiteSpace(ficha.PlantillaWeb))
            avisos.Add("No hereda permisos de ningún usuario interno: va a entrar sin ver nada.");

        if (dto.Inhabilitar is { } deshabilitada)
            detalles.Add(deshabilitada ? "Queda inhabilitada" : "Queda habilitada");

        // Unlike the account path, the duplicate check always runs here, on the effective email.
        if (await ChoqueDeMailAsync(alias, mail, dto.NumInt, ct) is { } choqueCuenta)
            avisos.Add(choqueCuenta);
        if (dto.EsDePrueba) avisos.Add("Son datos de prueba inventados a pedido.");

        Guardar(sesion, alias, new MaestrosIAPreviaStore.Item
        {
            Tipo = "acceso_cuenta",
            Destino = destino,
            Accion = "editar",
            Titulo = $"{ficha.Nombre} — acceso al portal",
            Resumen = $"Entra con {mail}",
            Advertencias = avisos,
            Detalles = detalles,
            PayloadJson = MaestrosIAPreviaStore.Empaquetar(dto),
        });

        // Closing lines in order: the email question, the reminder to give login email and
        // password, then the recording hint.
        var cierre = new List<string>();
        if (mailMalo?.Item2 is { } pregunta) cierre.Add(pregunta);
        if (!string.IsNullOrWhiteSpace(dto.Clave))
            cierre.Add($"En tu respuesta decí con qué entra: correo {mail} y clave {dto.Clave.Trim()}.");
        cierre.Add(ComoSeGrabaEnMaestros);

        return Confirmacion(sesion, alias, "Acceso al portal en el borrador",
            $"cuenta #{ficha.NumInt} {ficha.Nombre} ({ficha.Tipo})",
            avisos,
            string.Join("\n", cierre),
            detalles);
    }

    /// <summary>
    /// Proposes a new salesperson when Numero is zero or negative, otherwise an edit, using the
    /// same key scheme and merge as accounts.
    /// </summary>
    public async Task<string> ProponerVendedorAsync(
        string alias, MaestroWriteSesion sesion, VendedorGrabarRequestDTO dto,
        CancellationToken ct = default)
    {
        if (dto is null) return "No llegó el vendedor.";
        var esAlta = dto.Numero <= 0;
        if (esAlta && string.IsNullOrWhiteSpace(dto.Nombre))
            return "Un vendedor nuevo necesita nombre.";

        var destino = esAlta ? $"alta:{dto.Nombre!.Trim().ToLowerInvariant()}" : dto.Numero.ToString();
        var previa = Pendiente("vendedor", destino, sesion, alias);
        if (previa is not null &&
            MaestrosIAPreviaStore.Desempaquetar<VendedorGrabarRequestDTO>(previa.PayloadJson) is { } anterior)
        {
            SumarVendedor(dto, anterior);
        }

        var avisos = new List<string>();
        var detalles = new List<string>();
        string titulo;

        if (esAlta)
        {
            titulo = dto.Nombre!.Trim();
            // The length is counted after trimming; a 45-character name gets a warning showing its
            // first 40 characters.
            if (titulo.Length > 40)
                avisos.Add($"El nombre entra en 40 caracteres: se graba «{titulo[..40]}».");
            // Which warning appears depends on whether an email was given, since portal login is
            // set in a second step after the record has a number.
            avisos.Add(string.IsNullOrWhiteSpace(dto.Mail)
                ? "Nace sin cartera, sin acceso al portal y sin fórmula de comisión: eso se pide aparte."
                : "Nace sin cartera y sin fórmula de comisión. " +
                  "La clave para entrar a la web se carga en un segundo paso, apenas se grabe el alta (hace falta su número).");
        }
        else
        {
            // Edit path looks the salesperson up by number as text; the third item of the result
            // is not used here.
            var (ficha, error, _) = await RadiografiaVendedorAsync(alias, dto.Numero.ToString(), ct);
            if (ficha is null) return error ?? $"No encontré el vendedor {dto.Numero}.";
            titulo = ficha.Nombre;
            detalles.Add($"Vendedor #{ficha.Numero} — cartera de {ficha.Cartera} cuenta(s)");
            // Only an explicit request to disable, with at least one assigned account, triggers
            // this warning.
            if (dto.Deshabilitar is true && ficha.Cartera > 0)
                avisos.Add($"Tiene {ficha.Cartera} cuentas asignadas: deshabilitarlo no las reasigna.");
            if (!string.IsNullOrWhiteSpace(ficha.Formula1))
                avisos.Add($"Tiene fórmula de comisión cargada; no la estoy tocando.");
        }

        AgregarDetalle(detalles, "Nombre", dto.Nombre);
        AgregarDetalle(detalles, "Zona", dto.Zona);
        AgregarDetalle(detalles, "Categoría", dto.Categoria);
        AgregarDetalle(detalles, "Tarea", dto.Tarea);
        AgregarDetalle(detalles, "Correo", dto.Mail);
        // The internal-user hint is resolved before storing; if the lookup returns a message, the
        // proposal stops there and stores nothing, otherwise the resolved user replaces the hint
        // in the payload.
        if (!string.IsNullOrWhiteSpace(dto.UsuarioInterno))
        {
            var (usuario, usuarioDetalle, usuarioMensaje) = await UsuarioPorPistaAsync(dto.UsuarioInterno, alias, ct);
            if (usuarioMensaje is not null) return usuarioMensaje;
            dto.UsuarioInterno = usuario;
            detalles.Add($"Usuario interno: {usuarioDetalle}");
        }
        if (dto.Deshabilitar is { } deshabilitado)
            detalles.Add(deshabilitado ? "Queda deshabilitado" : "Queda habilitado");
        if (dto.EsDePrueba) avisos.Add("Son datos de prueba inventados a pedido.");

        Guardar(sesion, alias, new MaestrosIAPreviaStore.Item
        {
            Tipo = "vendedor",
            Destino = esAlta ? $"alta:{titulo.ToLowerInvariant()}" : dto.Numero.ToString(),
            Accion = esAlta ? "alta" : "editar",
            Titulo = titulo,
            Resumen = esAlta ? "Vendedor nuevo" : "Cambios en la ficha",
            Advertencias = avisos,
            Detalles = detalles,
            PayloadJson = MaestrosIAPreviaStore.Empaquetar(dto),
        });
        // Detail lines go only into the stored item; Confirmacion receives null for them here.
        return Confirmacion(sesion, alias,
            esAlta ? "Vendedor nuevo en el borrador" : "Cambio en el borrador",
            titulo, avisos, ComoSeGrabaEnMaestros, null);
    }
}
