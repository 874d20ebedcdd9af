namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>Motivo y resumen en crudo de un evento, con los que el avisador arma el aviso.</summary>
public sealed record AutomatizacionAvisoEvento(string Motivo, string Resumen);
