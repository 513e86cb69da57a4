/*
 * PasswordGenerator is built over an empty install folder and must report a length range of 10 to
 * 12, and a generated password must meet its rules. A PasswordSettingsProxy given a settings file
 * with no complexity settings must throw.
 */
using System;
using System.Linq;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class PasswordGeneratorTests
    {
        [Fact]
        public void GenerateMeetsTheEmbeddedSettings()
        {
            using (new TempInstall())
            {
                var generator = new PasswordGenerator();
                Assert.Equal(10, generator.Minimum);
                Assert.Equal(12, generator.Maximum);

                string password = generator.Generate();

                Assert.InRange(password.Length, 10, 12);
                Assert.All(password, c => Assert.Contains(c, generator.AvailableCharacters));
                // No character repeats: the count of distinct characters equals the length.
                Assert.Equal(password.Length, password.Distinct().Count());
                // uses gives 1 when any character falls in a category. categories therefore counts
                // which of upper, lower, digit and other appear, and at least 3 of the 4 are
                // required.
                Func<Func<char, bool>, int> uses = category => password.Any(category) ? 1 : 0;
                int categories = uses(char.IsUpper) + uses(char.IsLower) + uses(char.IsDigit) + uses(c => !char.IsLetterOrDigit(c));
                Assert.True(categories >= 3, password);
            }
        }

        [Fact]
        public void SettingsWithoutComplexitySettingsAreRefused()
        {
            using (var install = new TempInstall())
            {
                string settings = install.Write("PasswordSettings.xml", "<PasswordSettings />");
                // An empty PasswordSettings element has no complexity settings, and the
                // constructor rejects it with ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => new PasswordSettingsProxy(settings));
            }
        }
    }
}
