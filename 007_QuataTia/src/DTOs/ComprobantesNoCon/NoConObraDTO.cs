/*
 * Describes the Obra records of an account. Each NoConObraDTO carries Numint, a description,
 * Lispre with its text, and validity flags. NoConObrasCuentaDTO adds a total count, UnicaObra, the
 * list and the ListaSinObra values.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;



public class NoConObraDTO

{

    public int Numint { get; set; }

    public string Descri { get; set; } = string.Empty;

    public short Lispre { get; set; }

    public string? ListaDescri { get; set; }

    public bool ListaValida { get; set; }

    public bool Vigente { get; set; }

    public string? CuentaNombre { get; set; }

}



public class NoConObrasCuentaDTO

{

    public int TotalObrasCuenta { get; set; }

    public int UnicaObra { get; set; }

    public List<NoConObraDTO> Obras { get; set; } = new();

    public short ListaSinObra { get; set; }

    public string? ListaSinObraDescri { get; set; }

}
