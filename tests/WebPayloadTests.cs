/*
 * Deserialises page messages into WebMessage and builds TxnData from the payload array. The first
 * element carries the transaction metadata along with its own options. A second element, when
 * present, replaces those options entirely rather than merging into them, as the missing
 * height_enabled shows. An empty payload gives an empty TxnData whose options are null.
 */
using Newtonsoft.Json;
using Xunit;

namespace WelraDex.Tests
{
    // The page's message as MainUI reads it, and its payload as the handler reads it.
    public class WebPayloadTests
    {
        /// <summary>
        /// Metadata with embedded options, used both on its own and followed by a second element.
        /// </summary>
        private const string META = "{\"type\":\"Buildings\",\"source\":\"OSM\",\"download_url\":\"https://data.example/d?id=7\",\"txn_id\":42,\"origin\":[-73.98,40.75],\"options\":{\"merge\":false,\"height_enabled\":true}}";

        [Fact]
        public void TxnDataReadsTheTransactionAndTheSecondElementsOptionsWin()
        {
            var embedded = new TxnData(JsonConvert.DeserializeObject<WebMessage>($"{{\"action\":\"importFromHistory\",\"payload\":[{META}]}}").Payload);
            var given = new TxnData(JsonConvert.DeserializeObject<WebMessage>($"{{\"action\":\"geojson_ready\",\"payload\":[{META},{{\"merge\":true}}]}}").Payload);
            var empty = new TxnData(JsonConvert.DeserializeObject<WebMessage>("{\"action\":\"onTransactionCompleted\",\"payload\":[]}").Payload);

            Assert.Equal(ImportType.Buildings, embedded.Type);
            Assert.Equal(Sources.OSM, embedded.Source);
            Assert.Equal("https://data.example/d?id=7", embedded.DownloadUrl);
            Assert.Equal(42, embedded.TxnID);
            Assert.Equal(new List<double> { -73.98, 40.75 }, embedded.Origin);
            Assert.True((bool)embedded.GetOptions()["height_enabled"]);
            Assert.True((bool)given.GetOptions()["merge"]);
            // The embedded height_enabled is gone once a second element supplies the options.
            Assert.Null(given.GetOptions()["height_enabled"]);
            Assert.True(empty.IsEmpty());
            Assert.Null(empty.GetOptions());
        }
    }
}
