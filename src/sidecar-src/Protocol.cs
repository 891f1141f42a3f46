using System.Text.Json.Serialization;

namespace HwKey
{
    /// <summary>
    /// One command from the desktop app, read from STDIN
    /// Wire format: {"action":"decrypt","data":"&lt;base64&gt;","reason":"&lt;text&gt;"}
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Each of these stays null when the JSON lacks its field. The camelCase policy maps Action
        /// to "action".
        /// </summary>
        public string Action { get; set; }
        public string Data { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// One answer to the desktop app, written to STDOUT
    /// Wire format: {"success":true,"data":"..."} or {"success":false,"error":"..."}
    /// </summary>
    public class Response
    {
        public bool Success { get; set; }
        /// <summary>
        /// When Data or Error is null, it is left out of the written JSON, because
        /// ResponseJsonContext sets WhenWritingNull.
        /// </summary>
        public string Data { get; set; }
        public string Error { get; set; }
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(Command))]
    internal partial class CommandJsonContext : JsonSerializerContext
    {
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(Response))]
    internal partial class ResponseJsonContext : JsonSerializerContext
    {
    }
}
