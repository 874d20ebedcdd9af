/*
 * Validates a chat request to create, modify or delete a use case and turns it into a pending card
 * item in the session, without writing to the database. Each rejection goes back to the chat
 * through Fallo with a message. The change DTO combines the request's values with the existing
 * row, or with a copied row for a creation. The card item is saved through Guardar, and the result
 * carries the final code. The database context is opened per call and disposed in the finally
 * block, so it is also released on every early return.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
    {
        public async Task<ConfiguracionBorradorResultDTO> ProponerCasoUsoAsync(string alias, CasoUsoPedidoDTO pedido, ConfiguracionWriteSesion sesion, CancellationToken ct)
        {
            // A null request is rejected before the permission check. Without a view permission on
            // use cases, nothing is looked up.
            if (pedido == null) return Fallo(alias, sesion, "Falta el pedido.");
            if (!await _config.TienePermisoAsync(alias, PermisoVerCasosUso))
                return Fallo(alias, sesion, SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));
            var accion = Accion(pedido.Accion);
            // A null code becomes empty and is trimmed and uppercased, so " abc " is looked up as
            // "ABC".
            var codigo = (pedido.Codigo ?? string.Empty).Trim().ToUpperInvariant();
            var db = _db.CreateDbContext(alias);
            try
            {
                // El código entra en 10 caracteres como máximo.
                if (codigo.Length > 10)
                    return Fallo(alias, sesion, $"El código {codigo} tiene más de 10 caracteres." +
                        await SugerenciasAsync(db, codigo, sesion, alias, ct));
                // Un alta sin código lo arma a partir de la etiqueta (o, si falta, de la descripción).
                string codigoArmado = null;
                if (accion == "alta" && codigo.Length == 0 && Preferir(pedido.Label, pedido.Descri).Length > 0)
                {
                    // The generated code replaces the empty one for every later step. It is also
                    // kept in codigoArmado so the success message can report it.
                    var armado = await CodigoLibreAsync(db, Preferir(pedido.Label, pedido.Descri), sesion, alias, ct);
                    codigo = armado;
                    codigoArmado = armado;
                }
                UsecaseModel actual = null;
                // When the code is empty, the row lookup is skipped and actual stays null.
                if (!string.IsNullOrEmpty(codigo))
                    actual = await db.Usecase.AsNoTracking().FirstOrDefaultAsync(u => u.Codigo == codigo, ct);
                // This is reached for a creation only when the request had no code and the
                // preference between label and description was empty too.
                if (accion == "alta" && string.IsNullOrEmpty(codigo))
                    return Fallo(alias, sesion, "Para dar de alta un caso de uso hace falta el código o, al menos, la etiqueta: con la etiqueta lo armo yo.");
                if (accion == "alta" && actual != null)
                    return Fallo(alias, sesion, $"{codigo} ya existe. Si querés cambiarlo, la acción es editar; si es otro, elegí otro código." +
                        await SugerenciasAsync(db, codigo, sesion, alias, ct));
                // Un alta con el mismo código que otro renglón de la tarjeta chocaría al aplicar.
                if (accion == "alta")
                {
                    // Items already on the session's card are compared by Destino, ignoring case,
                    // so a pending "abc" blocks a new "ABC".
                    var gemelo = _previa.Items(sesion, alias).FirstOrDefault(i => string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase));
                    if (gemelo != null)
                        return Fallo(alias, sesion, $"Ya hay otro renglón en la tarjeta con el código {codigo} («{gemelo.Resumen}»): " +
                            $"si es ése y lo estás corrigiendo, mandalo con descri «{gemelo.Resumen}» y lo reemplazo; si es otra pantalla, elegí otro código." +
                            await SugerenciasAsync(db, codigo, sesion, alias, ct));
                }
                // Any action other than "alta" needs an existing row to act on.
                if (accion != "alta" && actual == null)
                    return Fallo(alias, sesion, $"No existe el caso de uso {codigo}.");
                // The change inherits its fields from origen. That is the current row, or the
                // CopiarDe row when creating a copy.
                var origen = actual;
                var copiarDe = (pedido.CopiarDe ?? string.Empty).Trim().ToUpperInvariant();
                if (accion == "alta" && copiarDe.Length > 0)
                {
                    // CopiarDe is trimmed and uppercased the same way as the code before the
                    // lookup.
                    origen = await db.Usecase.AsNoTracking().FirstOrDefaultAsync(u => u.Codigo == copiarDe, ct);
                    if (origen == null)
                        return Fallo(alias, sesion, $"No existe {copiarDe} para copiarlo.");
                }
                // Each field takes the request value when given and otherwise falls back to
                // origen. With no origin, EsNodo defaults to true. Original stays null for a
                // creation. For the Nodo field, copying from row X whose Nodo is "x" leaves Nodo
                // null unless the request sends one.
                var cambio = new CasoUsoCambioDTO
                {
                    Codigo = codigo,
                    Original = accion == "alta" ? null : CasosUsoAdminService.DesdeFila(actual),
                    Descri = Preferir(pedido.Descri, origen?.Descri),
                    Label = Preferir(pedido.Label, origen?.Label),
                    EsNodo = pedido.EsNodo ?? (origen == null ? true : origen.Esnodo ?? false),
                    Formul = Preferir(pedido.Formul, origen?.Formul),
                    Parame = Preferir(pedido.Parame, origen?.Parame),
                    Rama = Preferir(pedido.Rama, origen?.Rama),
                    // Al copiar, un nodo que apunta al propio código de origen no se hereda.
                    Nodo = Preferir(pedido.Nodo, origen == null || origen == actual || !string.Equals((origen.Nodo ?? "").Trim(), origen.Codigo.Trim(), StringComparison.OrdinalIgnoreCase) ? origen?.Nodo : null),
                    Oculta = pedido.Oculta ?? origen?.Oculta ?? false,
                    Bloque = pedido.Bloque ?? origen?.Bloque ?? false,
                    Image1 = origen?.Image1,
                    Image2 = origen?.Image2,
                    Webmnu = origen?.Webmnu,
                    Weburl = origen?.Weburl,
                    Config = origen?.Config
                };
                // A deletion skips the header, width and branch checks.
                if (accion != "baja")
                {
                    // La cabecera se valida antes de armar la tarjeta, así la pregunta vuelve al chat.
                    var cabecera = CasosUsoAdminService.ValidarCabecera(cambio, codigo, accion == "alta");
                    if (cabecera != null) return Fallo(alias, sesion, cabecera);
                    // La descripción y la etiqueta del menú entran en 40 caracteres.
                    const int anchoRamaAppmenu = 40;
                    // Both fields are measured after the fallback. A 41-character inherited label
                    // fails even if the request sent none.
                    if ((cambio.Descri ?? "").Length > anchoRamaAppmenu || (cambio.Label ?? "").Length > anchoRamaAppmenu)
                        return Fallo(alias, sesion,
                            $"La descripción y la etiqueta entran hasta {anchoRamaAppmenu} caracteres " +
                            $"(vinieron {(cambio.Descri ?? "").Length} y {(cambio.Label ?? "").Length}). Acortalas.");
                    // Only nodes go through branch resolution. The canonical key from the database
                    // wins, and a branch pending on the same card is the fallback.
                    if (cambio.EsNodo)
                    {
                        // La rama se canoniza a una existente o a una pendiente de la misma tarjeta.
                        var claveExistente = await CasosUsoAdminService.RamaCanonicaAsync(db, cambio.Rama, ct)
                            ?? RamaPendiente(alias, sesion, cambio.Rama);
                        if (claveExistente == null)
                            return Fallo(alias, sesion, $"La rama {cambio.Rama} no existe en el árbol del menú. " +
                                $"Elegí una que exista o creala en la misma tarjeta (ramas_nuevas: código, etiqueta y de qué rama cuelga).");
                        // The supplied branch is replaced by the resolved key, so the stored
                        // payload and fingerprint use the canonical form.
                        cambio.Rama = claveExistente;
                    }
                }
                // Warnings and details are computed from the final change, after the branch has
                // been canonicalized.
                var advertencias = await AdvertenciasCasoUsoAsync(db, cambio, accion, ct);
                var detalles = DetallesCasoUso(cambio);
                // For example, creating a node VENTAS gives "Crear pantalla VENTAS", a non-node
                // gives "Crear permiso VENTAS", and any other non-deletion action gives "Modificar
                // VENTAS".
                var titulo = accion == "alta"
                    ? (cambio.EsNodo ? "Crear pantalla " : "Crear permiso ") + codigo
                    : accion == "baja" ? "Eliminar " + codigo : "Modificar " + codigo;
                // The item records the session's TurnId. The payload is the packed change, and the
                // fingerprint combines the type, code, action, description, formula, parameters
                // and branch.
                Guardar(alias, sesion, new SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Item
                {
                    Tipo = TipoCasoUso,
                    Destino = codigo,
                    Accion = accion,
                    Titulo = titulo,
                    Resumen = string.IsNullOrWhiteSpace(cambio.Descri) ? codigo : cambio.Descri,
                    Advertencias = advertencias,
                    Detalles = detalles,
                    PayloadJson = SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Empaquetar(cambio),
                    Huella = Huella(TipoCasoUso, codigo, accion, cambio.Descri, cambio.Formul, cambio.Parame, cambio.Rama),
                    TurnId = sesion.TurnId
                });
                // When the code was generated, the message appends it, for example "Crear pantalla
                // VENTAS (código armado: VENTAS)".
                var resultado = Ok(alias, sesion, titulo + (codigoArmado == null ? "" : $" (código armado: {codigoArmado})") + ". Mirá la tarjeta antes de aplicar.");
                // Codigo is set on the result so the caller receives the final code, including a
                // generated one.
                resultado.Codigo = codigo;
                return resultado;
            }
            finally { if (db != null) await db.DisposeAsync(); }
        }
    }
}
