namespace Britetec.Tools
{
    /// <summary>
    ///     Вспомогательные методы для строк
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        ///     Заглавная первая буква в строке
        /// </summary>
        /// <param name="s">Исходная строка</param>
        /// <returns>Строка, у которой заглавная первая буква</returns>
        public static string FirstCharToUpper(string s)
        {
            // A null input returns an empty string rather than null.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            char[] a = s.ToCharArray();
            // char.ToUpper uses the current culture, so the result can depend on the user's locale
            // settings.
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }
    }
}
