/*
 * Flat header row for one pending remito, with its ids, text and location columns in a single
 * type. ObtenerRepartoResponseDTO.Remitos carries a list of these.
 */
namespace QuataTia.DTOs.Repartos;

public class CabeceraRemitoPendienteDTO
{
    public int Idremito { get; set; }
    public string Compro_Remito { get; set; }
    public string Nrocom_Remito { get; set; }
    /// <summary>
    /// Idpedido, Fecha_Pedido, Idlocali, Idprovincia and Idtransporte are nullable, so a row may
    /// lack a linked value. Idremito, Ctacte, Zona, Identi and Vended are non-nullable and read 0
    /// when absent.
    /// </summary>
    public int? Idpedido { get; set; }
    public string Compro { get; set; }
    public string Nrocom { get; set; }
    public int Ctacte { get; set; }
    public DateTime? Fecha_Pedido { get; set; }
    public string Atenci { get; set; }
    public string Obsolmedorn_Pedido { get; set; }
    public string Cliente { get; set; }
    public short Zona { get; set; }
    public string Nombre_Zona { get; set; }
    public string Domici { get; set; }
    public string Barrio { get; set; }
    public int? Idlocali { get; set; }
    public string Localidad { get; set; }
    public short? Idprovincia { get; set; }
    public string Provincia { get; set; }
    public string Codpos { get; set; }
    public string Telefo { get; set; }
    public string Movil { get; set; }
    public short Identi { get; set; }
    public string Cuit { get; set; }
    public short Vended { get; set; }
    public string Nombre_Vendedor { get; set; }
    public int? Idtransporte { get; set; }
    public string Transporte { get; set; }
    /// <summary>
    /// Bultos, Peso and Volumen use the same int and decimal types as the totals on
    /// CabeceraRepartoDTO.
    /// </summary>
    public int Bultos { get; set; }
    public decimal Peso { get; set; }
    public decimal Volumen { get; set; }
}
