// Stand-in for the AhoCorasick package (not served): an Aho-Corasick automaton that finds every
// added word inside a text in one pass.
using System.Collections.Generic;

namespace AhoCorasick
{
    public class Trie
    {
        private sealed class Nodo
        {
            public readonly Dictionary<char, Nodo> Hijos = new Dictionary<char, Nodo>();
            public readonly List<string> Palabras = new List<string>();
            public Nodo Falla;
        }

        private readonly Nodo raiz = new Nodo();

        public void Add(string palabra)
        {
            Nodo nodo = raiz;
            foreach (char c in palabra)
            {
                if (!nodo.Hijos.TryGetValue(c, out Nodo hijo))
                    nodo.Hijos[c] = hijo = new Nodo();
                nodo = hijo;
            }
            nodo.Palabras.Add(palabra);
        }

        public void Build()
        {
            var cola = new Queue<Nodo>();
            foreach (Nodo hijo in raiz.Hijos.Values)
            {
                hijo.Falla = raiz;
                cola.Enqueue(hijo);
            }
            while (cola.Count > 0)
            {
                Nodo nodo = cola.Dequeue();
                foreach (KeyValuePair<char, Nodo> par in nodo.Hijos)
                {
                    Nodo falla = nodo.Falla;
                    while (falla != null && !falla.Hijos.ContainsKey(par.Key))
                        falla = falla.Falla;
                    par.Value.Falla = falla == null ? raiz : falla.Hijos[par.Key];
                    par.Value.Palabras.AddRange(par.Value.Falla.Palabras);
                    cola.Enqueue(par.Value);
                }
            }
        }

        public IEnumerable<string> Find(string texto)
        {
            Nodo nodo = raiz;
            foreach (char c in texto)
            {
                while (nodo != raiz && !nodo.Hijos.ContainsKey(c))
                    nodo = nodo.Falla;
                if (nodo.Hijos.TryGetValue(c, out Nodo siguiente))
                    nodo = siguiente;
                foreach (string palabra in nodo.Palabras)
                    yield return palabra;
            }
        }
    }
}
