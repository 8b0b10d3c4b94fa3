/*
 * Wraps the JSON array of a transaction payload. If the first element is an object, it is
 * deserialized into a private TxnDataObject whose fields are exposed as read-only properties.
 * Options come either from that object or from a second array element.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelraDex
{
    public class TxnData
    {
        public JArray Payload { get; }

        private TxnDataObject _data;

        public TxnData(JArray payload)
        {
            Payload = payload;

            // _data stays null when the payload is empty or its first element is not an object.
            if (payload.Count > 0)
            {
                var first = payload[0];

                if (first.Type == JTokenType.Object)
                {
                    _data = JsonConvert.DeserializeObject<TxnDataObject>(first.ToString());
                }
            }
        }

        public ImportType Type => _data.Type;

        public Sources Source => _data.Source;

        public string DownloadUrl => _data.DownloadUrl;

        public int TxnID => _data.TxnID;

        public List<double> Origin => _data.Origin;

        public bool IsEmpty()
        {
            return Payload.Count == 0;
        }

        public JObject GetOptions()
        {
            if(Payload.Count < 1)
                return null;

            // With a single element, the options are nested in the first object under "options".
            if (Payload.Count == 1)
                return _data.Options;

            // With two or more elements, the second element is the options object and the first
            // object's "options" field is ignored.
            return (JObject)Payload[1];
        }

        private class TxnDataObject
        {
            [JsonProperty("type")]
            [JsonConverter(typeof(StringEnumConverter))]
            public ImportType Type { get; set; }

            [JsonProperty("source")]
            [JsonConverter(typeof(StringEnumConverter))]
            public Sources Source { get; set; }

            [JsonProperty("download_url")]
            public string DownloadUrl { get; set; }

            [JsonProperty("txn_id")]
            public int TxnID { get; set; }

            [JsonProperty("origin")]
            public List<double> Origin { get; set; }

            [JsonProperty("options")]
            public JObject Options { get; set; }
        }
    }
}
