namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreSentido
{
    Entro = 0,
    Aqui = 1,
    Salio = 2,
    Entrada = 3,
    HaciaMl = 4,
    EnviadoML = 5,
    Interno = 6,
    Accion = 7,
    De = 8,
    Sin = 9,
    Aparte = 10,
    HaciaMercadoLibre = 11,
    Ninguno = 12
}
