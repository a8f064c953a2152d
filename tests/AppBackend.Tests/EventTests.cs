/*
 * ReadConfig must raise ConfigurationChanged once, with the object GetConfig returns, and no
 * SourceDataChanged. ReadAllSourceFiles must then raise SourceDataChanged once, with
 * GetSourceData's object, and no second ConfigurationChanged.
 */
using AppBackend.Interfaces;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AppBackend.Tests
{
    public class EventTests
    {
        [Fact]
        public void ReadingRaisesChangeEvents()
        {
            using var files = new TestFiles();
            var configs = new List<IConfig>();
            var sourceData = new List<ISourceData>();
            // Handlers are attached before any read so that every event is recorded.
            files.Api.ConfigurationChanged += (sender, config) => configs.Add(config);
            files.Api.SourceDataChanged += (sender, data) => sourceData.Add(data);
            files.Write("Zrodla/a.xml", TestFiles.SourceFile(TestFiles.Worker("Jan", "Kowalski", TestFiles.Component("20", "7"))));

            files.ReadConfig(TestFiles.Config(Path.Combine(files.Folder, "Zrodla")));
            Assert.Equal(new[] { files.Api.GetConfig() }, configs);
            Assert.Empty(sourceData);

            files.Api.ReadAllSourceFiles();
            Assert.Equal(new[] { files.Api.GetSourceData() }, sourceData);
            Assert.Single(configs);
        }
    }
}
