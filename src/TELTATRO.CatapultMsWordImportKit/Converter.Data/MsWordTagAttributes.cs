using System;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// This is the MsWordTagAttributes class.
    /// Stores Word tag attribute constants.
    /// </summary>
    public static class MsWordTagAttributes
    {
        /// <summary>
        /// The WORD_ATTRIBUTE_NAMESPACE variable.
        /// </summary>
        public static string WORD_ATTRIBUTE_NAMESPACE = "w";

        /// <summary>
        /// The VALUE variable.
        /// </summary>
        public static string VALUE = WORD_ATTRIBUTE_NAMESPACE + ":val";

        /// <summary>
        /// The WIDTH variable.
        /// </summary>
        public static string WIDTH = WORD_ATTRIBUTE_NAMESPACE + ":w";

        /// <summary>
        /// The HEIGHT variable.
        /// </summary>
        public static string HEIGHT = WORD_ATTRIBUTE_NAMESPACE + ":h";

        /// <summary>
        /// The TOP variable.
        /// </summary>
        public static string TOP = WORD_ATTRIBUTE_NAMESPACE + ":top";

        /// <summary>
        /// The RIGHT variable.
        /// </summary>
        public static string RIGHT = WORD_ATTRIBUTE_NAMESPACE + ":right";

        /// <summary>
        /// The BOTTOM variable.
        /// </summary>
        public static string BOTTOM = WORD_ATTRIBUTE_NAMESPACE + ":bottom";

        /// <summary>
        /// The LEFT variable.
        /// </summary>
        public static string LEFT = WORD_ATTRIBUTE_NAMESPACE + ":left";

        /// <summary>
        /// The HEADER variable.
        /// </summary>
        public static string HEADER = WORD_ATTRIBUTE_NAMESPACE + ":header";

        /// <summary>
        /// The FOOTER variable.
        /// </summary>
        public static string FOOTER = WORD_ATTRIBUTE_NAMESPACE + ":footer";

        /// <summary>
        /// The GUTTER variable.
        /// </summary>
        public static string GUTTER = WORD_ATTRIBUTE_NAMESPACE + ":gutter";

        /// <summary>
        /// The TYPE variable.
        /// </summary>
        public static string TYPE = WORD_ATTRIBUTE_NAMESPACE + ":type";

        /// <summary>
        /// The ORIENTATION variable.
        /// </summary>
        public static string ORIENTATION = WORD_ATTRIBUTE_NAMESPACE + ":orient";

        /// <summary>
        /// The BEFORE variable.
        /// </summary>
        public static string BEFORE = WORD_ATTRIBUTE_NAMESPACE + ":before";

        /// <summary>
        /// The AFTER variable.
        /// </summary>
        public static string AFTER = WORD_ATTRIBUTE_NAMESPACE + ":after";

        /// <summary>
        /// The LINE variable.
        /// </summary>
        public static string LINE = WORD_ATTRIBUTE_NAMESPACE + ":line";

        /// <summary>
        /// The LINE_RULE variable.
        /// </summary>
        public static string LINE_RULE = WORD_ATTRIBUTE_NAMESPACE + ":line-rule";

        /// <summary>
        /// The STYLE_ID variable.
        /// </summary>
        public static string STYLE_ID = WORD_ATTRIBUTE_NAMESPACE + ":styleId";
    }
}
