/*
 * Turns cash-box (caja) requests into proposed items kept in a per-session draft, and moves that
 * draft to and from a stored proposal card. Listing and proposing both check read permission first
 * through SinLecturaAsync and then load the current boxes from the box admin service.
 * ProponerCajaAsync sends each request by action to the alta, editar or baja builder, and each
 * builder validates, packs a CajaSaveDTO into an item, upserts it into the draft store and ends in
 * Publicar. PonerVigente loads a stored card into the draft, ArmarVista turns draft items back
 * into view DTOs, and RepublicarTarjeta saves that view under the draft's proposal id in the
 * "comprobantes" proposal store.
 */
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Fachada del agente de comprobantes: arma propuestas (guardarlas en la «mesa») y aplica las ya aprobadas.
/// Es transversal: no está ligada a ningún manual; ayuda a operar también a quien usa el sistema por API directa.
/// </summary>
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>
    /// Carga en el borrador la tarjeta indicada y devuelve <c>null</c>. Si el borrador ya es de esa tarjeta
    /// no lo toca; si tiene cambios sin grabar de otra, devuelve el aviso sin tocarlo.
    /// </summary>
    private string PonerVigente(ComprobanteWriteSesion sesion, string alias, string aliasClaims, ComprobantePreviaPropuestaDTO tarjeta)
    {
        // The draft is keyed by session and data alias; the card id is matched against the draft's
        // PropuestaId.
        ComprobantesIAPreviaStore.Sesion borrador = _previa.CargarSesion(sesion, alias);
        // A non-empty draft that already belongs to this card is left as it is, so its in-memory
        // state is kept; an empty draft with the same id is rebuilt from the card.
        if (borrador.Items.Count > 0
            && string.Equals(borrador.PropuestaId, tarjeta.Id, StringComparison.Ordinal))
        {
            return null;
        }

        // Reaching this point means the draft is empty or belongs to another card, so any item not
        // marked Hecho is unsaved work; a non-null return tells the caller the load was refused.
        if (borrador.Items.Any(i => !i.Hecho))
        {
            return "Hay otro borrador de comprobantes con cambios sin grabar, armado en otro chat. Grabalo o sacale los renglones antes de retomar este.";
        }

        // Replaces the whole draft with the card's data. Items without a payload are dropped, and
        // the view state "aplicado" maps back to Hecho, which mirrors ArmarVista; an item that
        // showed "error" keeps its ErrorItem, so ArmarVista shows it as "error" again.
        _previa.GuardarSesion(sesion, alias, new ComprobantesIAPreviaStore.Sesion
        {
            PropuestaId = tarjeta.Id,
            AliasClaims = aliasClaims,
            AliasDatos = alias,
            Revision = tarjeta.Revision,
            Aplicado = tarjeta.Aplicado,
            Items = tarjeta.Items
                .Where(vista => !string.IsNullOrWhiteSpace(vista.PayloadJson))
                .Select(vista => new ComprobantesIAPreviaStore.Item
                {
                    Tipo = vista.Tipo,
                    Destino = vista.Destino,
                    Accion = vista.Accion,
                    TurnId = "rehidratado",
                    Huella = vista.PayloadJson!,
                    Titulo = vista.Titulo,
                    Resumen = vista.Resumen,
                    Advertencias = new List<string>(vista.Advertencias),
                    Detalles = new List<string>(vista.Detalles),
                    PayloadJson = vista.PayloadJson!,
                    Hecho = vista.Estado == "aplicado",
                    Error = vista.ErrorItem
                }).ToList()
        });
        return null;
    }

    /// <summary>
    /// Reads the proposal stored under kind "comprobantes" for this claims alias, user and id.
    /// </summary>
    public ComprobantePreviaPropuestaDTO ObtenerDraft(string aliasClaims, string usuario, string id)
        => _propuestas.Recuperar<ComprobantePreviaPropuestaDTO>(aliasClaims, usuario, "comprobantes", id);

    public ComprobantePreviaPropuestaDTO UltimoDraft(string aliasClaims, string usuario)
    {
        // A blank or missing last id gives null instead of a lookup.
        string id = _propuestas.UltimaId(aliasClaims, usuario, "comprobantes");
        if (!string.IsNullOrWhiteSpace(id))
        {
            return ObtenerDraft(aliasClaims, usuario, id);
        }
        return null;
    }

    /// <summary>Vuelve a publicar la vigente con lo que tenga el borrador en memoria.</summary>
    private void RepublicarTarjeta(ComprobanteWriteSesion sesion, string alias)
    {
        // A draft with no proposal id has no card to refresh, so nothing is saved.
        ComprobantesIAPreviaStore.Sesion borrador = _previa.CargarSesion(sesion, alias);
        if (string.IsNullOrWhiteSpace(borrador.PropuestaId))
        {
            return;
        }

        // Uses the data alias when the draft has no claims alias recorded, so the card is still
        // saved under some alias.
        string aliasClaims = string.IsNullOrWhiteSpace(borrador.AliasClaims) ? alias : borrador.AliasClaims;
        // ArmarVista reloads the draft itself, so the saved view reflects the draft as it is now;
        // saving under the same PropuestaId keeps one card per proposal.
        ComprobantePreviaPropuestaDTO vigente = ArmarVista(sesion, alias, borrador.PropuestaId, borrador.Aplicado);
        _propuestas.Guardar(aliasClaims, sesion.Usuario, "comprobantes", vigente, borrador.PropuestaId);
    }

    private ComprobantePreviaPropuestaDTO ArmarVista(ComprobanteWriteSesion sesion, string alias, string id, bool aplicado)
    {
        // Estado is derived per item with Hecho winning over Error: Hecho=true gives "aplicado";
        // Hecho=false with Error "timeout" gives "error"; Hecho=false with a blank Error gives
        // "pendiente".
        ComprobantesIAPreviaStore.Sesion borrador = _previa.CargarSesion(sesion, alias);
        return new ComprobantePreviaPropuestaDTO
        {
            Id = id,
            Operador = sesion.Usuario,
            AliasDatos = alias,
            Aplicado = aplicado,
            Revision = borrador.Revision,
            Items = borrador.Items.Select(i => new ComprobantePreviaItemVistaDTO
            {
                Tipo = i.Tipo,
                Destino = i.Destino,
                Accion = i.Accion,
                Titulo = i.Titulo,
                Resumen = i.Resumen,
                Advertencias = new List<string>(i.Advertencias),
                Detalles = new List<string>(i.Detalles),
                PayloadJson = i.PayloadJson,
                Estado = i.Hecho ? "aplicado" : string.IsNullOrWhiteSpace(i.Error) ? "pendiente" : "error",
                ErrorItem = i.Error
            }).ToList()
        };
    }

    /// <summary>
    /// Every validation failure in this file returns through this helper, with Ok=false and no
    /// Previa.
    /// </summary>
    private static ComprobanteBorradorResultDTO Fallo(string mensaje)
        => new() { Ok = false, Mensaje = mensaje };

    #region Cajas

    /// <inheritdoc />
    public async Task<ComprobanteCajasListadoDTO> ListarCajasAsync(
        string alias, CancellationToken ct, bool operadorSupervisor = false)
    {
        // On refusal the listing comes back with only the alias and the reason as its single
        // warning, and no boxes are loaded.
        string? sinLectura = await SinLecturaAsync(alias, operadorSupervisor, ct).ConfigureAwait(false);
        if (sinLectura != null)
        {
            return new ComprobanteCajasListadoDTO { Alias = alias, Avisos = new List<string> { sinLectura } };
        }

        List<CajaListDTO> cajas = await _cajas.ListarAsync(alias, ct).ConfigureAwait(false);
        return new ComprobanteCajasListadoDTO
        {
            Alias = alias,
            Cajas = cajas,
            Avisos = AvisosDeCajas(cajas)
        };
    }

    /// <inheritdoc />
    public async Task<ComprobanteBorradorResultDTO> ProponerCajaAsync(
        string alias, ComprobanteCajaRequestDTO pedido, ComprobanteWriteSesion sesion, CancellationToken ct)
    {
        // Normalizes the action, so " Alta " becomes "alta"; a null action becomes empty and is
        // rejected below.
        string accion = (pedido.Accion ?? string.Empty).Trim().ToLowerInvariant();
        if (accion is not ("alta" or "editar" or "baja"))
        {
            return Fallo("La acción de una caja es 'alta', 'editar' o 'baja'.");
        }

        // Proposals always pass operadorSupervisor false, so the permission lookup is never
        // skipped here.
        string? sinLectura = await SinLecturaAsync(alias, operadorSupervisor: false, ct).ConfigureAwait(false);
        if (sinLectura != null)
        {
            return Fallo(sinLectura);
        }

        // The box list is read once and passed to the builder for name clashes and lookups.
        IReadOnlyList<CajaListDTO> cajas = await _cajas.ListarAsync(alias, ct).ConfigureAwait(false);
        switch (accion)
        {
            case "alta":
                return ProponerAltaDeCajas(alias, pedido, cajas, sesion);
            case "editar":
                return ProponerEdicionDeCaja(alias, pedido, cajas, sesion);
            // After the check above, only "baja" can reach this branch.
            default:
                return ProponerBajaDeCaja(alias, pedido, cajas, sesion);
        }
    }

    private ComprobanteBorradorResultDTO ProponerAltaDeCajas(
        string alias, ComprobanteCajaRequestDTO pedido, IReadOnlyList<CajaListDTO> cajas, ComprobanteWriteSesion sesion)
    {
        // Names are trimmed, and null or blank entries are removed before any check.
        List<string> nombres = (pedido.Nombres ?? new List<string>())
            .Select(n => (n ?? string.Empty).Trim())
            .Where(n => n.Length > 0)
            .ToList();
        // An empty list after cleaning, including a null Nombres, fails here.
        if (nombres.Count == 0)
        {
            return Fallo("Decime cómo se llama cada caja: el nombre es con lo que la elige el operador.");
        }

        // Compares with the existing boxes ignoring case: asking for "norte" when "Norte" exists
        // fails with that name.
        string? choque = nombres.FirstOrDefault(n => cajas.Any(c => string.Equals(c.Nombre, n, StringComparison.OrdinalIgnoreCase)));
        if (choque != null)
        {
            return Fallo($"Ya hay una caja que se llama «{choque}».");
        }

        // Catches repeats inside the request itself, for example ["Norte", "norte"] gives 2 names
        // but 1 distinct.
        if (nombres.Count != nombres.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        {
            return Fallo("Hay nombres repetidos en el pedido: cada caja necesita el suyo.");
        }

        // Accounts are trimmed but blank entries are kept, so each one pairs by index with the
        // cleaned name list.
        List<string> cuentas = (pedido.Cuentas ?? new List<string>())
            .Select(c => (c ?? string.Empty).Trim()).ToList();
        foreach ((string nombre, int i) in nombres.Select((n, i) => (n, i)))
        {
            // A missing or blank account leaves the box without one: names [A, B] with accounts
            // ["1.1"] give A account 1.1 and B none.
            string cuenta = i < cuentas.Count ? (cuentas[i] ?? string.Empty).Trim() : string.Empty;
            // Numero 0 marks a new box; DetallesDeCaja then shows "Caja nueva" and permission
            // CAJA_00000.
            var dto = new CajaSaveDTO
            {
                Numero = 0,
                Nombre = nombre,
                Unineg = pedido.Unineg,
                Cuenta = cuenta.Length > 0 ? cuenta : null
            };
            // New boxes use the name as destination because they have no number yet; Huella and
            // PayloadJson hold the same packed DTO.
            var item = new ComprobantesIAPreviaStore.Item
            {
                Tipo = "caja",
                Destino = $"caja:{nombre}",
                Accion = "alta",
                TurnId = sesion.TurnId,
                Huella = ComprobantesIAPreviaStore.Empaquetar(dto),
                Titulo = $"Caja «{nombre}»",
                Resumen = cuenta.Length > 0
                    ? $"Crear la caja e imputarla a la cuenta {cuenta}."
                    : "Crear la caja. Queda sin cuenta contable.",
                Detalles = DetallesDeCaja(dto),
                PayloadJson = ComprobantesIAPreviaStore.Empaquetar(dto)
            };

            if (cuenta.Length == 0)
            {
                item.Advertencias.Add("Sin cuenta contable la caja no imputa. Decime cuál y la agrego.");
            }
            // Each name becomes its own draft item, and publishing happens once after the loop.
            _previa.Upsert(sesion, alias, item);
        }

        return Publicar(alias, sesion,
            $"Al borrador: {nombres.Count} caja(s) nueva(s) — {string.Join(", ", nombres)}. " +
            "Cada una se crea con su permiso, para que se pueda habilitar por usuario. " +
            "Los turnos no se configuran: se abren desde la planilla de caja.");
    }

    /// <summary>Renombrar una caja es cambiar lo que se le ofrece al operador: el permiso lleva el mismo
    /// nombre y se renombra con ella, así que quien la tenía habilitada la sigue teniendo.</summary>
    private ComprobanteBorradorResultDTO ProponerEdicionDeCaja(
        string alias, ComprobanteCajaRequestDTO pedido, IReadOnlyList<CajaListDTO> cajas, ComprobanteWriteSesion sesion)
    {
        // Looks the box up by number, or by the first non-blank name when no number is given.
        CajaListDTO? actual = BuscarCaja(cajas, pedido);
        if (actual == null)
        {
            return Fallo(SinCaja(cajas, pedido));
        }

        // The first non-blank name is the new name; with none, the current name is kept.
        string nombre = (pedido.Nombres ?? new List<string>())
            .Select(n => (n ?? string.Empty).Trim())
            .FirstOrDefault(n => n.Length > 0) ?? actual.Nombre;
        // Only the first non-blank account is used; with none, Cuenta stays null.
        string? cuenta = (pedido.Cuentas ?? new List<string>())
            .Select(c => (c ?? string.Empty).Trim()).FirstOrDefault(c => c.Length > 0);
        var dto = new CajaSaveDTO
        {
            Numero = actual.Numero,
            Nombre = nombre,
            Unineg = pedido.Unineg > 0 ? pedido.Unineg : actual.Unineg,
            Cuenta = cuenta
        };

        // Existing boxes use their number as destination, so a rename does not change the item's
        // key.
        var item = new ComprobantesIAPreviaStore.Item
        {
            Tipo = "caja",
            Destino = $"caja:{actual.Numero}",
            Accion = "editar",
            TurnId = sesion.TurnId,
            Huella = ComprobantesIAPreviaStore.Empaquetar(dto),
            Titulo = $"Caja {actual.Numero} — «{nombre}»",
            Resumen = string.Equals(nombre, actual.Nombre, StringComparison.Ordinal)
                ? $"Cambiar la configuración de «{actual.Nombre}»."
                : $"Renombrar «{actual.Nombre}» a «{nombre}».",
            Detalles = DetallesDeCaja(dto),
            PayloadJson = ComprobantesIAPreviaStore.Empaquetar(dto)
        };
        // The comparison is case-sensitive, so changing "norte" to "Norte" counts as a rename and
        // adds the permission warning.
        if (!string.Equals(nombre, actual.Nombre, StringComparison.Ordinal))
        {
            item.Advertencias.Add("El permiso de la caja lleva el mismo nombre y se renombra con ella: " +
                                  "quien la tenía habilitada la sigue teniendo.");
        }
        // Past shifts only add a warning here, whereas a box with any shift cannot be deleted.
        if (actual.Turnos > 0)
        {
            item.Advertencias.Add($"Esta caja ya tuvo {actual.Turnos} turno(s): el historial queda como está, " +
                                  "sólo cambia cómo se la ve de acá en adelante.");
        }

        _previa.Upsert(sesion, alias, item);
        return Publicar(alias, sesion, $"Al borrador: cambios en la caja {actual.Numero}.");
    }

    private ComprobanteBorradorResultDTO ProponerBajaDeCaja(
        string alias, ComprobanteCajaRequestDTO pedido, IReadOnlyList<CajaListDTO> cajas, ComprobanteWriteSesion sesion)
    {
        CajaListDTO? actual = BuscarCaja(cajas, pedido);
        if (actual == null)
        {
            return Fallo(SinCaja(cajas, pedido));
        }

        // Any recorded shift blocks deletion, and the message points to removing the permission
        // instead.
        if (actual.Turnos > 0)
        {
            return Fallo($"La caja {actual.Numero} «{actual.Nombre}» ya tuvo {actual.Turnos} turno(s) y no se puede " +
                         "borrar: los movimientos quedarían apuntando a una caja que no existe. " +
                         "Si no se usa más, lo que corresponde es quitarle el permiso a todos.");
        }

        // The deletion payload carries the box's current number, name and unit, with no account.
        var dto = new CajaSaveDTO { Numero = actual.Numero, Nombre = actual.Nombre, Unineg = actual.Unineg };
        var item = new ComprobantesIAPreviaStore.Item
        {
            Tipo = "caja",
            Destino = $"caja:{actual.Numero}",
            Accion = "baja",
            TurnId = sesion.TurnId,
            Huella = ComprobantesIAPreviaStore.Empaquetar(dto),
            Titulo = $"Borrar la caja {actual.Numero} — «{actual.Nombre}»",
            Resumen = "Nunca tuvo un turno abierto, así que no deja movimientos huérfanos.",
            Detalles = new List<string>
            {
                $"Caja {actual.Numero} · {actual.Nombre}",
                "Se borra también su permiso y las habilitaciones por usuario y por grupo",
                actual.Cuentas.Count > 0
                    ? "Se suelta la cuenta " + string.Join(", ", actual.Cuentas)
                    : "No tiene cuenta contable atada"
            },
            PayloadJson = ComprobantesIAPreviaStore.Empaquetar(dto)
        };
        // This warning is added to every deletion item, whatever the box's permission state.
        item.Advertencias.Add("Quien tuviera esta caja habilitada la pierde: el permiso se borra con ella.");

        _previa.Upsert(sesion, alias, item);
        return Publicar(alias, sesion, $"Al borrador: baja de la caja {actual.Numero}.");
    }

    private static CajaListDTO? BuscarCaja(IReadOnlyList<CajaListDTO> cajas, ComprobanteCajaRequestDTO pedido)
    {
        // A positive number takes priority over the name: if no box has that number, the result is
        // null and the name is not tried.
        if (pedido.Numero > 0)
        {
            return cajas.FirstOrDefault(c => c.Numero == pedido.Numero);
        }

        string? nombre = (pedido.Nombres ?? new List<string>()).Select(n => (n ?? string.Empty).Trim())
            .FirstOrDefault(n => n.Length > 0);
        return nombre == null
            ? null
            : cajas.FirstOrDefault(c => string.Equals(c.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
    }

    private static string SinCaja(IReadOnlyList<CajaListDTO> cajas, ComprobanteCajaRequestDTO pedido)
    {
        // Names the box that was asked for: a positive number, or else the first raw name as
        // given; "(sin nombre)" appears only when Nombres is null or empty.
        string quien = pedido.Numero > 0 ? pedido.Numero.ToString() : (pedido.Nombres ?? new List<string>()).FirstOrDefault() ?? "(sin nombre)";
        return cajas.Count == 0
            ? "Esta base no tiene ninguna caja configurada."
            : $"No encontré la caja «{quien}». Las que hay: " +
              string.Join(", ", cajas.Select(c => $"{c.Numero} {c.Nombre}")) + ".";
    }

    private static List<string> DetallesDeCaja(CajaSaveDTO dto)
    {
        // Builds the detail lines shown for an alta or editar item. The permission code pads the
        // number to five digits, so box 7 shows CAJA_00007, and a new box shows CAJA_00000.
        return new List<string>
        {
            dto.Numero > 0
                ? $"Caja {dto.Numero} · {dto.Nombre}"
                : $"Caja nueva · {dto.Nombre}",
            dto.Unineg > 0 ? $"Unidad de negocio {dto.Unineg}" : "Unidad de negocio: la primera de la base",
            string.IsNullOrWhiteSpace(dto.Cuenta) ? "Sin cuenta contable" : $"Cuenta contable {dto.Cuenta}",
            $"Permiso CAJA_{(dto.Numero <= 0 ? 0 : dto.Numero):00000} con el mismo nombre"
        };
    }

    /// <summary>
    /// Builds the listing warnings; an empty box list returns its single note early and skips the
    /// other checks.
    /// </summary>
    private static List<string> AvisosDeCajas(IReadOnlyList<CajaListDTO> cajas)
    {
        var avisos = new List<string>();
        if (cajas.Count == 0)
        {
            avisos.Add("Esta base no tiene cajas. Son opcionales: muchas empresas no las usan.");
            return avisos;
        }

        List<string> sinTurnos = cajas.Where(c => c.Turnos == 0).Select(c => c.Nombre).ToList();
        // Separates "none was ever used" from "some were never used": with 3 boxes and 3 unused,
        // the first message appears; with 1 unused, only its name is listed.
        if (sinTurnos.Count == cajas.Count)
        {
            avisos.Add($"Las {cajas.Count} cajas están declaradas y ninguna se usó nunca. " +
                       "Es lo normal en una base que no trabaja con planilla de caja.");
        }
        else if (sinTurnos.Count > 0)
        {
            avisos.Add("Nunca se usaron: " + string.Join(", ", sinTurnos) + ".");
        }

        // Each later check adds at most one line, listing the box names it applies to.
        List<string> sinCuenta = cajas.Where(c => c.Cuentas.Count == 0).Select(c => c.Nombre).ToList();
        if (sinCuenta.Count > 0)
        {
            avisos.Add("Sin cuenta contable —no imputan—: " + string.Join(", ", sinCuenta) + ".");
        }

        List<string> sinPermiso = cajas.Where(c => !c.TienePermiso).Select(c => c.Nombre).ToList();
        if (sinPermiso.Count > 0)
        {
            avisos.Add("Sin permiso CAJA_#####, así que nadie las puede abrir: " +
                       string.Join(", ", sinPermiso) + ".");
        }
        return avisos;
    }

    #endregion

    private ComprobanteBorradorResultDTO Publicar(string alias, ComprobanteWriteSesion sesion, string mensaje)
    {
        // The data alias is passed in both alias positions, and the published view goes back to
        // the caller as Previa.
        ComprobantePreviaPropuestaDTO? vista = PublicarDraft(sesion, alias, alias);

        return new ComprobanteBorradorResultDTO
        {
            Ok = true,
            Mensaje = mensaje,
            Previa = vista
        };
    }

    public ComprobantesIAService(
        ISabioDbContextFactory sabioDbContextFactory,
        ComprobantesIAPreviaStore previa,
        RalbeTiaPropuestaStore propuestas,
        IComprobantesAdminService admin,
        ICajasAdminService cajas,
        ISistemaConfigService sistema,
        PlanIAStore planes)
    {
        _factory = sabioDbContextFactory;
        _previa = previa;
        _propuestas = propuestas;
        _admin = admin;
        _cajas = cajas;
        _sistema = sistema;
        _planes = planes;
    }

    /// <returns><c>null</c> si puede leer; el motivo si no.</returns>
    private async Task<string?> SinLecturaAsync(string alias, bool operadorSupervisor, CancellationToken ct)
    {
        // A supervisor skips the permission lookup entirely; otherwise a missing permission gives
        // a message naming the use case, and null means reading is allowed.
        if (!operadorSupervisor && !await _sistema.TienePermisoAsync(alias, PermisoVerComprobantes).ConfigureAwait(false))
        {
            return $"Su usuario no tiene permiso para ver la configuración de comprobantes (caso de uso {PermisoVerComprobantes}).";
        }
        return null;
    }
}
