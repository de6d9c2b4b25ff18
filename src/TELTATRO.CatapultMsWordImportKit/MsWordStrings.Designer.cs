using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit {
    using TELTATRO.CoreKit;
    
    
    /// <summary>
    ///   Provides access to the localization resources for program messages and diagnostics.
    /// </summary>
    internal abstract class S : TELTATRO.CoreKit.StringManager
    {
		/// <summary>
		///   Returns a string from the localization resources.
		/// </summary>
		public static string Get(int id, string s)
		{
			return Get(typeof(S), id, s);
		}
        
		/// <summary>
		///   Returns a string from the localization resources.
		/// </summary>
		public static string Get(StringList langs, int id, string s)
		{
			return Get(langs, typeof(S), id, s);
		}

		/// <summary>
		///   The same as <see cref="S.Get(int,string)"/> except that
		///   the text is automatically localized via computer translation.  Use this
		///   method to add untranslated strings.  Do not use this method to load messages that
		///   have been localized by a human.
		/// </summary>
		public static string GetSL(int id, string s)
		{
			return GetSL(typeof(S), id, s);
		}
    }
}
