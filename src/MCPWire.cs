using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace DrataFen {
    // What the tray's MCP broker and the --mcp bridge share.
    internal static class MCPWire {
        public const string Pipe = "com.melsavel.dratafen.tools.mcp";

        public static JavaScriptSerializer JSON() {
            // MCP answers, screenshots among them, easily pass the default limit of 2 MB.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        // The JSON object a request carries as base64 of UTF-8.
        public static Dictionary<string, object> Decode(string base64) {
            Dictionary<string, object> message = JSON().DeserializeObject(
                Encoding.UTF8.GetString(Convert.FromBase64String(base64))) as Dictionary<string, object>;
            if (message == null) throw new FormatException("the request isn't a JSON object");
            return message;
        }

        // A text member of a JSON object, or null when it is missing or not text.
        public static string Member(Dictionary<string, object> message, string name) {
            object value;
            return message.TryGetValue(name, out value) ? value as string : null;
        }

        // Free text as the protocol carries it, in one token.
        public static string Base64(string text) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
