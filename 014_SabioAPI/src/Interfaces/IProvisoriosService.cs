using QuataTia.DTOs.CobrosPagos;
using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>
/// Provisional vouchers: recording, listing, loading, voiding and marking as applied.
/// </summary>
public interface IProvisoriosService
{
    /// <summary>
    /// Records one provisional and returns the result of the recording.
    /// </summary>
    Task<GrabarProvisorioResponseDTO> GrabarAsync(GrabarProvisorioRequestDTO dto);
    /// <summary>
    /// codigosAceptadosCsv is a comma-separated list of the accepted codes; numint narrows the list
    /// further.
    /// </summary>
    Task<List<ProvisorioListItemDTO>> ListarPendientesAsync(int numint, string codigosAceptadosCsv);

    /// <summary>
    /// Resumen liviano para el listado del CARGADOR (tipo1 en ['CO','PA']).
    /// Incluye NombreCliente/NombreProveedor/NombreVendedor y Enviado.
    ///
    /// <para>
    /// <paramref name="vendedor"/>: si viene con valor positivo, el listado se acota a
    /// los provisorios cuyo encabezado está marcado (sudnumago = "**") para ese número
    /// de vendedor — el mismo corte que aplica AgentesVentas/Provisorios/Datos (semáforo
    /// "Me afectan"). Es el que usa el front (lib/provisorios.ts) para la pantalla
    /// /provisorios, cuyo usuario puede no ser vendedor — por eso NO se acota por las
    /// credenciales del JWT acá. Si viene en 0, no se acota (comportamiento histórico).
    /// </para>
    /// </summary>
    Task<List<ProvisorioResumenItemDTO>> ListarPendientesResumenAsync(string codigosCsv, int vendedor);

    /// <summary>
    /// Detalle completo de un provisorio para CARGAR (cliente, vendedor, comprobante y renglones).
    /// Devuelve null si no existe.
    /// </summary>
    Task<ProvisorioDetalleDTO?> ObtenerAsync(int id);

    /// <summary>
    /// Anula (borra) un provisorio libre.
    /// True = borrado. False = NK (aplicado, por id inexistente o a medias): nada se borró.
    /// El motivo lo escribe el controlador al bitácora ANTES del Borrar (un provisorio anulado
    /// no deja log: el log cuelga del comprobante y a este ya no lo tocaron).
    /// </summary>
    Task<bool> AnularAsync(int id, string motivo);

    /// <summary>
    /// Marca un provisorio como aplicado apuntándolo al comprobante generado.
    /// provnumago=0  ⇒  está libre;  ago=&lt;n&gt;  ⇒  aplicado al comprobante ago.
    /// El comprobante NO se borra — es evidencia del circulante.
    /// </summary>
    Task<int> MarcarAplicadoAsync(SabioDbContext.SabioDbContext db, int idProvisorio, int asiNumero, short usuUso);
}
