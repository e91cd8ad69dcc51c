#pragma warning disable 1591

namespace Net.Pelsanex.NRtfTree.Core
{
    /// <summary> Tipos de nodo del árbol RTF. </summary>
    public enum RtfNodeType
    {
        /// <summary> Raíz del árbol de nodos. </summary>
        Root = 0,

        /// <summary> Palabra clave normal. </summary>
        Keyword,

        /// <summary> Palabra clave de control (asterisco precedente). </summary>
        Control,

        /// <summary> Nodo de texto plano. </summary>
        Text,

        /// <summary> Nodo de grupo. </summary>
        Group,

        /// <summary> Nodo no inicializado. </summary>
        None,
    }

    /// <summary> Clase auxiliar del tokenizador que almacena la información de cada
    /// uno de los tokens identificados. </summary>
    public enum RtfTokenType
    {
        /// <summary> Tipo de token no inicializado. </summary>
        None = 0,

        /// <summary> Identificador de palabra clave. </summary>
        Keyword,

        /// <summary> Identificador de palabra clave de control (asterisco precedente). </summary>
        Control,

        /// <summary> Identificador de texto plano. </summary>
        Text,

        /// <summary> Identificador de fin de secuencia. </summary>
        Eof,

        /// <summary> Identificador de inicio de grupo. </summary>
        GroupStart,

        /// <summary> Identificador de fin de grupo. </summary>
        GroupEnd,
    }
}

#pragma warning restore 1591
