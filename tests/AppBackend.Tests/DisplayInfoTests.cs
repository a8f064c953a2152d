/*
 * Checks that DisplayInfo reports settings only as INFO notifications, using the Config defaults
 * for mode and BezR2P.
 */
using AppBackend.Interfaces;
using System.Linq;
using Xunit;

namespace AppBackend.Tests
{
    public class DisplayInfoTests
    {
        [Theory]
        [InlineData("-", null)]
        [InlineData("WER_DANE", "Zakończ na: Weryfikacja plików źródłowych")]
        public void DisplayInfoNamesModeAndFinishPhase(string finishAt, string finishLine)
        {
            using var files = new TestFiles();
            files.ReadConfig(TestFiles.Config("Zrodla", finishAt: finishAt));

            files.Api.DisplayInfo();

            Assert.All(files.Notifications, x => Assert.Equal(NotificationType.INFO, x.Type));
            var messages = files.Notifications.Select(x => x.Message).ToList();
            Assert.Contains("Tryb importu: NADPISUJ", messages);
            Assert.Contains("Bez R2P: TAK", messages);
            // With "-" there must be no "Zakończ na" line, and with "WER_DANE" exactly one, naming
            // the phase.
            Assert.Equal(finishLine, messages.SingleOrDefault(x => x.StartsWith("Zakończ na")));
        }
    }
}
