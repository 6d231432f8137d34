using System.Text.RegularExpressions;

namespace Britetec.Tools
{
    /// <summary>
    ///     Операции с SW_ID
    /// </summary>
    public static class SwIdHelper
    {
        /// <summary>
        /// Group 1 holds up to four digits before the dot and group 2 holds everything after it;
        /// "ID: 12.abc" gives 12 and "abc".
        /// </summary>
        private static string _swIdPattern = @"ID: ([0-9]{0,4})\.(.*)";

        /// <summary>
        ///     Проверка соответствия строки SW_ID паттерну
        /// </summary>
        /// <param name="swId">SW_ID</param>
        /// <returns><code>true</code> в случае совпадения с паттерном, иначе - <code>false</code></returns>
        public static bool MatchesPattern(string swId)
        {
            if (string.IsNullOrEmpty(swId))
            {
                return false;
            }

            // The pattern has no anchors, so text before "ID: " or after the core is also
            // accepted.
            return Regex.IsMatch(swId, _swIdPattern);
        }

        /// <summary>
        ///     Получение позиции в очереди из строки SW_ID
        /// </summary>
        /// <param name="swId">SW_ID</param>
        /// <returns>Позиция в очереди</returns>
        public static int GetQueuePosition(string swId)
        {
            // A null swId is not checked here, unlike in MatchesPattern.
            Match match = Regex.Match(swId, _swIdPattern);
            if (!match.Success)
            {
                return -1;
            }

            // В случае успеха будет в группе 1
            if (match.Groups[1].Success && int.TryParse(match.Groups[1].Value, out int result))
            {
                return result; 
            }

            // Zero digits are allowed, so "ID: .abc" matches with an empty group 1 and returns 0,
            // while a non-matching string returns -1.
            return 0;
        }

        /// <summary>
        ///     Получение ядра SW_ID
        /// </summary>
        /// <param name="swId">SW_ID</param>
        /// <returns>Ядро SW_ID</returns>
        public static string GetCore(string swId)
        {
            Match match = Regex.Match(swId, _swIdPattern);
            // Returns null when the string does not match; the core may be empty, as in "ID: 5.".
            return match.Success ? match.Groups[2].Value : null;
        }
    }
}
