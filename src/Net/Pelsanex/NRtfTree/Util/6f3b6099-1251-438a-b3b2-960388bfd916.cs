#pragma warning disable 1591

namespace Net.Pelsanex.NRtfTree.Util
{
    /// <summary> Clase auxiliar para los applicaciones de las StyleSheets. </summary>
    public enum RtfStyleSheetType
    {
        /// <summary> No determinado. </summary>
        None = 0,

        /// <summary> Style Character. </summary>
        Character,

        /// <summary> Style Paragraph. </summary>
        Paragraph,

        /// <summary> Style Section. </summary>
        Section,

        /// <summary> Style Table. </summary>
        Table,
    }

    /// <summary> Enumerado con los tipos de alineación mas usados por los
    /// párrafos de caracteres. </summary>
    public enum TextAlignment
    {
        /// <summary> Alineación a la izquierda. </summary>
        Left = 0,

        /// <summary> Alineación a la derecha. </summary>
        Right,

        /// <summary> Alineación al centro. </summary>
        Centered,

        /// <summary> Párrafos justificados. </summary>
        Justified,
    }
}

#pragma warning restore 1591
