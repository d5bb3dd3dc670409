using System.Linq;
using WELNEVEL.SystemEx.Localization;
using Xunit;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Tests
{
    public class TranslationTests
    {
        [Fact]
        public void LocaliseGivesTheResourceText()
        {
            Assert.Equal("Track log", ATranslator<TH>.Localise("L_TRACK_LOG"));
            // The plug-in's strongly typed resources read the same texts.
            Assert.Equal("Track log", Resources.title);
        }

        /// <summary>
        /// The import and export switches take the formats by their FilterIndex.
        /// </summary>
        [Theory]
        [InlineData("TRACK_FILE_FILTER", "*.gpx", "*.txt", "*.mdb")]
        [InlineData("EXPORT_FILE_FILTER", "*.gpx", "*.shp", "*.txt")]
        [InlineData("GPX_FILE_FILTER", "*.gpx")]
        public void FileFiltersListTheirFormatsInTheSwitchesOrder(string key, params string[] patterns)
        {
            string[] parts = ATranslator<TH>.Localise(key).Split('|');

            Assert.Equal(patterns, parts.Where((part, i) => i % 2 == 1));
        }
    }
}
