/*
 * Checks ReadSourceFile and ReadAllSourceFiles against files that follow the mapping in
 * TestFiles.Config. It covers field and amount parsing, and dropping bad components with WARNING
 * or ERROR notifications. It also covers merging one worker across files, repeated reads, and how
 * the folder setting is resolved.
 */
using AppBackend.Interfaces;
using System.IO;
using System.Linq;
using Xunit;

namespace AppBackend.Tests
{
    public class SourceFileTests
    {
        [Fact]
        public void ReadSourceFileReadsWorkersAndComponents()
        {
            using var files = new TestFiles();
            files.ReadConfig(TestFiles.Config("Zrodla"));
            var path = files.Write("Zrodla/a.xml", TestFiles.SourceFile(
                "<Pracownik><X_I>7</X_I><Imie>Jan</Imie><Nazwisko>Kowalski</Nazwisko><Identyfikator>K1</Identyfikator><Pesel>80010112345</Pesel><KartaRCP>R1</KartaRCP>" +
                TestFiles.Component("10", "100.50") + TestFiles.Component("10", "29,50") +
                TestFiles.Component("20", "10") + TestFiles.Component("20", "5") +
                "<Dieta><Od>2026-01-05</Od><Do>2026-01-06</Do><Kwota>45</Kwota></Dieta></Pracownik>",
                TestFiles.Worker("Anna", "Nowak", TestFiles.Component("20", "12,50"))));

            // The path is passed directly, so the relative folder in the config plays no part
            // here.
            var sourceFile = files.Api.ReadSourceFile(path);

            Assert.Equal(path, sourceFile.FilePath);
            var workers = sourceFile.Workers.ToList();
            Assert.Equal(2, workers.Count);
            var jan = workers[0];
            Assert.Equal((7, "Jan", "Kowalski", "K1", "80010112345", "R1"), (jan.R2PId.Value, jan.FirstName, jan.LastName, jan.Identifier, jan.Pesel, jan.RCPCardNumber));
            // Number 10 is summed and both share the default period: 100.50 plus 29,50 gives
            // 130.00, so dot and comma are both accepted. Number 20 is not summed, so 10 and 5
            // stay separate. The Dieta comes last.
            Assert.Equal(new[] { "Premia 130.00", "Nadgodziny 10", "Nadgodziny 5", "Dieta 45" },
                jan.WageComponents.Select(x => x.Name + " " + x.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var diet = jan.WageComponents.Last();
            // The Dieta mapping gives the fixed number 30 instead of a path, and its dates come
            // from its own Od and Do elements.
            Assert.Equal((30, new System.DateTime(2026, 1, 5), new System.DateTime(2026, 1, 6)), (diet.Number, diet.StartDate, diet.EndDate));
            // Anna has no X_I element, so R2PId stays null.
            Assert.Null(workers[1].R2PId);
            Assert.Equal(12.50m, workers[1].WageComponents.Single().Amount);
            // Relies on the order of NotificationType: nothing at ERROR or above may appear.
            Assert.DoesNotContain(sourceFile.Notifications, x => x.Type >= NotificationType.ERROR);
        }

        [Fact]
        public void ReadSourceFileSkipsUnmappedNumberAndBadDate()
        {
            using var files = new TestFiles();
            files.ReadConfig(TestFiles.Config("Zrodla"));
            // Only the last component survives, because 99 is not mapped and the second has an
            // impossible start date.
            var path = files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski",
                TestFiles.Component("99", "1"), TestFiles.Component("20", "2", start: "32.13.2026"), TestFiles.Component("20", "3"))));

            var sourceFile = files.Api.ReadSourceFile(path);

            Assert.Equal(3m, sourceFile.Workers.Single().WageComponents.Single().Amount);
            // An unmapped number is a WARNING, while an unreadable date is an ERROR; the worker is
            // kept either way.
            Assert.Contains(sourceFile.Notifications, x => x.Type == NotificationType.WARNING && x.Code == "VALUE_FAILED_FOR_FIELD_WAGE_COMP_NUMBER");
            Assert.Contains(sourceFile.Notifications, x => x.Type == NotificationType.ERROR && x.Code == "VALUE_FAILED_FOR_FIELD_WAGE_COMP_START_DATE");
        }

        [Fact]
        public void ReadAllSourceFilesMergesWorkers()
        {
            using var files = new TestFiles();
            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla")));
            // Jan has the same name in both files and must merge into one worker. Premia 100 + 30
            // becomes 130, while the two Nadgodziny 7 stay apart.
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("10", "100"), TestFiles.Component("20", "7"))));
            files.Write("Zrodla/b.xml", TestFiles.SourceFile(
                TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("10", "30"), TestFiles.Component("20", "7")),
                TestFiles.Worker("Anna", "Nowak", TestFiles.Component("20", "1"))));

            var sourceData = files.Api.ReadAllSourceFiles();

            Assert.Same(sourceData, files.Api.GetSourceData());
            // Both files stay listed even though their workers are merged.
            Assert.Equal(2, sourceData.SourceFiles.Count());
            var workers = sourceData.Workers.OrderBy(x => x.FirstName).ToList();
            Assert.Equal(new[] { "Anna", "Jan" }, workers.Select(x => x.FirstName));
            Assert.Equal(new[] { "Nadgodziny 7", "Nadgodziny 7", "Premia 130" },
                workers[1].WageComponents.Select(x => x.Name + " " + x.Amount).OrderBy(x => x));
        }

        [Fact]
        public void ReadAllSourceFilesTwiceGivesTheSameData()
        {
            using var files = new TestFiles();
            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla")));
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("10", "100"), TestFiles.Component("20", "7"))));
            files.Write("Zrodla/b.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("10", "30"))));
            System.Func<ISourceData, string> describe = data => string.Join("; ", data.Workers.Select(x => x + ": " + string.Join(", ", x.WageComponents)));

            // The first result is turned into text before the second read. Repeated reads must
            // keep Premia at 130, and list two files, not four.
            var first = describe(files.Api.ReadAllSourceFiles());
            var second = files.Api.ReadAllSourceFiles();

            Assert.Equal(first, describe(second));
            Assert.Contains("kwota 130", first);
            Assert.Equal(2, second.SourceFiles.Count());
        }

        [Fact]
        public void ReadAllSourceFilesReportsMissingFolderAndBadFile()
        {
            using var files = new TestFiles();
            // A missing folder gives empty workers and an EXCEPTION notification rather than a
            // thrown exception.
            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Brak")));
            Assert.Empty(files.Api.ReadAllSourceFiles().Workers);
            Assert.Contains(files.Notifications, x => x.Type == NotificationType.EXCEPTION && x.Code == "DIR_SOURCE_FILE_NOT_FOUND");

            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla")));
            // The malformed file is reported, but the other file is still read.
            files.Write("Zrodla/a.xml", "<Dane><Pracownik>");
            files.Write("Zrodla/b.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));
            var sourceData = files.Api.ReadAllSourceFiles();
            Assert.Contains(files.Notifications, x => x.Type == NotificationType.EXCEPTION && x.Code == "SOURCE_FILE_XML_EXCEPTION");
            Assert.Equal("Jan", sourceData.Workers.Single().FirstName);
        }

        [Fact]
        public void ReadAllSourceFilesStopsAfterConfigPhase()
        {
            using var files = new TestFiles();
            // "WER_KONF" ends the run after the config phase, so nothing is read or reported
            // although a valid file is present.
            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla"), finishAt: "WER_KONF"));
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));

            Assert.Empty(files.Api.ReadAllSourceFiles().SourceFiles);
            Assert.Empty(files.Notifications);
        }

        [Fact]
        public void ReadAllSourceFilesReadsDataFolderForDot()
        {
            using var files = new TestFiles();
            // A folder of "." is read as the Data folder under the current directory. That folder
            // lies outside Folder, so the test removes it itself.
            files.ReadConfig(TestFiles.Config("."));
            var data = Path.Combine(Directory.GetCurrentDirectory(), "Data");
            Directory.CreateDirectory(data);
            try
            {
                File.WriteAllText(Path.Combine(data, "a.xml"), TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));
                Assert.Equal("Jan", files.Api.ReadAllSourceFiles().Workers.Single().FirstName);
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }
    }
}
