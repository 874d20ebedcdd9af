using Comunes.Models.Cuentas;
using Comunes.Models.Stock;

namespace SabioAPI.Services.Domain;

/// <summary>Servicio de presentación de comprobantes fiscales.</summary>
public interface IComprobantesService
{
    /// <summary>Carga comprobantes web resueltos por empresa</summary>
    Task<List<Pedido>> ConsultaComprobantesWebAsync(
        ComprobantesFilter filtros,
        string filtroCom,
        int nroPagina = 0,
        int nRegistros = 100);

    /// <summary>Obtiene los datos para imprimir un comprobante.</summary>
    Task<ComprobantePrintInfo> ObtenerDatosImpresionAsync(string alias, string codigoComprobante, string letra = "", short puntoVenta = 0, short idTalonario = 0, int numero = 0);

    /// <summary>Trae los datos de cabecera del movimiento contable que generó un comprobante (CodigoComprobante, NumeroComprobante) desde MOV. Devuelve null si no existe.</summary>
    Task<(string Compro, string CodigoCom, short Numcom, int Asi)?> ObtenerMovContableAsync(string alias, int asiento);

    /// <summary>Trae los datos de cabecera del comprobante no contable que generó un comprobante (CodigoComprobante, NumeroComprobante). Devuelve null si no existe.</summary>
    Task<(string Compro, string CodigoCom, short Numcom, int Asi)?> ObtenerMovNoContableAsync(string alias, int numint);
}
