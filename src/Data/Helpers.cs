/*
 * Picks one of three noun forms to agree with a count.
 */
namespace SMLoggerFree.Data
{
    internal class Helpers
    {
        public static string Sklonenie(int number, string nominativ, string genetiv, string plural)
        {
            string[] cases = new string[3] {nominativ, genetiv, plural};
            int[] variants = new int[6] {2, 0, 1, 1, 1, 2 };
            // Endings 5–19 take plural; otherwise last digit 1 takes nominativ, 2–4 genetiv,
            // others plural, so 21 gives nominativ.
            return cases[(number % 100 > 4 && number % 100 < 20) ? 2 : variants[((number%10 < 5) ? number%10 : 5)]];
        }
    }
}
