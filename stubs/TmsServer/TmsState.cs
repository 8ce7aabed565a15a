// Stand-in for the TMS backend's data: everything the server knows, held in memory as one JSON tree read from
// seed.json. Dates in the seed are written for BaseMonth and moved to the current month on load, so "this
// month's" work is always this month. Tests may edit Root (lock the TmsState while doing so).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TmsStub
{
    public class TmsState
    {
        public JsonObject Root { get; }

        public TmsState(string seedPath)
        {
            Root = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            var baseMonth = ParseDate(Root["BaseMonth"]).Value;
            var now = DateTime.UtcNow;
            Shift(Root, (now.Year - baseMonth.Year) * 12 + now.Month - baseMonth.Month);
        }

        public JsonArray Manifests => Root["Manifests"].AsArray();
        public JsonArray Offers => Root["Offers"].AsArray();
        public JsonArray Carriers => Root["Carriers"].AsArray();
        public JsonArray Drivers => Root["Drivers"].AsArray();
        public JsonArray Positions => Root["Positions"].AsArray();
        public JsonArray LogUploads => Root["LogUploads"].AsArray();
        public JsonArray Heartbeats => Root["Heartbeats"].AsArray();
        public JsonArray RejectedOffers => Root["RejectedOffers"].AsArray();

        /// <summary>
        /// Next free ID for a new note, document or history record: one more than the largest "key" anywhere.
        /// </summary>
        public int NextId(string key)
        {
            return Descendants(Root).OfType<JsonObject>().Where(x => x[key] != null).Select(x => (int)Num(x[key])).DefaultIfEmpty(0).Max() + 1;
        }

        public static string Date(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static DateTime? ParseDate(JsonNode node)
        {
            return node is JsonValue v && v.TryGetValue(out string s) && s.Length >= 19 && s[10] == 'T'
                && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : (DateTime?)null;
        }

        public static double Num(JsonNode node)
        {
            return node == null ? 0 : double.Parse(node.ToJsonString().Trim('"'), CultureInfo.InvariantCulture);
        }

        static IEnumerable<JsonNode> Descendants(JsonNode node)
        {
            var children = node is JsonObject o ? o.Select(x => x.Value) : node is JsonArray a ? a : Enumerable.Empty<JsonNode>();
            return new[] { node }.Concat(children.Where(x => x != null).SelectMany(Descendants));
        }

        static void Shift(JsonNode node, int months)
        {
            if (node is JsonObject o)
            {
                foreach (var key in o.Select(x => x.Key).ToList())
                {
                    var d = ParseDate(o[key]);
                    if (d != null) o[key] = Date(d.Value.AddMonths(months)); else if (o[key] != null) Shift(o[key], months);
                }
            }
            else if (node is JsonArray a)
            {
                for (var i = 0; i < a.Count; i++)
                {
                    var d = ParseDate(a[i]);
                    if (d != null) a[i] = Date(d.Value.AddMonths(months)); else if (a[i] != null) Shift(a[i], months);
                }
            }
        }

        /// <summary>
        /// An HS256 JWT for the seeded account, issued at issuedAt (now by default).
        /// </summary>
        public string IssueJwt(DateTime? issuedAt = null)
        {
            var iat = new DateTimeOffset(issuedAt ?? DateTime.UtcNow).ToUnixTimeSeconds();
            var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new
            {
                sub = (string)Root["Account"]["AccountID"],
                name = (string)Root["Account"]["SubscriberName"],
                iat,
                exp = iat + (long)(Num(Root["JwtLifetimeDays"]) * 86400),
            }));
            return $"{header}.{payload}.{B64(Sign(header + "." + payload))}";
        }

        /// <summary>
        /// The token's issue time when its signature and expiry hold, otherwise null.
        /// </summary>
        public DateTime? CheckJwt(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(B64(Sign(parts[0] + "." + parts[1]))), Encoding.ASCII.GetBytes(parts[2])))
            {
                return null;
            }

            var payload = JsonNode.Parse(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
            if (DateTimeOffset.FromUnixTimeSeconds((long)Num(payload["exp"])) < DateTimeOffset.UtcNow)
            {
                return null;
            }

            return DateTimeOffset.FromUnixTimeSeconds((long)Num(payload["iat"])).UtcDateTime;
        }

        byte[] Sign(string text)
        {
            return HMACSHA256.HashData(Encoding.UTF8.GetBytes((string)Root["JwtKey"]), Encoding.UTF8.GetBytes(text));
        }

        static string B64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
