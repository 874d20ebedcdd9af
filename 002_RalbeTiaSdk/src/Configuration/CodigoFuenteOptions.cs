using System.ComponentModel;
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// El código del producto como forma de saber cómo funciona cada cosa (ver
/// docs/03-agente-conocimiento/03-codigo-fuente.md): el agente, siguiendo un tema, lo lee del
/// repositorio en vez de adivinarlo. Las API le preguntan a la <see cref="Central"/> por su copia
/// y, si no la consiguen, bajan el corte de <see cref="Rama"/> de <see cref="Repositorio"/>.
/// </summary>
public sealed class CodigoFuenteOptions
{
    /// <summary>
    /// Repositorio de GitHub del producto que se baja cuando no se consigue la copia:
    /// "dueño/nombre". Ese repositorio puede tener varias ramas, por eso se fija una sola con
    /// <see cref="Rama"/>.
    /// </summary>
    [Description("Repositorio de GitHub del producto (dueño/nombre). Default Brimetro-Go/erp.")]
    public string Repositorio { get; set; } = "Brimetro-Go/erp";

    /// <summary>
    /// Rama del repositorio que se baja al arrancar (y cuando cambia). Default "testing": lo que
    /// ya está en el corte para clientes.
    /// </summary>
    [Description("Rama del repositorio que se baja al arrancar (y cuando cambia). Default testing: lo que ya está en el corte para clientes.")]
    public string Rama { get; set; } = "testing";

    /// <summary>
    /// Token de GitHub con permiso de lectura del repositorio. La clave de Key Vault se nombra
    /// <c>codigo-fuente-token</c> o se define como app setting. Vacío = esta API no baja el código
    /// por su cuenta —y le pregunta a la central—. No se serializa en JSON.
    /// </summary>
    [JsonIgnore]
    [Description("Token de GitHub con permiso de lectura del repositorio. Vacío = esta API no baja el código (y le pregunta a la central). NO se devuelve en REST; SÍ aparece en el archivo operativo.")]
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Secreto compartido con el webhook de push del repositorio (URL de esta API +
    /// /codigo/webhook): con él se valida el aviso y se trae al instante sólo lo que cambió.
    /// Vacío = sin webhook. La clave de Key Vault es <c>codigo-fuente-secreto-webhook</c>.
    /// No se serializa en JSON.
    /// </summary>
    [JsonIgnore]
    [Description("Secreto compartido con el webhook de GitHub del repositorio (evento push, URL de esta API + /codigo/webhook). Con él, la API del equipo valida el aviso y trae al instante sólo lo que cambió, sin esperar a reiniciarse ni al próximo uso. Vacío = sin webhook. NO se devuelve en REST; SÍ aparece en el archivo operativo.")]
    public string SecretoWebhook { get; set; } = string.Empty;

    /// <summary>
    /// La API central del ecosistema de agentes —la que tiene el código del producto—, a la que
    /// las demás le preguntan cómo funciona algo.
    /// </summary>
    [Description("La API central (la del equipo, que tiene el código), a la que las demás le preguntan cómo funciona algo. Default https://apierp.example.")]
    public string Central { get; set; } = "https://apierp.example";
}
