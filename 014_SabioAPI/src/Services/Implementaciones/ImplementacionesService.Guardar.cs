/*
 * Saves edits to an existing implementation, found by alias and number. GuardarAsync cleans and
 * validates the incoming fields and checks an account change against CRM accounts and other open
 * implementations. It then builds readable descriptions of what differs. Only when something
 * differs does it copy the values onto the entity, add a "DATOS" event and save. Either path
 * returns the record's sheet from FichaAsync, and rejections and failures come back through Falla.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Implementaciones;
using QuataTia.Implementaciones;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones;

public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <inheritdoc cref="IImplementacionesService.GuardarAsync" />
    public async Task<ImplementacionFichaDTO> GuardarAsync(string alias, int numero,
        ImplementacionGuardarDTO datos, int usuario, CancellationToken ct)
    {
        var nombre = Limpiar(datos.Nombre, 80)!;
        // The name is cut to 80 characters by Limpiar, then must keep at least 3; a blank or
        // missing name stops here.
        if (nombre is null || nombre.Length < 3)
            return Falla(CreateParameterError("Falta el nombre del cliente."));
        var quejaCampos = Validar(datos);
        if (quejaCampos is not null)
            return Falla(CreateParameterError(quejaCampos));

        try
        {
            await using var sab = dbFactory.CreateDbContext(alias);
            var impl = await sab.Implementaciones
                .FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (impl is null)
                return Falla(CreateNotFoundError($"No hay una implementación {numero}."));

            // A missing, zero or negative account means "no account", so clearing it is stored as
            // null.
            int? nueva = datos.Cuenta is > 0 ? datos.Cuenta : null;
            // These checks run only when a different, non-null account is chosen; removing the
            // account skips them.
            if (nueva != impl.Cuenta && nueva is { } c)
            {
                if (!await sab.Cuentas.AsNoTracking().AnyAsync(x => x.Numint == c, ct))
                    return Falla(CreateParameterError("No encuentro esa cuenta en el CRM."));

                var otra = await AbiertaDeCuentaAsync(sab, c, ct);
                // The account's open implementation is acceptable only when it is this same
                // record.
                if (otra is not null && otra.Numero != impl.Numero)
                    return Falla(CreateParameterError(
                        $"Esa cuenta ya tiene una implementación abierta: {otra.Nombre.Trim()} (#{otra.Numero})."));

                // A positive Tipoplan blocks the account change entirely.
                if (impl.Tipoplan is > 0)
                    return Falla(CreateParameterError(
                        "El plan ya está armado en el Planner con la cuenta anterior: "
                        + "no se puede cambiar la cuenta."));
            }

            var implementador = datos.Implementador is > 0 ? (short)datos.Implementador.Value : (short?)null;
            var motor         = MotorElegido(datos.Motor);
            var plantilla     = Limpiar(datos.Plantilla, 40);
            var contacto      = Limpiar(datos.Contacto, 120);
            var cuit          = CuitONulo(datos.Cuit);
            var pedido        = Limpiar(datos.Pedido, 1000);
            var salida        = datos.Salida?.Date;

            // Lo que cambió vive y muere acá, no fuera del try/catch.
            var cambios = new List<string>();
            // Each change becomes text for the event, with the new value when there is one, e.g.
            // "el nombre (ahora: X)"; a null value leaves only the field label.
            void Anotar(bool cambio, string campo, string? de)
                { if (cambio) cambios.Add(de is null ? campo : $"{campo} (ahora: {de})"); }

            Anotar(!string.Equals(impl.Nombre.Trim(), nombre, StringComparison.Ordinal), "el nombre", nombre);
            Anotar(!Nullable.Equals(nueva, impl.Cuenta), "la cuenta del CRM",
                nueva is { } n ? await NombreCuentaAsync(sab, n, ct) ?? $"cuenta {n}" : null);
            Anotar(Cambio(impl.Contacto, contacto), "el contacto", contacto);
            Anotar(Cambio(impl.Cuit, cuit), "el CUIT", cuit is null ? null : CuitHelper.FormatearParaGrabar(cuit));
            Anotar(Cambio(impl.Plantilla, plantilla), "el punto de partida",
                plantilla is null ? null : NombrePlantilla(plantilla));
            Anotar(Cambio(impl.Motor, motor), "el motor", motor is null ? null : ImplementacionMotores.Nombre(motor));
            Anotar(!Nullable.Equals(implementador, impl.Implementador), "el implementador",
                implementador is { } u ? await NombreUsuarioAsync(sab, u, ct) ?? $"usuario {u}" : null);
            // Only the date part is compared, so a stored time of day alone never counts as a
            // change.
            var salidaSoloFecha = impl.Fecsalida?.Date;
            Anotar(salida != salidaSoloFecha, "la fecha de salida",
                salida?.ToString("dd/MM/yyyy", EsAr));
            // Stored and new requests are compared with null read as empty, and the new text is
            // left out of the message.
            if (!string.Equals(impl.Pedido?.Trim() ?? string.Empty, pedido ?? string.Empty,
                    StringComparison.Ordinal))
                cambios.Add("lo que pidió");

            // With nothing changed, no entity field is set, no event is added and SaveChangesAsync
            // is not called.
            if (cambios.Count == 0)
                // Nada que guardar y nada que dejar en el rastro: no se toca la
                // base y se vuelve a la ficha como está.
                return await FichaAsync(alias, numero, ct);

            // Every field is overwritten, including unchanged ones, once any change exists.
            impl.Nombre      = nombre;
            impl.Cuenta      = nueva;
            impl.Contacto    = contacto;
            impl.Cuit        = cuit;
            impl.Plantilla   = plantilla;
            impl.Motor       = motor;
            impl.Implementador = implementador;
            impl.Fecsalida   = salida;
            impl.Pedido      = pedido;
            // The descriptions are joined with "; ", e.g. "Cambió el nombre (ahora: X); lo que
            // pidió.".
            await AgregarEventoAsync(sab, numero, "DATOS",
                $"Cambió {string.Join("; ", cambios)}.", usuario, ct);
            await sab.SaveChangesAsync(ct);

            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        {
            // Exceptions that VersionesService.TablaFalta recognises become a parameter error
            // carrying MsgSinTablas and are not logged.
            return Falla(CreateParameterError(MsgSinTablas));
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the number and alias, and answered as a generic
            // error with status 500.
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo guardar la {Numero} de {Alias}",
                numero, alias);
            return Falla(CreateGenericError("No se pudieron guardar los cambios.", ex, 500));
        }
    }
}
