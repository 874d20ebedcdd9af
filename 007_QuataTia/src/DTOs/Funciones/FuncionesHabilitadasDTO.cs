/*
 * Returns one boolean per feature on top of the common response fields; each flag defaults to
 * false, so a new instance enables no feature.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Funciones;

public class FuncionesHabilitadasDTO : ResponseModelDTO
{
    public bool Agenda { get; set; }
    public bool ConsolaSql { get; set; }
    public bool Tableros { get; set; }
    public bool Playground { get; set; }
    public bool Implementaciones { get; set; }
    public bool Docs { get; set; }
    public bool ConsumoIa { get; set; }
    public bool IaEmpresa { get; set; }
    public bool WhatsAppIAEquipo { get; set; }
    public bool ConfiguracionServidor { get; set; }
}
