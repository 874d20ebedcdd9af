using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Resultado del control de facturación de una obra.
///
/// <see cref="Confirmacion"/> es la confirmación que se pide al usuario.
/// <see cref="Error"/> marca un error que impide continuar.
/// <see cref="Exceso"/> entrega los datos del exceso autorizado.
/// </summary>
public sealed record ResultadoControlObra(
    ConfirmacionRequeridaDTO? Confirmacion,
    string? Error,
    ExcesoObraAutorizado? Exceso)
{
    /// <summary>Resultado sin exceso autorizado.</summary>
    public ResultadoControlObra(ConfirmacionRequeridaDTO? Confirmacion, string? Error) : this(Confirmacion, Error, null) { }
}

/// <summary>
/// Datos de un exceso de obra autorizado.
/// </summary>
public sealed record ExcesoObraAutorizado(int Obra, string Texto, string Detalle);
