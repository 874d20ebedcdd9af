namespace QuataTia.DTOs.Tesoreria;

/// <summary>Filtro e-Cheq de la consulta de cheques de terceros (ChequesTercerosFiltrosDTO.ECheque): 2 = todos, 1 = solo e-Cheq, 0 = solo papel.</summary>
public enum FiltroECheque
{
    SoloPapel = 0,
    SoloECheq = 1,
}
