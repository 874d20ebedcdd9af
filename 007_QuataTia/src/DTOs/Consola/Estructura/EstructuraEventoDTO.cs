/*
 * One structure event with a Tipo, Nivel and Categoria, a Mensaje and Objeto, an Avance out of
 * Total, a Secuencia and an optional Item. Resultado has no initializer and stays null unless set,
 * while Item is declared nullable.
 */
namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraEventoDTO
{
    public int Avance { get; set; }
    public EstructuraCategoria Categoria { get; set; }
    public string Hora { get; set; } = string.Empty;
    public EstructuraDiffItemDTO? Item { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public EstructuraNivel Nivel { get; set; }
    public string Objeto { get; set; } = string.Empty;
    public EstructuraAnalisisResultDTO Resultado { get; set; }
    public int Secuencia { get; set; }
    public EstructuraEventoTipo Tipo { get; set; }
    public int Total { get; set; }
}
