using System.Text.RegularExpressions;

namespace PixelStarships
{
    /// <summary>Checks the form of an e-mail address: a name, an @ and a domain with a dot, no spaces.</summary>
    public static class TestEmail
    {
        static readonly Regex emailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        public static bool IsEmail(string email)
        {
            // The null check comes first because Regex.IsMatch throws on null.
            return !string.IsNullOrEmpty(email) && emailPattern.IsMatch(email);
        }
    }
}
