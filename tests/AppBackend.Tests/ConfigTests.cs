/*
 * Checks how API.ReadConfig turns the XML from TestFiles.Config into an IConfig: system settings,
 * worker sets sorted by priority, and wage-component lookups. It also checks that each kind of
 * broken file sets the error flag and raises a single EXCEPTION notification. Each test has its
 * own TestFiles folder.
 */
using AppBackend.Configs;
using AppBackend.Interfaces;
using System.Linq;
using Xunit;

namespace AppBackend.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ReadConfigLoadsAllSections()
        {
            using var files = new TestFiles();
            // finishAt "WAL_IMP" must read as ImportPhase.IMPORT_VALIDATION with PhaseCount 3, and
            // noR2P "NIE" as false. The rest are Config defaults, such as company 4 and "NADPISUJ"
            // read as ImportMode.OVERRIDE.
            var config = files.ReadConfig(TestFiles.Config("Zrodla", finishAt: "WAL_IMP", noR2P: "NIE"));

            Assert.False(files.Api.IsConfigError());
            Assert.Same(config, files.Api.GetConfig());
            var system = (SystemConfig)config.System;
            Assert.Equal("R2PBin", system.R2PBin);
            Assert.Equal(4, system.CompanyId);
            Assert.Equal("Zrodla", system.SourceDataDirectory);
            Assert.Equal(ImportPhase.IMPORT_VALIDATION, system.FinishAfterImportPhase);
            Assert.Equal(3, system.PhaseCount);
            Assert.False(system.NoR2P);
            Assert.True(system.NoGUI);
            Assert.Equal(80, system.OverlappingPercentage);
            Assert.Equal(ImportMode.OVERRIDE, system.ImportMode);

            // The file lists priority 2 before priority 1, so the expected [1, 2] shows the sets
            // are sorted by priority. An element written "NIE" or left out reads as false.
            var sets = config.WorkerSetMappings.WorkerSets.ToList();
            Assert.Equal(new int?[] { 1, 2 }, sets.Select(x => x.Priority));
            Assert.True(sets[0].Imie && sets[0].Nazwisko && !sets[0].X_I && !sets[0].Pesel);
            Assert.True(sets[1].Pesel && !sets[1].Imie);

            // Lookup works by NrGalvedex and by IdR2P. An unknown number gives null, and a
            // Skladnik without the summing element (103) reads as false.
            Assert.Equal("Premia", config.WageComponentMappings.GetByGalvedexNr(10).Name);
            Assert.True(config.WageComponentMappings.GetByGalvedexNr(10).AggregateForIdenticalDates);
            Assert.Equal(20, config.WageComponentMappings.GetByR2PId(102).GalvedexNr);
            Assert.False(config.WageComponentMappings.GetByR2PId(103).AggregateForIdenticalDates);
            Assert.Null(config.WageComponentMappings.GetByGalvedexNr(99));
        }

        [Fact]
        public void ReadConfigReadsWorkerSetsOnlyFromTheirSection()
        {
            using var files = new TestFiles();
            // A ZestawMapujacy outside its own section must be ignored, so priority 3 never
            // appears.
            var config = files.ReadConfig(TestFiles.Config("Zrodla").Replace("</Konfiguracja>",
                @"<Archiwum><ZestawMapujacy priorytet=""3""><X_I>TAK</X_I></ZestawMapujacy></Archiwum></Konfiguracja>"));

            Assert.False(files.Api.IsConfigError());
            Assert.Equal(new int?[] { 1, 2 }, config.WorkerSetMappings.WorkerSets.Select(x => x.Priority));
        }

        [Theory]
        [InlineData("", "", "CONFIG_NOT_FOUND")]
        [InlineData("<IdFirmy>4</IdFirmy>", "", "SYS_C_MISS_NODE_COMPANYID")]
        [InlineData("<BezR2P>TAK</BezR2P>", "<BezR2P>tak</BezR2P>", "SYS_C_NOR2P_INVALID")]
        [InlineData("<ProcentPokrycia>80</ProcentPokrycia>", "<ProcentPokrycia>101</ProcentPokrycia>", "SYS_C_COVERS_PERCENTAGE_INVALID")]
        [InlineData("<NrGalvedex>20</NrGalvedex>", "<NrGalvedex>10</NrGalvedex>", "COMP_C_NRINELO_REPEAT")]
        [InlineData(@"priorytet=""2""", "", "WORK_C_MISS_ATTR_PRIORITY")]
        [InlineData("</Konfiguracja>", "", "CONFIG_XML_EXCEPTION")]
        public void ReadConfigReportsBadFile(string replace, string with, string code)
        {
            using var files = new TestFiles();
            // string.Replace throws on an empty old value, so the not-found case skips it and
            // reads a file that is never written.
            if (code == "CONFIG_NOT_FOUND")
            {
                files.Api.ReadConfig(System.IO.Path.Combine(files.Folder, "brak.xml"));
            }
            else
            {
                // Each case breaks one thing: it drops the company id or the priority attribute,
                // writes lowercase "tak", sets 101 percent, repeats number 10, or removes the
                // closing root tag.
                files.ReadConfig(TestFiles.Config("Zrodla").Replace(replace, with));
            }

            Assert.True(files.Api.IsConfigError());
            var notification = Assert.Single(files.Notifications);
            Assert.Equal(NotificationType.EXCEPTION, notification.Type);
            Assert.Equal(code, notification.Code);
        }

        [Fact]
        public void ReadConfigOfGoodFileAfterBadOneClearsError()
        {
            using var files = new TestFiles();
            // An unknown finish value makes the config rejected.
            files.ReadConfig(TestFiles.Config("Zrodla").Replace("<ZakonczNa>-", "<ZakonczNa>X"));
            Assert.True(files.Api.IsConfigError());

            // The source file is written only after this read, so ReadConfig must accept a folder
            // that does not exist yet.
            files.ReadConfig(TestFiles.Config(System.IO.Path.Combine(files.Folder, "Zrodla")));
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));

            Assert.False(files.Api.IsConfigError());
            Assert.Equal("Jan", files.Api.ReadAllSourceFiles().Workers.Single().FirstName);
        }
    }
}
