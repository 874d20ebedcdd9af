using Comunes.Models;
using Newtonsoft.Json.Linq;
using SabioAPI.SabioIA.ConfigModels;

namespace SabioAPI.Services.Configuration;

// El camino de vuelta: de la configuración viva al archivo que el sistema lee. Carga cada archivo, reemplaza ahí lo que cambió, agrega lo que falta, saca lo que la configuración viva ya no conoce y reescribe SOLO los archivos donde hubo algún cambio.
public static class ConfiguracionEspejo
{
	// Los archivos que se leen y se reescriben: el general y el de IA.
	private static readonly string[] Archivos = 
	[
		"appsettings.json",
		"sabioai-appsettings.json",
	];

	// Lo vivo vuelve a los archivos, y sólo se escriben los archivos donde hubo algún cambio. Devuelve cuántos se escribieron.
	public static int Escribir(ConfiguracionViva viva, bool soloLosQueFaltan = false)
	{
		// Null values are kept in the dictionary but skipped in the first loop, so a null never
		// creates or overwrites a leaf.
		Dictionary<string, string?> claves = viva.Leer(false);
		// The removal pass checks against every key the live configuration knows, including
		// null-valued ones, so a known key that is null keeps its file leaf.
		HashSet<string> vistas = viva.Datos().Select(v => v.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);

		// Cada archivo se lee entero (vacío si no existe o no parsea) y se aplana en sus hojas.
		Dictionary<string, JObject> datos = Archivos.ToDictionary(a => a, a => ConfigJson.LeerSiParsea(Path.Combine(viva.Carpeta, a)) ?? new JObject());
		// Leaves are gathered before any edit, so the tokens held here are the original ones;
		// later Poner calls don't show up in this map.
		Dictionary<string, Dictionary<string, JValue>> hojas = datos.ToDictionary(kv => kv.Key, kv => Hojas(kv.Value));

		HashSet<string> cambiados = [];

        // Cada clave viva va al archivo donde ya está, o si no al que le toca según el esquema, y sólo si cambió.
        foreach ((string clave, string? vivo) in claves)
		{
			if (vivo is null)
				continue;

			// A key already present in either file stays in that file, even if the schema would
			// route it to the other one.
			string archivo = Archivos.FirstOrDefault(a => hojas[a].ContainsKey(clave)) ?? ConfiguracionEsquema.ArchivoDe(clave);

			JValue? existente = hojas[archivo].GetValueOrDefault(clave);
			// A missing leaf, or one that is null or not a string, bool or number, never counts as
			// the same and is always rewritten.
			if (existente is not null && ConfiguracionEsquema.Mismo(existente, vivo))
				continue;

			if (Poner(datos[archivo], clave, ConfiguracionEsquema.Tipar(clave, vivo, existente)))
				cambiados.Add(archivo);
		}

		// Y la inversa: una hoja con valor que la configuración viva ya no conoce se saca de su archivo.
		foreach (string archivo in Archivos)
			foreach ((string clave, JValue token) in hojas[archivo])
				if (token.Type != JTokenType.Null && !vistas.Contains(clave))
				{
					// Only leaves with a value are removed; a null leaf for an unknown key stays
					// in the file.
					Sacar(token);
					cambiados.Add(archivo);
				}

		// Con «soloLosQueFaltan» sólo se escriben los archivos que todavía no existen.
		if (soloLosQueFaltan)
			cambiados.RemoveWhere(archivo => File.Exists(Path.Combine(viva.Carpeta, archivo)));

		// The set holds only names from Archivos, so anything that isn't the general file is the
		// IA file, written under the RaizIa root.
		foreach (string archivo in cambiados)
			if (archivo == "appsettings.json")
				ConfigJson.Reescribir<AppSettings>(Path.Combine(viva.Carpeta, archivo), datos[archivo], string.Empty);
			else
				ConfigJson.Reescribir<SabioIASettings>(Path.Combine(viva.Carpeta, archivo), datos[archivo], ConfiguracionEsquema.RaizIa);

		return cambiados.Count;
	}

	// Saca la hoja de su objeto o arreglo, y sube borrando los contenedores que quedaron sin ningún valor, sin llegar a tocar la raíz.
	private static void Sacar(JToken token)
	{
        while (true)
        {
            // For a property the container is the object that owns the JProperty, one level up
            // from token.Parent.
            JContainer? padre = (token.Parent as JProperty)?.Parent ?? token.Parent;

            switch (token.Parent)
            {
                case JProperty propiedad:
                    propiedad.Remove();
                    break;
                case JArray arreglo:
                    arreglo.Remove(token);
                    break;
                default:
                    return;
            }

            // Climbing stops at the root (its Parent is null), so the top-level object is never
            // removed even when it ends up empty.
            if (padre is not (JObject or JArray) || padre.Parent is null || padre.Descendants().OfType<JValue>().Any(v => v.Type != JTokenType.Null))
                return;

            // The emptied container itself becomes the leaf to remove, so a chain of single-child
            // objects collapses up to the first ancestor that still holds a value.
            token = padre;
        }
	}

	// Aplana el árbol en hojas: cada valor con su ruta de claves separadas por «:», y cada elemento de un arreglo con su posición.
	private static Dictionary<string, JValue> Hojas(JObject raiz)
	{
		// Case-insensitive keys match how the live configuration names its keys; a later duplicate
		// differing only in case overwrites the earlier one.
		Dictionary<string, JValue> hojas = new(StringComparer.OrdinalIgnoreCase);

        void Recorrer(JToken token, string ruta)
        {
            switch (token)
            {
                case JObject dictado:
                    foreach (JProperty propiedad in dictado.Properties())
                        Recorrer(propiedad.Value, ruta.Length == 0 ? propiedad.Name : ruta + ":" + propiedad.Name);

                    break;
                case JArray arreglo:
                    for (int i = 0; i < arreglo.Count; i++)
                        Recorrer(arreglo[i], $"{ruta}:{i}");

                    break;
                case JValue valor:
                    hojas[ruta] = valor;
                    break;
            }
        }

		Recorrer(raiz, string.Empty);
		return hojas;
	}

	// Pone el valor en la hoja, creando los niveles que falten (el pedazo siguiente decide si uno que falta es una lista o un objeto). Con un índice más lejos que lo que ya hay, el arreglo se rellena con null. Si a un arreglo le toca un pedazo que no es un índice válido, no se toca.
	private static bool Poner(JObject raiz, string clave, JToken valor)
	{
		string[] pedazos = clave.Split(':');
		JToken dondeVoy = raiz;

        for (int i = 0; i < pedazos.Length; i++)
        {
            bool esLaUltima = i == pedazos.Length - 1;
            // The next segment decides the container type, so "X:0:Y" creates X as an array and
            // element 0 as an object.
            JToken? elQueHayQueAgregar = esLaUltima
                ? null
                : int.TryParse(pedazos[i + 1], out _)
                    ? new JArray()
                    : new JObject();

            switch (dondeVoy)
            {
                case JObject dictado:
                    pedazos[i] = dictado.Property(pedazos[i], StringComparison.OrdinalIgnoreCase)?.Name ?? pedazos[i];
                    if (esLaUltima)
                    {
                        dictado[pedazos[i]] = valor;
                        return true;
                    }

                    JToken? vaHaber = dictado[pedazos[i]];
                    // A scalar or null sitting where a container is needed is overwritten, and its
                    // value is lost.
                    if (vaHaber is not (JObject or JArray))
                        dictado[pedazos[i]] = elQueHayQueAgregar;

                    dondeVoy = dictado[pedazos[i]]!;
                    break;
                // Negative or non-numeric segments on an array fall to default and nothing is
                // written, so the file is not marked as changed.
                case JArray arreglo when int.TryParse(pedazos[i], out int posicion) && posicion >= 0:
                    // Gaps are filled with null: setting "L:3" on an empty array gives
                    // [null,null,null,value].
                    while (arreglo.Count <= posicion)
                        arreglo.Add(JValue.CreateNull());

                    if (esLaUltima)
                    {
                        arreglo[posicion] = valor;
                        return true;
                    }

                    vaHaber = arreglo[posicion];
                    if (vaHaber is not (JObject or JArray))
                        arreglo[posicion] = elQueHayQueAgregar;

                    dondeVoy = arreglo[posicion]!;
                    break;
                default:
                    return false;
            }
        }

		// Only reached when the key has no segments, which Split never produces.
		return false;
	}
}
