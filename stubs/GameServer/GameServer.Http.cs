// Stands in for the game server (SmartFoxServer and its MuseEvents extension): the web server's getNextRoomId.do and images.
using System;
using System.Collections;
using System.IO;
using System.Text;
using LitJson;
using SmartFoxClientAPI.Util;

namespace MuseServer
{
    public partial class GameServer
    {
        int nextScoreRoomId = 1;

        // A blank 1x1 transparent PNG.
        static readonly byte[] BlankPng = new byte[]
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
            0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0x15, 0xC4,
            0x89, 0x00, 0x00, 0x00, 0x0B, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0x60, 0x00, 0x02, 0x00,
            0x00, 0x05, 0x00, 0x01, 0x7A, 0x5E, 0xAB, 0x3F, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44,
            0xAE, 0x42, 0x60, 0x82
        };

        /// <summary>
        /// One HTTP/1.x request on this connection, then close.
        /// </summary>
        void HandleHttp(ClientConnection c, string requestLine, StreamReader reader)
        {
            string[] parts = requestLine.Split(' ');
            string method = parts[0];
            string target = parts.Length > 1 ? parts[1] : "/";
            int contentLength = 0;
            bool chunked = false;
            string line;
            while ((line = reader.ReadLine()) != null && line.Length > 0)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string header = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                if (header == "content-length")
                {
                    int.TryParse(value, out contentLength);
                }
                else if (header == "transfer-encoding" && value.ToLowerInvariant().Contains("chunked"))
                {
                    chunked = true;
                }
            }
            string body = chunked ? ReadChunked(reader) : ReadChars(reader, contentLength);

            string path = target;
            string query = string.Empty;
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                path = target.Substring(0, q);
                query = target.Substring(q + 1);
            }

            if (method == "POST" && path.EndsWith("game/getNextRoomId.do"))
            {
                Hashtable form = ParseForm(query);
                foreach (DictionaryEntry entry in ParseForm(body))
                {
                    form[entry.Key] = entry.Value;
                }
                JsonData answer = Wire.NewObject();
                string gameId = form["gameId"] as string;
                if (string.IsNullOrEmpty(gameId))
                {
                    answer["success"] = false;
                    answer["result"] = "no gameId";
                }
                else
                {
                    int id;
                    lock (sync)
                    {
                        id = nextScoreRoomId++;
                    }
                    answer["success"] = true;
                    answer["result"] = id;
                }
                Log("HTTP POST " + path + " -> " + answer.ToJson());
                HttpRespond(c, 200, "OK", "application/json", Encoding.UTF8.GetBytes(answer.ToJson()));
            }
            else if (method == "GET" && path.ToLowerInvariant().EndsWith(".png"))
            {
                Log("HTTP GET " + path + " -> blank image");
                HttpRespond(c, 200, "OK", "image/png", BlankPng);
            }
            else
            {
                Log("HTTP " + method + " " + path + " -> 404");
                HttpRespond(c, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
        }

        static string ReadChars(StreamReader reader, int count)
        {
            // Form bodies are ASCII, so characters and bytes are the same count.
            char[] buffer = new char[Math.Max(0, count)];
            int read = 0;
            while (read < count)
            {
                int n = reader.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    break;
                }
                read += n;
            }
            return new string(buffer, 0, read);
        }

        static string ReadChunked(StreamReader reader)
        {
            StringBuilder body = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int semicolon = line.IndexOf(';');
                string hex = (semicolon >= 0 ? line.Substring(0, semicolon) : line).Trim();
                int size;
                if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out size) || size == 0)
                {
                    break;
                }
                body.Append(ReadChars(reader, size));
                reader.ReadLine();
            }
            return body.ToString();
        }

        static Hashtable ParseForm(string text)
        {
            Hashtable form = new Hashtable();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string key = eq >= 0 ? pair.Substring(0, eq) : pair;
                string value = eq >= 0 ? pair.Substring(eq + 1) : string.Empty;
                form[Unescape(key)] = Unescape(value);
            }
            return form;
        }

        static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        void HttpRespond(ClientConnection c, int status, string reason, string contentType, byte[] body)
        {
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            try
            {
                c.Stream.Write(headBytes, 0, headBytes.Length);
                c.Stream.Write(body, 0, body.Length);
                c.Stream.Flush();
                c.Tcp.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }
    }
}
