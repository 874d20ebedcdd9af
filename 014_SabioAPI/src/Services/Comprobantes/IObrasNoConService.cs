using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Control de obras en los comprobantes no contables: valida la obra elegida, controla el remito
/// contra el saldo de la obra, graba el movimiento en movobras y avisa por mail los excesos.
/// </summary>
public interface IObrasNoConService
{
    /// <summary>
    /// Obras vigentes de la cuenta, más la obra pedida y la única obra del tipo de comprobante
    /// aunque estén cerradas, con su lista de precios.
    /// </summary>
    Task<NoConObrasCuentaDTO> ObtenerObrasCuentaAsync(string alias, string codigoComprobante, int cuenta, int incluir);

    /// <summary>
    /// Valida la obra elegida y, si corresponde, controla las cantidades contra el saldo antes de
    /// grabar. Cada control se resuelve con las claves de autorización (clave por parámetro) o
    /// con una confirmación (sin parámetro). El parámetro VALIDOOBRA decide si grabar sin obra pide
    /// clave; el de excedido (EXCEDOCC), si el remito supera el saldo.
    /// </summary>
    Task<ResultadoControlObra> ControlarAlGrabarAsync(
        string alias, ComprobanteConfigDTO config, GrabarNoConRequest request, List<GrabarNoConLineaDTO> lineas, bool soloControlesDelBe = false);

    /// <summary>
    /// Graba (o borra, si la obra quedó sin elegir) la fila de movobras del comprobante. Va dentro
    /// de la misma transacción que el resto, para que una falla la deshaga.
    /// </summary>
    Task GrabarMovObraAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, int nummov, int? obra);

    /// <summary>
    /// Lista de precios sin obra de cada renglón pedido.
    /// </summary>
    Task<Dictionary<int, short>> ListasRemitosSinObraAsync(string alias, IReadOnlyCollection<int> renglones);

    /// <summary>
    /// Avisa por mail al cliente y a la persona del parámetro que la cantidad entregada superó el
    /// saldo de la obra. Corre después de grabar; si falla, devuelve un texto para anotar -
    /// el remito ya quedó grabado igual.
    /// </summary>
    Task<string?> AvisarExcesoAsync(string alias, ComprobanteConfigDTO config, int numint, ExcesoObraAutorizado exceso);
}
