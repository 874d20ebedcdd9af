using System.Globalization;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM.AgentesIA;

/// <summary>
/// Los agentes de IA del CRM: ver y cambiar los ajustes (la configuración de los agentes
/// + una fila en crm_agentes por agente).
///
/// Cambiar algo es de supervisores. Los ajustes se leen sin más.
///
/// Guardar también le da a cada agente de ventas el permiso del ERP para cotizar con el
/// comprobante definido en las reglas de ventas del CRM.
/// </summary>
public sealed class CrmAgentesIAService : ServiceErrorBase, ICrmAgentesIAService
{
    private const int MaxNombre = 40;
    private const int MaxTexto = 2000;
    private const int MaxAgentes = 10;

    private ISabioDbContextFactory _dbFactory;
    private ICrmAgentesIAConfig _config;
    private ISistemaConfigService _sistema;
    private SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig _iaEmpresas;
    private SabioAPI.Services.WhatsApp.ICrmCanales _canales;
    private SabioAPI.RalbeTia.Consumo.ConsumoIaMensual _consumo;
    private MercadoPagoConexiones _conexiones;

    public CrmAgentesIAService(
        ISabioDbContextFactory dbFactory, ICrmAgentesIAConfig config,
        ISistemaConfigService sistema, SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig iaEmpresas,
        SabioAPI.Services.WhatsApp.ICrmCanales canales, SabioAPI.RalbeTia.Consumo.ConsumoIaMensual consumo,
        MercadoPagoConexiones conexiones)
    {
        this._dbFactory = dbFactory;
        this._config = config;
        this._sistema = sistema;
        this._iaEmpresas = iaEmpresas;
        this._canales = canales;
        this._consumo = consumo;
        this._conexiones = conexiones;
    }

    public async Task<CrmAgentesIAAjustesDTO> AjustesAsync(string alias, CancellationToken ct = default)
    {
        var config = this._config.Leer(alias);
        await using var db = this._dbFactory.CreateDbContext(alias);

        // Las filas de crm_agentes que son de agentes de IA no cuentan como humanos.
        var deIA = config.Agentes.Select(a => a.AgenteCrm)
            .Concat(config.FilasCrm)
            .ToHashSet();
        // Los usuarios que ya atienden el CRM como personas no se ofrecen para un agente.
        var humanos = (await db.Crm_Agentes.AsNoTracking()
            .Select(a => new { a.Numero, a.Usuario })
            .ToListAsync(ct))
            .Where(a => !deIA.Contains(a.Numero))
            .Select(a => a.Usuario)
            .ToHashSet();
        // Active, non-supervisor users with a positive number; users already acting as human CRM
        // agents are removed below.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Where(u => (u.Habili == null || u.Habili == false) && u.Esroot != true && u.Numero > 0)
            .OrderBy(u => u.Login)
            .Select(u => new
            {
                u.Numero,
                u.Login,
                u.Nombre
            })
            .ToListAsync(ct);

        var ahora = DateTime.Today;
        return new CrmAgentesIAAjustesDTO
        {
            Config = config,
            Avisos = await AvisosAsync(alias, config, db, ct),
            PuedeEditar = await _sistema.EsUsuarioSupervisorAsync(alias),

            // Si la empresa tiene la IA habilitada.
            TieneIa = _iaEmpresas.TieneIa(alias),
            Usuarios = usuarios
                .Where(u => !humanos.Contains(u.Numero))
                .Select(u => new CrmCobrosOpcionDTO
                {
                    Clave = u.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = string.IsNullOrWhiteSpace(u.Nombre) ? u.Login.Trim() : $"{u.Login.Trim()} · {u.Nombre.Trim()}"
                })
                .ToList(),
            Canales = CanalesConectados(alias)
                .Select(c => new CrmCobrosOpcionDTO { Clave = c, Texto = NombreCanal(c) })
                .ToList(),

            // Las plantillas para crear agentes de IA.
            Plantillas = CrmAgentesIAPlantillas.Todas.ToList(),

            Herramientas = Herramientas.Select(h =>
                    new CrmCobrosOpcionDTO { Clave = h.Nombre, Texto = h.Texto, Detalle = h.Proposito })
                .ToList(),

            // Cuánto lleva gastado, para comparar con el tope.
            UsdMes = Math.Round(_consumo.PorFuncion(alias, new DateOnly(ahora.Year, ahora.Month, 1))
                .FirstOrDefault(f => f.Funcion == "agente").Usd, 2)
        };
    }

    public async Task<CrmAgentesIAAjustesDTO> GuardarAsync(string alias, CrmAgentesIAConfigDTO pedido, CancellationToken ct = default)
    {
        // Cambiar los agentes es de supervisores, no de un empleado del salón.
        if (!await _sistema.EsUsuarioSupervisorAsync(alias))
            throw new UnauthorizedAccessException("Sólo un supervisor puede cambiar los agentes del CRM.");
        if (pedido.Agentes.Count > MaxAgentes)
            throw new InvalidOperationException($"Van hasta {MaxAgentes} agentes.");
        // Sólo se pueden elegir canales con una cuenta conectada.
        var conectados = CanalesConectados(alias)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var config = _config.Leer(alias);
        var nueva = new CrmAgentesIAConfigDTO
        {
            // Los topes y los silencios de un negocio medio no se cargan con cualquier cosa.
            MaxRespuestasPorContactoDia = Math.Clamp(pedido.MaxRespuestasPorContactoDia, 1, 500),
            TopeUsdMes = Math.Max(0, Math.Round(pedido.TopeUsdMes, 2)),
            SilencioTrasPersonaHoras = Math.Clamp(pedido.SilencioTrasPersonaHoras, 0, 168)
        };
        // Snapshot of the crm_agentes rows that belonged to AI agents before this save; it grows
        // as new rows are created in the loop.
        var deIAAntes = config.Agentes.Select(a => a.AgenteCrm)
            .Concat(config.FilasCrm)
            .ToHashSet();
        await using var db = this._dbFactory.CreateDbContext(alias);
        // Loaded with tracking because the loop renames existing rows and adds new ones.
        var filas = await db.Crm_Agentes.ToListAsync(ct);

        foreach (var a in pedido.Agentes)
        {
            var nombre = Texto(a.Nombre, MaxNombre)
                ?? throw new InvalidOperationException("Cada agente necesita un nombre (con él firma).");
            if (!CrmAgenteIAPropositos.Todos.Contains(a.Proposito))
                throw new InvalidOperationException($"{nombre}: elegí para qué está (ventas, soporte o cobranzas).");

            var canales = a.Canales
                .Select(c => c.Trim().ToLowerInvariant())
                .Where(c => c.Length > 0)
                .Distinct()
                .ToList();
            // Channels are trimmed and lowercased before this check, and conectados ignores case
            // anyway; empty entries were dropped and do not fail.
            var fuera = canales.FirstOrDefault(c => !conectados.Contains(c));
            if (fuera != null)
                throw new InvalidOperationException($"{nombre}: el canal {NombreCanal(fuera)} no está conectado al CRM.");
            // El usuario existe, no es de la casa y no es de otro agente.
            var ok = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == a.Usuario)
                .Select(u => new { u.Numero, u.Habili, u.Esroot })
                .FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException($"{nombre}: elegí el usuario del ERP con el que trabaja.");
            // Habili true marks a user as disabled; null or false count as active, matching the
            // filter used when listing users.
            if (ok.Habili == true)
                throw new InvalidOperationException($"{nombre}: el usuario está dado de baja.");
            if (ok.Esroot == true)
                throw new InvalidOperationException($"{nombre}: el usuario no puede ser supervisor (elegí uno propio del agente).");
            // Compared against agents already accepted in this request, so the second agent asking
            // for the same user is the one rejected.
            if (nueva.Agentes.Any(x => x.Usuario == a.Usuario))
                throw new InvalidOperationException($"{nombre}: ese usuario ya es de otro agente.");

            // La fila de crm_agentes del agente: la suya, o una de IA con el mismo usuario.
            // Un usuario que ya atiende el CRM como persona no puede ser el agente.
            var fila = filas.FirstOrDefault(f => f.Numero == a.AgenteCrm && f.Usuario == a.Usuario && deIAAntes.Contains(f.Numero))
                ?? filas.FirstOrDefault(f => f.Usuario == a.Usuario && deIAAntes.Contains(f.Numero));
            if (fila is null)
            {
                // Only checked when no AI row matched: a row for this user that is not in
                // deIAAntes belongs to a human agent and must not be taken over.
                var ajeno = filas.FirstOrDefault(f => f.Usuario == a.Usuario && !deIAAntes.Contains(f.Numero));
                if (ajeno is not null)
                    throw new InvalidOperationException($"{nombre}: ese usuario ya es el agente «{ajeno.Nombre.Trim()}» del CRM; elegí uno propio del asistente.");
            }
            if (fila is null)
            {
                fila = new Crm_AgentesModel
                {
                    Numero = (filas.Count == 0 ? 0 : filas.Max(f => f.Numero)) + 1,
                    Usuario = a.Usuario,
                    Nombre = nombre
                };
                db.Crm_Agentes.Add(fila);
                filas.Add(fila);
                // Adding the new number to deIAAntes lets a later agent in the same request reuse
                // this row by user, and keeps it in FilasCrm below.
                deIAAntes.Add(fila.Numero);
            }

            fila.Nombre = nombre;
            nueva.Agentes.Add(new CrmAgenteIADTO
            {
                Clave = string.IsNullOrWhiteSpace(a.Clave) ? Guid.NewGuid().ToString("N")[..8] : a.Clave.Trim(),
                Nombre = nombre,
                Proposito = a.Proposito,
                Modo = CrmAgenteIAModos.Normalizar(a.Modo),
                Canales = canales,
                Usuario = a.Usuario,
                AgenteCrm = fila.Numero,
                AtiendeDesconocidos = a.AtiendeDesconocidos,
                Modelo = Texto(a.Modelo, 60) ?? string.Empty,
                Trato = Texto(a.Trato, MaxTexto),
                LoQueSabe = Texto(a.LoQueSabe, MaxTexto),
                Nunca = Texto(a.Nunca, MaxTexto),
                // Sólo nombres del catálogo y de ESTE propósito: ni lo que manda el navegador
                // ni la herramienta de otro agente pueden entrar acá.
                HerramientasApagadas = a.HerramientasApagadas
                    .Where(h => Herramientas.Any(x => x.Nombre == h && x.Proposito == a.Proposito))
                    .Distinct()
                    .ToList(),
                MontoMaximoLink = Math.Max(0, Math.Round(a.MontoMaximoLink, 2))
            });
        }

        // Un canal, un agente prendido.
        var colisionan = nueva.Agentes
            .Where(a => a.Modo != "apagado")
            .SelectMany(a => a.Canales.Select(c => (Canal: c, a.Nombre)))
            .GroupBy(x => x.Canal)
            .FirstOrDefault(g => g.Count() > 1);
        // A tuple group is a reference, so default here means null: no channel is shared by two
        // agents that are not switched off.
        if (colisionan != default)
            throw new InvalidOperationException($"{NombreCanal(colisionan.Key)} lo atienden {string.Join(" y ", colisionan.Select(x => x.Nombre))}: dejá uno solo prendido.");

        // Las filas de crm_agentes que son de agentes de IA y siguen existiendo.
        nueva.FilasCrm = deIAAntes.Where(n => filas.Any(f => f.Numero == n)).Order().ToList();
        // Saved before granting permissions so new crm_agentes rows exist first;
        // DarPermisoDeCotizarAsync saves again on the same context.
        await db.SaveChangesAsync(ct);

        // Le da a cada agente de ventas el permiso para cotizar.
        await DarPermisoDeCotizarAsync(db, nueva.Agentes, ct);

        // Los permisos cambiaron: que se vuelvan a leer.
        await _sistema.InvalidatePermisosCacheAsync(alias);
        // The configuration is written only after the database changes and the cache invalidation;
        // an exception earlier leaves the previous configuration in place.
        await _config.GuardarAsync(alias, nueva, ct);
        // Returns the settings read back from storage rather than the request, so the caller sees
        // the clamped and trimmed values.
        return await AjustesAsync(alias, ct);
    }

    /// <summary>
    /// Avisos de configuración: cosas que los agentes necesitan y que faltan, para que el
    /// supervisor las vea en los ajustes y no el cliente en la charla.
    /// </summary>
    private async Task<List<string>> AvisosAsync(
        string alias, CrmAgentesIAConfigDTO actual, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var avisos = new List<string>();
        // Agents switched off produce no warnings; with none active the list is empty.
        var nuevos = actual.Agentes.Where(a => a.Modo != "apagado").ToList();
        if (nuevos.Count == 0) return avisos;

        var hayVentas = nuevos.Any(a => a.Proposito == "ventas");
        var hayCobranzas = nuevos.Any(a => a.Proposito == "cobranzas");

        // Con qué comprobante cotiza el CRM: sin eso el agente de ventas no puede cotizar.
        if (hayVentas && string.IsNullOrWhiteSpace((await CrmVentasReglas.LeerAsync(db, ct)).ComprobanteCotizacion))
            avisos.Add("Todavía no está definido con qué comprobante cotiza el CRM (lo configura Sabio en los parámetros del CRM): sin eso el agente de ventas no puede buscar en el catálogo ni cotizar.");

        // Que el agente de ventas venda algo supone artículos con precio, en el artículo o en
        // alguna lista. Sin ellos el precio lo carga un humano.
        if (hayVentas
            && !await db.Articulos.AnyAsync(a =>
                ((int)a.Perfil == 1 || (int)a.Perfil == 4)
                && (a.Prelis > 0.01m || a.Cosrep > 0.01m),
                ct)
            && !await db.Precios_X_Listapre.AnyAsync(p => p.Precio > 0.01m, ct))
            avisos.Add("Los artículos no tienen precios cargados: el agente de ventas dice qué se trabaja, pero el precio y el presupuesto los da una persona.");

        // El link de pago se arma con la cuenta de Mercado Pago conectada para esta empresa.
        // Si no está conectada, cuando el agente pida un link no hay con qué armarlo.
        if (hayVentas || hayCobranzas)
        {
            // The repeated purpose check is redundant inside this block; the connection is only
            // looked up when the CRM charges through Mercado Pago.
            if (!await CrmParametros.CobraConMercadoPagoAsync(db, ct))
                avisos.Add("El CRM no cobra con Mercado Pago: cuando le pidan un link, el agente pasa la charla a una persona.");
            else if ((hayVentas || hayCobranzas) && await this._conexiones.LeerAsync(alias, ct) is null)
                avisos.Add("Mercado Pago no está conectado (Ajustes › Cobros): cuando le pidan un link, el agente pasa la charla a una persona.");
        }

        // Las reglas de cobro: el recibo para registrar el pago del saldo y la factura de la
        // venta cobrada.
        var reglasDeCobro = await _conexiones.LeerReglasAsync(alias, ct);
        if (hayCobranzas && string.IsNullOrWhiteSpace(reglasDeCobro.ComprobanteRecibo))
            avisos.Add("Falta elegir el recibo (Ajustes › Cobros): sin eso el pago del saldo no se puede registrar solo.");
        // The invoice only matters when the rules say the sale invoices itself.
        if (hayVentas && reglasDeCobro.FacturarSola && string.IsNullOrWhiteSpace(reglasDeCobro.ComprobanteFactura))
            avisos.Add("Falta elegir la factura (Ajustes › Cobros): sin eso la venta cobrada no se factura sola.");

        // Un agente sin canal no atiende nada.
        foreach (var nuevo in nuevos.Where(a => a.Canales.Count == 0))
            avisos.Add($"{nuevo.Nombre} no tiene canales: no va a atender nada hasta elegir al menos uno.");

        return avisos;
    }

    private IEnumerable<string> CanalesConectados(string alias)
    {
        var canal = this._canales.Obtener(alias);
        if (canal is null)
            yield break;
        if (!string.IsNullOrWhiteSpace(canal.CuentaWhatsApp))
            yield return "whatsapp";
        // Only networks with an account value count, keyed in lowercase and without duplicates, so
        // they compare with the saved channels.
        foreach (var red in canal.CuentasRedes.Where(r => !string.IsNullOrWhiteSpace(r.Value)).Select(r => r.Key.Trim().ToLowerInvariant()).Distinct())
            yield return red;
    }

    private static string NombreCanal(string canal)
        => canal switch
        {
            "whatsapp" => "WhatsApp",
            "instagram" => "Instagram",
            "facebook" => "Facebook",
            "telegram" => "Telegram",
            "tiktok" => "TikTok",
            _ => canal
        };

    /// <summary>
    /// Blank text gives null; otherwise the trimmed text, cut to the first tope characters, e.g. a
    /// 50-character name becomes 40.
    /// </summary>
    private static string? Texto(string? texto, int tope)
        => string.IsNullOrWhiteSpace(texto) ? null
            : texto.Trim().Length <= tope ? texto.Trim() : texto.Trim()[..tope];

    /// <summary>
    /// Le da a los usuarios de los agentes de ventas el permiso del ERP para cotizar con el
    /// comprobante de las reglas de ventas del CRM.
    /// </summary>
    internal static async Task DarPermisoDeCotizarAsync(SabioDbContext.SabioDbContext db, IEnumerable<CrmAgenteIADTO> agentes, CancellationToken ct)
    {
        var reglas = await CrmVentasReglas.LeerAsync(db, ct);
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteCotizacion))
            return; // sin comprobante definido no hay nada que cotizar, y los avisos lo dicen

        // El permiso para cotizar es «CNOCON-<comprobante>». Acá sólo se lo da si ya existe
        // en el ERP.
        var codigo = "CNOCON-" + reglas.ComprobanteCotizacion.Trim();
        // The permission is granted only if the ERP already defines it; nothing is created here.
        var existe = await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == codigo, ct);
        if (!existe)
            return; // crearlo desde acá sería regalar permisos

        // Each user is processed once even if several sales agents share it.
        foreach (var usuario in agentes.Where(a => a.Proposito == "ventas").Select(a => a.Usuario).Distinct())
        {
            // Queried one user at a time; an existing disabled grant is re-enabled instead of
            // duplicated.
            var perusu = await db.Perusuarios.FirstOrDefaultAsync(p => p.Usuari == usuario && p.Casous == codigo, ct);
            if (perusu is null)
                db.Perusuarios.Add(new PerusuariosModel { Casous = codigo, Usuari = usuario, Habili = true });
            else
                perusu.Habili = true;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The same tool name can appear under several purposes; filtering switched-off tools matches
    /// both name and purpose.
    /// </summary>
    public static readonly IReadOnlyList<(string Nombre, string Texto, string Proposito)> Herramientas =
    [
        // Ventas: catálogo, cotización y link de pago.
        ("buscar_catalogo", "Buscar artículos con su precio y si hay stock", "ventas"),
        ("cotizar", "Cotizar y mandarle el presupuesto", "ventas"),
        ("link_de_pago", "Mandar el link de pago de la venta", "ventas"),
        // Soporte sólo busca en el catálogo.
        ("buscar_catalogo", "Buscar artículos con su precio y si hay stock", "soporte"),
        // Cobranzas: el saldo vencido y el link para pagarlo.
        ("saldo_vencido", "Decirle su saldo vencido", "cobranzas"),
        ("link_de_saldo", "Mandar el link para pagar el saldo", "cobranzas"),
    ];
}
