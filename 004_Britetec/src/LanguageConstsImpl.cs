namespace Britetec
{
    /// <summary>
    /// Added: the interface languages the news server publishes in (MainWindow's news fetch); the
    /// culture names LanguageDialog stores.
    /// </summary>
    internal static class LanguageConstsImpl
    {
        public const string LANGUAGE_EN = "en-GB";
        public const string LANGUAGE_DE = "de-DE";
        public const string LANGUAGE_IT = "it-IT";
    }
}
