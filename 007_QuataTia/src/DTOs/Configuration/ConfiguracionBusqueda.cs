namespace QuataTia.DTOs.Configuration;

//Cada coincidencia de la búsqueda
public record HallazgoConfiguracionDTO(
	string? Familia,
	string Codigo,
	string Descripcion,
	bool EnEstaBase,
	string? Detalle);

/// <summary>
/// The result of a configuration search; Hallazgos holds only the matches shown.
/// </summary>
public class BusquedaConfiguracionDTO
{
	//El texto buscado
	public string Busqueda { get; set; } = string.Empty;

	//La cantidad de coincidencias que no se muestran
	public int Recortados { get; set; }
	/// <summary>
	/// When the list is trimmed, Recortados counts the matches left out, so the total is
	/// Hallazgos.Count + Recortados.
	/// </summary>
	public List<HallazgoConfiguracionDTO> Hallazgos { get; set; } = [];

	/// <summary>
	/// Notes from the search that are not matches themselves; empty when there is nothing to
	/// report.
	/// </summary>
	public List<string> Avisos { get; set; } = [];
}
