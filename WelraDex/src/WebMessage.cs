/*
 * Holds a JSON message posted by the page: an action name and a payload array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraDex
{
    public class WebMessage
    {
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("payload")] public JArray Payload { get; set; }
    }
}
