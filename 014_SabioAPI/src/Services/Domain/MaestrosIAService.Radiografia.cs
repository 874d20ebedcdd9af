using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// El maestro de cuentas y el de vendedores, leídos y escritos como <b>golondrina</b>. La
/// dirección quedó tomada: <b>el registro pertenece al tenant</b>, ambos caminos —el humano y
/// el agente— parten del mismo alias y, si alguna vez el asunto crece, sale un grupo de tenants,
/// una tabla compartida a la que apuntan las bases. No se ecualiza por aquí ninguna de las dos
/// variantes de <c>minifun</c> —ni <c>'</c> ni <c>''</c>—: la conexión ES la base del cliente, y
/// togglear eso sería perder la que les viene andando.
///
/// Las dos leen por EF Core (encacha lo entendido y deja el resto): un alias
/// sin base sigue dando <c>SinTenant</c> y uno que no se entiende queda para <c>migracion</c>. A
/// diferencia del bloque anterior, estos maestros <b>también se escriben</b> —el titular ya está
/// hecho, se aplica con su endpoint al detalle—, y por ese lado no hay <c>EF</c> que valga: el DB
/// First no está cerrado (le faltan objetos a la base de demo —ver auditoría) y un <c>SaveChanges</c>
/// guarda todas las columnas, algunas que confunden con los calculadas en cascada del ERP. Así que
/// la escritura se queda en SQL crudo, parametrizado y con el esquema entendido columna por columna.
///
/// Lo que entre lo deja proponer <b>el agente</b> por el modelo —cuentas, con la jerarquía entera,
/// y vendedores— y lo aplica <b>el operador</b> con su endpoint, como todo lo demás.
/// </summary>
public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
{
    // ================================================================
    // CUENTAS
    // ================================================================

    public async Task<(List<CuentaRadiografiaDTO> Cuentas, string? Error)> BuscarCuentasAsync(
        string alias, string? pista, short? tipo, bool soloConPortal, int tope,
        CancellationToken ct = default, bool operadorSupervisor = false)
    {
        // Sin el permiso de lectura no se devuelve ningún dato de la cuenta (asumir no
        // confiar). El agente lo refleja frenando la herramienta antes de llegar acá, pero
        // esto no depende del agente.
        if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
        {
            // The permission check runs before any context is opened, so a caller without read
            // access never touches the tenant's database.
            return ([], SinLectura(PermisoVerClientes, "el maestro de cuentas"));
        }

        await using var db = _db.CreateDbContext(alias);

        var consulta = db.Cuentas.AsNoTracking().AsQueryable();

        // A null, zero or negative type means no filter by type.
        if (tipo is > 0)
        {
            consulta = consulta.Where(c => c.Tipo == tipo.Value);
        }

        var texto = (pista ?? string.Empty).Trim();
        if (texto.Length > 0)
        {
            // Un número solo va por el número interno o por el numerador. El resto se busca
            // dentro del nombre, de la denominación, del mail y del CUIT, que suelen ser los
            // datos por los que el operador recuerda las cuentas.
            if (int.TryParse(texto, out var numero))
            {
                // Plain digits can be an internal number, the ERP numerator or a piece of a CUIT,
                // so all three are tried. The CUIT match uses the raw text.
                consulta = consulta.Where(c =>
                    c.Numint == numero || c.Numero == numero ||
                    (c.Cuit != null && c.Cuit.Contains(texto)));
            }
            else
            {
                // Both sides are upper-cased so the Contains is case-insensitive and still
                // translates to SQL. The CUIT is compared without case change because it holds
                // digits.
                var mayus = texto.ToUpperInvariant();
                consulta = consulta.Where(c =>
                    (c.Nombre != null && c.Nombre.ToUpper().Contains(mayus)) ||
                    (c.Denomi != null && c.Denomi.ToUpper().Contains(mayus)) ||
                    (c.Mail != null && c.Mail.ToUpper().Contains(mayus)) ||
                    (c.Cuit != null && c.Cuit.Contains(texto)));
            }
        }

        if (soloConPortal)
        {
            // Requires both a mail and a password to be present and non-empty. This is a narrower
            // filter than the full reasons in MotivoSinPortal.
            consulta = consulta.Where(c => c.Mail != null && c.Mail != "" && c.Passwd != null && c.Passwd != "");
        }

        var cuentas = await FichasAsync(db, consulta, tope, ct);
        return (cuentas, null);
    }

    /// <summary>
    /// Radiografía de una cuenta: por número interno si viene (ese registro exacto), si no por la
    /// pista (número, nombre, denominación, mail o CUIT), acotada a deudores o acreedores si se
    /// pide. Si la pista matchea más de una, no se adivina: vuelven las candidatas para preguntar.
    /// </summary>
    public async Task<(CuentaRadiografiaDTO c, string selector, List<string> avisos)> RadiografiaCuentaAsync(
        string alias, string? pista, int? numInt = null, bool? deudor = null,
        CancellationToken ct = default, bool operadorSupervisor = false)
    {
        if (numInt is > 0)
        {
            var (cuenta, error) = await FichaPorNumIntAsync(alias, numInt.Value, ct, operadorSupervisor);
            return (cuenta, error, []);
        }

        var texto = (pista ?? string.Empty).Trim();
        if (texto.Length == 0)
        {
            return (null, "Decime a qué cuenta.", []);
        }

        var (cuentas, errorLectura) = await BuscarCuentasAsync(alias, texto, null, false, TopeParecidos + 1, ct, operadorSupervisor);
        if (errorLectura is not null)
        {
            return (null, errorLectura, []);
        }

        if (deudor.HasValue)
        {
            cuentas = cuentas.Where(c => c.EsDeudor == deudor.Value).ToList();
        }

        if (cuentas.Count == 0)
        {
            return (null, $"No encontré ninguna cuenta con «{pista}».", []);
        }

        return cuentas.Count > 1
            ? (null,
                $"Hay {cuentas.Count} cuentas que matchean «{pista}». Preguntá cuál.",
                cuentas.Take(TopeParecidos).Select(c => $"#{c.NumInt} {c.Nombre}").ToList())
            : (cuentas[0], null, []);
    }

    /// <summary>
    /// La cuenta puntual, por su número interno del ERP, igual por el alias del tenant.
    /// </summary>
    private async Task<(CuentaRadiografiaDTO? Cuenta, string? Error)> FichaPorNumIntAsync(
        string alias, int numInt, CancellationToken ct, bool operadorSupervisor = false)
    {
        // Mismo cerrojo que buscar_cuentas/radiografia (asumir no confiar): sin
        // ABMCLIENTE no se devuelve ningún dato de la cuenta.
        if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
        {
            return (null, SinLectura(PermisoVerClientes, "el maestro de cuentas"));
        }

        await using var db = _db.CreateDbContext(alias);

        var consulta = db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == numInt);

        // A cap of 1 is enough because Numint selects a single account. An empty result means the
        // number does not exist for this alias.
        var cuentas = await FichasAsync(db, consulta, 1, ct);
        return cuentas.Count == 0
            ? (null, $"No existe la cuenta con número interno {numInt}. Buscala con `radiografia_cuenta` " +
                     "o `buscar_cuentas` y usá el #número que devuelven.")
            : (cuentas[0], null);
    }

    /// <summary>
    /// Por qué una cuenta no entra al portal. Solo son válidas las deudoras, y a
    /// esas además les pide mail, clave y que no esté inhabilitada.
    /// </summary>
    private static string? MotivoSinPortal(string? mail, string? passwd, bool inhabilitada, bool esDeudor)
    {
        // The checks run in a fixed order and only the first failing reason is returned. Null
        // means the account passes all four.
        if (!esDeudor)
        {
            return "el tipo de cuenta no es deudor: el portal sólo deja entrar a esos";
        }
        if (inhabilitada)
        {
            return "está marcada como inhabilitada";
        }
        if (string.IsNullOrWhiteSpace(mail))
        {
            return "no tiene correo, que es el usuario con el que se entra";
        }
        if (string.IsNullOrWhiteSpace(passwd))
        {
            return "no tiene clave";
        }
        return null;
    }

    /// <summary>
    /// Marca en las fichas cuál es la cuenta con la que se entra a un portal en vivo —la que
    /// aparece como CtaWeb de un PortalBancario— y, cuando se toca una CtaWeb que es de otra
    /// cuenta, lo dice: mover ese mail a otra cuenta saca el portal a la que sí estaba andando.
    /// </summary>
    private static async Task MarcarChoquesAsync(
        SabioDbContext.SabioDbContext db, List<CuentaRadiografiaDTO> filas, CancellationToken ct)
    {
        var enPortales = await db.PortalesBancarios.AsNoTracking()
            .Where(p => p.CtaWeb != null && p.CtaWeb != "")
            .Select(p => new { p.CtaWeb, p.Numint, p.PbId })
            .ToListAsync(ct);

        // Several portals can share the same CtaWeb. Grouping first and keeping one per key stops
        // ToDictionary from throwing on a duplicate key. Keys are trimmed and upper-cased so
        // lookups ignore case.
        var quienTieneCuenta = enPortales
            .GroupBy(p => p.CtaWeb!.Trim().ToUpperInvariant())
            .Select(g => g.First())
            .ToDictionary(p => p.CtaWeb!.Trim().ToUpperInvariant());

        foreach (var fila in filas)
        {
            // La propia se marca por el número interno, no por el mail: con dos ramas abiertas de
            // una misma cuenta el mail aparece en las dos y el marcador tiene que caer en las dos.
            fila.SePuedeIngresarPortal = fila.EntraAlPortal && enPortales.Any(p => p.Numint == fila.NumInt);
            // The mail is upper-cased to match how the keys were built, so " Ana@x " style spacing
            // in CtaWeb still matches once trimmed there.
            if (fila.Mail is { Length: > 0 } mail && quienTieneCuenta.TryGetValue(mail.ToUpperInvariant(), out var duena))
            {
                fila.EnPortalTieneCuenta = $"El mail lo usa la cuenta #{duena.Numint} en el portal #{duena.PbId}: si lo movés, el portal de esa entra con la otra cuenta.";
            }
        }
    }

    // ================================================================
    // VENDEDORES
    // ================================================================

    /// <summary>
    /// El vendedor por número o por pista y, si son varios, pregunta.
    /// </summary>
    public async Task<(VendedorRadiografiaDTO? Vendedor, string? Error, List<string> Parecidos)>
        RadiografiaVendedorAsync(string alias, string? pista, CancellationToken ct = default, bool operadorSupervisor = false)
    {
        var (vendedores, errorLectura) = await ListarVendedoresAsync(alias, ct, operadorSupervisor);
        if (errorLectura is not null)
        {
            return (null, errorLectura, []);
        }

        var texto = (pista ?? string.Empty).Trim();
        if (texto.Length == 0)
        {
            return (null, "Decime a qué vendedor.", []);
        }

        // Anything that does not parse as a short goes to the text search. This includes numbers
        // above 32767, which are treated as text.
        if (!short.TryParse(texto, out var numero))
        {
            return BuscarVendedorPorPista(vendedores, texto);
        }

        var porNumero = vendedores.Where(v => v.Numero == numero).ToList();
        if (porNumero.Count == 0)
        {
            return (null, $"No encontré ningún vendedor con «{pista}».", []);
        }

        // A repeated number is not resolved by guessing. The caller gets the candidates, capped at
        // TopeParecidos, and is asked to choose.
        return porNumero.Count > 1
            ? (null,
                $"Hay {porNumero.Count} vendedores que matchean «{pista}». Preguntá cuál.",
                porNumero.Take(TopeParecidos).Select(v => $"#{v.Numero} {v.Nombre}").ToList())
            : (porNumero[0], null, []);
    }

    /// <summary>
    /// Las opciones de un maestro chico: número y nombre, sin las que no tienen nombre,
    /// ordenadas por número.
    /// </summary>
    private static async Task<List<MaestroOpcionDTO>> OpcionesAsync<T>(
        IQueryable<T> consulta, Func<T, short> numero, Func<T, string?> nombre, CancellationToken ct)
        where T : class
    {
        var filas = await consulta.ToListAsync(ct);
        // Rows are materialized first because the number and name selectors are delegates, not
        // expressions. Names are trimmed, and blank names are dropped before sorting.
        return filas
            .Select(f => new MaestroOpcionDTO(numero(f), (nombre(f) ?? "").Trim()))
            .Where(o => o.Nombre.Length > 0)
            .OrderBy(o => o.Numero)
            .ToList();
    }

    /// <summary>
    /// Whitespace-only text becomes null, and anything else is returned trimmed.
    /// </summary>
    private static string? Vacio(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    // ================================================================
    // ESCRITURA por CHAT
    // ================================================================

    /// <summary>
    /// Arma la tarjeta a partir de lo que el agente dejó PENDIENTE en la sesión: los
    /// renglones quedan EN la sesión —no se limpian al aplicar— porque el ciclo del chat
    /// apila segundos renglones después de que el operador ya está mirando la tarjeta.
    /// Lo que ya está HECHO sale tildado y los vencidos sin resultado quedan marcados
    /// para que un "aplicarlos" los reintente sin repetir los que sí entraron.
    /// </summary>
    public MaestroPreviaPropuestaDTO? PublicarDraft(MaestroWriteSesion sesion, string aliasDatos, string aliasClaims)
    {
        // With no pending rows, nothing is saved and no card is returned.
        if (_previa.Items(sesion, aliasDatos).Count == 0)
        {
            return null;
        }
        // Si cambió el alias del borrador se anota, igual que los títulos.
        _previa.AnotarAlias(sesion, aliasDatos, aliasClaims);

        // The id is settled before building the view, so the stored proposal and the card it
        // returns share the same id.
        var id = _previa.AsegurarPropuestaId(sesion, aliasDatos, null);
        var propuesta = Vista(sesion, aliasDatos, id);
        // The proposal is stored under the claims alias and the user, which are the same keys
        // ObtenerDraft and UltimoDraft read with.
        _propuestas.Guardar(aliasClaims, sesion.Usuario, "maestros", propuesta, id);
        return propuesta;
    }

    /// <summary>
    /// La tarjeta de una propuesta guardada —el endpoint de aplicar la re-lee de acá y no
    /// confía en una lista que andaba por el browser (asumir no confiar)—.
    /// </summary>
    public MaestroPreviaPropuestaDTO? ObtenerDraft(string aliasClaims, string usuario, string id)
        => _propuestas.Recuperar<MaestroPreviaPropuestaDTO>(aliasClaims, usuario, "maestros", id);

    public MaestroPreviaPropuestaDTO? UltimoDraft(string aliasClaims, string usuario)
    {
        var ultima = _propuestas.UltimaId(aliasClaims, usuario, "maestros");
        // Without a recorded last id, there is no card to return.
        return string.IsNullOrWhiteSpace(ultima) ? null : ObtenerDraft(aliasClaims, usuario, ultima!);
    }

    /// <summary>
    /// Reconstruye los renglones de la tarjeta y los deja como borrador vigente, para que
    /// un "aplicarlos" después sirva. Una tarjeta ya aplicada no se retoma.
    /// </summary>
    public string? RetomarDraft(string aliasClaims, string usuario, string id)
    {
        var tarjeta = ObtenerDraft(aliasClaims, usuario, id);
        if (tarjeta is null || tarjeta.Aplicado)
        {
            return null;
        }

        // Older cards without a data alias fall back to the claims alias.
        var aliasDatos = string.IsNullOrWhiteSpace(tarjeta.AliasDatos) ? aliasClaims : tarjeta.AliasDatos;
        return PonerVigente(new MaestroWriteSesion(id, "retomar", usuario), aliasDatos, aliasClaims, tarjeta);
    }

    /// <summary>
    /// De la sesión del chat a la tarjeta que muestra la notificación y se lista como propuesta
    /// pendiente.
    /// </summary>
    private MaestroPreviaPropuestaDTO Vista(MaestroWriteSesion sesion, string aliasDatos, string id)
    {
        var sesionPrevia = _previa.CargarSesion(sesion, aliasDatos);
        return new MaestroPreviaPropuestaDTO
        {
            Id = id,
            Operador = sesion.Usuario,
            AliasDatos = string.IsNullOrWhiteSpace(sesionPrevia.AliasDatos) ? aliasDatos : sesionPrevia.AliasDatos,
            Aplicado = sesionPrevia.Aplicado,
            Revision = sesionPrevia.Revision,
            Items = sesionPrevia.Items.Select(i => new MaestroPreviaItemVistaDTO
            {
                Tipo = i.Tipo,
                Destino = i.Destino,
                Accion = i.Accion,
                Titulo = i.Titulo,
                Resumen = i.Resumen,
                Advertencias = i.Advertencias.ToList(),
                Detalles = i.Detalles.ToList(),
                Hecho = i.Hecho,
                Error = i.Error,
                PayloadJson = i.PayloadJson
            }).ToList()
        };
    }

    /// <summary>
    /// Deja los renglones de la tarjeta como borrador VIGENTE de esta sesión —los de la sesión
    /// mandan en "aplicarlos"—. Un turno repetido de la misma tarjeta no toca nada, y un
    /// borrador de otra tarjeta con renglones sin grabar no se pisa. Los renglones conservan
    /// su marca de hechos, así el aplicar nunca dobla un alta.
    /// </summary>
    private string? PonerVigente(MaestroWriteSesion sesion, string aliasDatos, string aliasClaims,
        MaestroPreviaPropuestaDTO tarjeta)
    {
        var actual = _previa.CargarSesion(sesion, aliasDatos);

        // An ordinal comparison of ids detects a repeat of the same card. In that case the session
        // rows, along with any done marks gathered since, are left untouched.
        if (actual.Items.Count > 0 && string.Equals(actual.PropuestaId, tarjeta.Id, StringComparison.Ordinal))
        {
            // Repetición de esta misma tarjeta: borrador intacto, nada que reponer.
            return null;
        }

        // Un borrador de otra tarjeta con cambios sin grabar no se pisa: se guía a resolverlo.
        if (actual.Items.Any(i => !i.Hecho))
        {
            return "Hay otro borrador de cuentas y vendedores con cambios sin grabar, armado en otro chat. " +
                   "Grabalo o sacale los renglones antes de retomar este.";
        }

        var nuevo = new MaestrosIAPreviaStore.Sesion
        {
            PropuestaId = tarjeta.Id,
            AliasClaims = aliasClaims,
            AliasDatos = aliasDatos,
            // La revisión del propose original, para que el "aplicar" del HTTP no la
            // rechace como vencida cuando es la misma mesa de siempre.
            Revision = tarjeta.Revision,
            Aplicado = tarjeta.Aplicado
        };
        // Rows without a payload are skipped because they carry nothing that could be applied
        // again.
        foreach (var vista in tarjeta.Items.Where(v => !string.IsNullOrWhiteSpace(v.PayloadJson)))
        {
            nuevo.Items.Add(new MaestrosIAPreviaStore.Item
            {
                Tipo = vista.Tipo,
                Destino = vista.Destino,
                Accion = vista.Accion,
                Titulo = vista.Titulo,
                Resumen = vista.Resumen,
                Advertencias = vista.Advertencias.ToList(),
                Detalles = vista.Detalles.ToList(),
                Hecho = vista.Hecho,
                Error = vista.Error,
                TurnId = "rehidratado",
                Huella = vista.PayloadJson,
                PayloadJson = vista.PayloadJson
            });
        }

        // The new session replaces the previous one under this session key and data alias.
        _previa.GuardarSesion(sesion, aliasDatos, nuevo);
        return null;
    }
}
