/*
 * Writes and reads small JSON result files shared between processes. TryWriteFailure records a
 * failed outcome with success, error and message fields, and ReadMessage reads the message field
 * back. A caller-supplied fallback covers every read problem.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace RendaNia
{
    internal static class AutomationResultWriter
    {
        /// <summary>
        /// Best-effort: a blank path does nothing, a missing parent folder is created, and any
        /// existing file is overwritten as UTF-8 without a byte order mark. Any exception is
        /// swallowed so the caller's own failure is what surfaces.
        /// </summary>
        public static void TryWriteFailure(string path, string error, string message)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var fullPath = Path.GetFullPath(path);
                var directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var payload = new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", error },
                    { "message", message }
                };
                File.WriteAllText(fullPath, new JavaScriptSerializer().Serialize(payload), new UTF8Encoding(false));
            }
            catch
            {
                // The original failure remains the useful error.
            }
        }

        /// <summary>
        /// Returns fallback for a blank path, a missing file, unparsable JSON, a null root, or a
        /// missing or null message key; otherwise it returns the value's ToString().
        /// </summary>
        public static string ReadMessage(string path, string fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return fallback;
                var serializer = new JavaScriptSerializer();
                var result = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                object message;
                return result != null && result.TryGetValue("message", out message) && message != null ? message.ToString() : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
