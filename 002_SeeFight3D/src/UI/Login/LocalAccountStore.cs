namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// The account rules the login screen checks before it enlists a captain, the same ones the
    /// name field already enforces as it is typed: a name of 3 to 16 letters, digits or
    /// underscores, and a password of 6 to 64 characters. Each error names its field ("name",
    /// "password"), the words the screen also reads in a refusal to mark the field.
    /// </summary>
    public static class LocalAccountStore
    {
        const int NameMin = 3, NameMax = 16, PasswordMin = 6, PasswordMax = 64;

        /// <summary>The reason a captain name cannot be enlisted, or null.</summary>
        public static string ValidateName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Choose a captain name.";
            if (name.Length < NameMin) return $"A captain name needs at least {NameMin} characters.";
            if (name.Length > NameMax) return $"A captain name is at most {NameMax} characters.";
            foreach (char c in name)
                if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_')
                    return "A captain name uses only letters, digits and _.";
            return null;
        }

        /// <summary>The reason a password cannot be used, or null.</summary>
        public static string ValidatePassword(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < PasswordMin)
                return $"The password needs at least {PasswordMin} characters.";
            if (password.Length > PasswordMax) return $"The password is at most {PasswordMax} characters.";
            return null;
        }

        /// <summary>
        /// Hull strength, 0..4: 0 for nothing typed, 1 for anything too short to use, 2 for a
        /// usable password, one more at 10 characters or longer and one more when it mixes three
        /// kinds of character (of lower case, upper case, digits and the rest).
        /// </summary>
        public static int PasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password)) return 0;
            if (password.Length < PasswordMin) return 1;
            bool lower = false, upper = false, digit = false, other = false;
            foreach (char c in password)
            {
                if (char.IsLower(c)) lower = true;
                else if (char.IsUpper(c)) upper = true;
                else if (char.IsDigit(c)) digit = true;
                else other = true;
            }
            int kinds = (lower ? 1 : 0) + (upper ? 1 : 0) + (digit ? 1 : 0) + (other ? 1 : 0);
            return 2 + (password.Length >= 10 ? 1 : 0) + (kinds >= 3 ? 1 : 0);
        }
    }
}
