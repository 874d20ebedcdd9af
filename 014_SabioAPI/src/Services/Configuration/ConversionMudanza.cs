/*
 * Four conversion modes; Copiar is value zero, so an unset value reads as Copiar.
 */
namespace SabioAPI.Services.Configuration;

public enum ConversionMudanza
{
    Copiar,

    AliasEnLista,

    GlobalEnCadaEmpresa,

    PresenteEnCadaEmpresa
}
