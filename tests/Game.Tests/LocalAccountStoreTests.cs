/*
 * Checks the three static rules of LocalAccountStore that the login screen applies when enlisting:
 * a name or password check returns null when it accepts and otherwise a message naming the failing
 * field, and the strength score maps a password to a pip count.
 */
using SeeFight3D.UI.Login;
using Xunit;

namespace Game.Tests
{
    /// <summary>The enlist checks as the login screen runs them: name, then password.</summary>
    public class LocalAccountStoreTests
    {
        [Fact]
        public void NamesNeedThreeToSixteenLettersDigitsOrUnderscores()
        {
            Assert.Contains("name", LocalAccountStore.ValidateName(""));
            Assert.Contains("name", LocalAccountStore.ValidateName("ab"));
            // Seventeen characters is one past the upper bound; the next case fails only on its
            // space, and a twelve-character name with an underscore passes.
            Assert.Contains("name", LocalAccountStore.ValidateName("Seventeen_Chars_X"));
            Assert.Contains("name", LocalAccountStore.ValidateName("Anne Bonny"));
            Assert.Null(LocalAccountStore.ValidateName("Admiral_Rook"));
        }

        [Fact]
        public void PasswordsNeedSixToSixtyFour()
        {
            Assert.Contains("password", LocalAccountStore.ValidatePassword("nope"));
            // Sixty-five characters is one past the cap, while the first case is four characters,
            // two short of six.
            Assert.Contains("password", LocalAccountStore.ValidatePassword(new string('x', 65)));
            Assert.Null(LocalAccountStore.ValidatePassword("Kraken42!"));
        }

        /// <summary>
        /// Each row pins one score from 0 to 4, so a change to the scoring rule shows up as which
        /// of these rows moves.
        /// </summary>
        [Theory]
        [InlineData("", 0)]
        [InlineData("nope", 1)]
        [InlineData("kraken", 2)]
        [InlineData("Kraken42!", 3)]
        [InlineData("Kraken42!Deep", 4)]
        public void StrengthIndexesTheFourPips(string password, int score)
            => Assert.Equal(score, LocalAccountStore.PasswordStrength(password));
    }
}
