using SeeFight3D.UI.Login;
using Xunit;

namespace Game.Tests
{
    /// <summary>The enlist checks as the login screen runs them: name, then password.</summary>
    public class LocalAccountStoreTests
    {
        [Theory]
        [InlineData("Admiral_Rook")]
        [InlineData("Capt_235959")]
        [InlineData("abc")]
        public void GoodNamesPass(string name) => Assert.Null(LocalAccountStore.ValidateName(name));

        [Theory]
        [InlineData("")]
        [InlineData("ab")]
        [InlineData("Seventeen_Chars_X")]
        [InlineData("Anne Bonny")]
        [InlineData("Señor")]
        public void BadNamesSayName(string name) => Assert.Contains("name", LocalAccountStore.ValidateName(name));

        [Fact]
        public void PasswordsNeedSixToSixtyFour()
        {
            Assert.Contains("password", LocalAccountStore.ValidatePassword("nope"));
            Assert.Contains("password", LocalAccountStore.ValidatePassword(new string('x', 65)));
            Assert.Null(LocalAccountStore.ValidatePassword("Kraken42!"));
        }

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
