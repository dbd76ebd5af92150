/*
 * Stores gift parcels, delivery acknowledgements and analytics events as JSON in a Firebase
 * Realtime Database through its REST API, using one shared HttpClient with a 15-second timeout.
 * Parcels are uploaded by AddParcelAsync or RestoreParcelAsync, which both serialize with ToJson
 * and PUT to /parcels/{id}. TakeParcelForAsync downloads the whole /parcels node, drops expired
 * entries, picks one, deletes it and rebuilds it with FromJson. Recipients report arrival with
 * PostDeliveryAckAsync, and senders collect those acks with FetchAndClearDeliveriesAsync.
 * SweepExpiredAsync prunes both trees, and every public method catches its own exceptions,
 * reporting failure only through logs and null, false or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Manito
{
    /// <summary>
    /// Talks to the Firebase Realtime Database for parcel drop/pick.
    /// All methods are async — never block RimWorld's main thread.
    /// </summary>
    public static class ManitoBackend
    {
        // Shared HTTP client — reused everywhere to avoid socket exhaustion.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Read once when the class is first used. The MANITO_DB_URL environment variable overrides
        /// the built-in base URL, and every request path is appended to it with the .json suffix
        /// that the REST API requires.
        /// </summary>
        private static readonly string DbUrl = Environment.GetEnvironmentVariable("MANITO_DB_URL") ?? "https://gift-exchange-db.example";
        /// <summary>
        /// Set on the first 401 or 403 from PostDeliveryAckAsync, so that permission warning
        /// appears once per process; nothing resets it.
        /// </summary>
        private static bool _authErrorLogged;
        /// <summary>
        /// Works the same way for failed deletes in FetchAndClearDeliveriesAsync.
        /// </summary>
        private static bool _deliveryDeleteErrorLogged;

        // ---- Drop ----
        public static async Task<bool> AddParcelAsync(ManitoParcel parcel)
        {
            // Returns true only when the parcel PUT succeeds. The analytics write that follows
            // cannot change the result, because LogEventAsync catches its own errors.
            try
            {
                // A PUT to a fixed key replaces whatever is stored there, so reusing a parcel Id
                // overwrites the earlier parcel rather than adding a second one.
                var url = $"{DbUrl}/parcels/{parcel.Id}.json";
                var json = ToJson(parcel).ToString(Newtonsoft.Json.Formatting.None);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // ConfigureAwait(false) lets the rest of the method resume on a thread-pool
                // thread, so code after an await here does not run on the game's main thread.
                var res = await Http.PutAsync(url, content).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    Log.Warning($"[Manito] AddParcel HTTP {(int)res.StatusCode}");
                    return false;
                }
                Log.Message($"[Manito] Parcel queued (id={parcel.Id}, items={parcel.Items.Count}, reply={parcel.RecipientId != null}).");
                // Log the drop for admin reward tracking.
                var source = string.IsNullOrEmpty(parcel.RecipientId) ? "user_send" : "user_reply";
                // A null or empty RecipientId is logged as user_send and an addressed parcel as
                // user_reply. The event keeps the parcel's own timestampTicks, not the current
                // time.
                await LogEventAsync("sends", new JObject
                {
                    ["parcelId"]       = parcel.Id,
                    ["userId"]         = parcel.SenderId ?? "",
                    ["source"]         = source,
                    ["itemCount"]      = parcel.Items.Count,
                    ["hasMessage"]     = !string.IsNullOrEmpty(parcel.Message),
                    ["recipientId"]    = parcel.RecipientId ?? "",
                    ["timestampTicks"] = parcel.TimestampTicks,
                }).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("[Manito] AddParcel failed: " + e.Message);
                return false;
            }
        }

        // ---- Pick ----
        public static async Task<ManitoParcel> TakeParcelForAsync(string myUserId, bool allowSelf = false)
        {
            // Returns null on an HTTP failure, an empty database, no eligible parcel, a failed
            // delete or any exception. A non-null result has already been removed from the server.
            try
            {
                var url = $"{DbUrl}/parcels.json";
                // Downloads the entire /parcels node in one request, so the cost grows with the
                // number of queued parcels.
                var resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Log.Warning($"[Manito] TakeParcel HTTP {(int)resp.StatusCode}: {errBody}");
                    return null;
                }
                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The REST API returns the literal body null for an absent node, which is treated
                // the same as an empty response.
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    Log.Message($"[Manito] TakeParcel: server returned empty body (len={raw?.Length ?? 0}).");
                    return null;
                }

                // JObject.Parse throws if the body is JSON but not an object, and the outer catch
                // turns that into a null result.
                var dict = JObject.Parse(raw);
                if (!dict.HasValues)
                {
                    Log.Message("[Manito] TakeParcel: parsed JObject has no values. Raw head=" + raw.Substring(0, Math.Min(200, raw.Length)));
                    return null;
                }

                // Dump every parcel and its recipientId to show what filters out.
                Log.Message($"[Manito] TakeParcel: myUserId={myUserId}, allowSelf={allowSelf}, totalParcels={dict.Properties().Count()}");
                foreach (var p in dict.Properties())
                {
                    var pSender = p.Value["senderId"]?.ToString();
                    var pRecipient = p.Value["recipientId"]?.ToString();
                    Log.Message($"[Manito] TakeParcel:  id={p.Name}, senderId=[{pSender}], recipientId=[{pRecipient}], ridEmpty={string.IsNullOrEmpty(pRecipient)}");
                }

                // Client-side sweep: remove parcels whose timestampTicks exceed 24 hours.
                var nowTicks = DateTime.UtcNow.Ticks;
                // 24 hours is 864,000,000,000 ticks of 100 ns. A parcel stamped at 10:00 UTC is
                // therefore removed by any pick made after 10:00 UTC the next day.
                var ttlTicks = TimeSpan.FromHours(24).Ticks;
                // ToList takes a snapshot of the properties so that entries can be removed from
                // dict inside the loop.
                foreach (var prop in dict.Properties().ToList())
                {
                    // A missing timestampTicks reads as 0, and the ts > 0 check means such parcels
                    // never expire.
                    long ts = prop.Value["timestampTicks"]?.Value<long>() ?? 0;
                    if (ts > 0 && (nowTicks - ts) > ttlTicks)
                    {
                        Log.Message($"[Manito] TakeParcel: deleting expired parcel id={prop.Name}");
                        await Http.DeleteAsync($"{DbUrl}/parcels/{prop.Name}.json").ConfigureAwait(false);
                        // The entry leaves the local candidate set even if the server delete
                        // failed, because the response is not checked.
                        dict.Remove(prop.Name);
                    }
                }

                // Prefer parcels addressed specifically to this user.
                var mine = dict.Properties().FirstOrDefault(p =>
                    p.Value["recipientId"]?.ToString() == myUserId);

                JProperty chosen;
                // A parcel addressed to myUserId wins even when the same user sent it, because
                // allowSelf only filters the anonymous pool.
                if (mine != null)
                {
                    chosen = mine;
                }
                else
                {
                    // Otherwise: anyone else's parcel that is NOT addressed to a specific user.
                    var candidates = dict.Properties()
                        .Where(p =>
                            (allowSelf || p.Value["senderId"]?.ToString() != myUserId) &&
                            string.IsNullOrEmpty(p.Value["recipientId"]?.ToString()))
                        .ToList();
                    Log.Message($"[Manito] TakeParcel: candidates={candidates.Count}");
                    // Anonymous parcels have an empty recipientId, since ToJson writes null as an
                    // empty string. If the pool is empty, the pick ends without touching the
                    // server.
                    if (candidates.Count == 0) return null;
                    // UnityEngine.Random.Range with int arguments excludes the upper bound, so
                    // with 3 candidates it picks index 0, 1 or 2.
                    chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                }

                // The parcel is returned only after its server entry is deleted. If the delete
                // fails, the method returns null and the entry stays in the pool.
                var deleteResp = await Http.DeleteAsync($"{DbUrl}/parcels/{chosen.Name}.json").ConfigureAwait(false);
                if (!deleteResp.IsSuccessStatusCode)
                {
                    Log.Warning($"[Manito] TakeParcel delete HTTP {(int)deleteResp.StatusCode}");
                    return null;
                }

                // chosen.Name is the database key and becomes the parcel Id. The cast expects each
                // parcel node to be a JSON object.
                return FromJson(chosen.Name, (JObject)chosen.Value);
            }
            catch (Exception e)
            {
                Log.Error("[Manito] TakeParcelFor failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each item's XML is UTF-8 encoded and then Base64 encoded, so it travels as a plain JSON
        /// string. Null strings are written as empty strings, and FromJson reads them back as
        /// empty, not null.
        /// </summary>
        private static JObject ToJson(ManitoParcel p) => new JObject
        {
            ["senderId"]      = p.SenderId ?? "",
            ["recipientId"]   = p.RecipientId ?? "",
            ["message"]       = p.Message ?? "",
            ["timestampTicks"]= p.TimestampTicks,
            ["items"]         = new JArray(p.Items.Select(i => Convert.ToBase64String(Encoding.UTF8.GetBytes(i.Xml ?? "")))),
        };

        // ---- Delivery ack ----
        // Record that this parcel arrived at its intended recipient.
        public static async Task PostDeliveryAckAsync(string senderId, string parcelId)
        {
            // Writes deliveries/{senderId}/{parcelId}, the node the sender's
            // FetchAndClearDeliveriesAsync reads. A repeated ack for the same parcel overwrites
            // the earlier one, and failures are only logged, never passed to the caller.
            try
            {
                var url     = $"{DbUrl}/deliveries/{senderId}/{parcelId}.json";
                // The JSON is built by hand. Because the tick count is a long, it prints as a
                // valid JSON number, giving for example {"deliveredAtTicks":123}.
                var payload = $"{{\"deliveredAtTicks\":{DateTime.UtcNow.Ticks}}}";
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var res = await Http.PutAsync(url, content).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    int status = (int)res.StatusCode;
                    // Permission errors are reported once per process through _authErrorLogged.
                    // Any other failing status is logged every time.
                    if (status == 401 || status == 403)
                    {
                        if (!_authErrorLogged)
                        {
                            _authErrorLogged = true;
                            Log.Warning($"[Manito] PostDeliveryAck HTTP {status} — Firebase 보안 규칙을 확인하세요 (/deliveries/{{senderId}} 쓰기 권한 필요). 이 경고는 1회만 표시됩니다.");
                        }
                    }
                    else
                        Log.Message($"[Manito] PostDeliveryAck HTTP {status}");
                }
            }
            catch (Exception e)
            {
                Log.Message($"[Manito] PostDeliveryAck failed: {e.Message}");
            }
        }

        // Poll once: fetch all deliveries/{myUserId}/* entries, delete them, return parcel IDs.
        public static async Task<List<string>> FetchAndClearDeliveriesAsync(string myUserId)
        {
            // Starts empty, so every early exit, including an exception partway through the loop,
            // returns the ids gathered so far rather than null.
            var result = new List<string>();
            try
            {
                var url  = $"{DbUrl}/deliveries/{myUserId}.json";
                var resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return result;

                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                    return result;

                var dict = JObject.Parse(raw);
                // Each child key is a parcel id; its value is not inspected.
                foreach (var prop in dict.Properties())
                {
                    // The id is added before the delete, so it is returned whether or not the
                    // delete succeeds.
                    result.Add(prop.Name);
                    var delResp = await Http.DeleteAsync($"{DbUrl}/deliveries/{myUserId}/{prop.Name}.json").ConfigureAwait(false);
                    // Only the first failed delete produces a warning for the lifetime of the
                    // process.
                    if (!delResp.IsSuccessStatusCode && !_deliveryDeleteErrorLogged)
                    {
                        _deliveryDeleteErrorLogged = true;
                        Log.Warning($"[Manito] delivery 삭제 실패 HTTP {(int)delResp.StatusCode} — Firebase 보안 규칙 확인 필요 (/deliveries/{{userId}} 삭제 권한). 이 경고는 1회만 표시됩니다.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning($"[Manito] FetchDeliveries failed: {e.Message}");
            }
            return result;
        }

        // ---- Restore (undo pick) ----
        // Re-publishes a parcel so others can pick it up.
        public static async Task RestoreParcelAsync(ManitoParcel parcel)
        {
            // Makes the same PUT as AddParcelAsync under the parcel's own Id, but records no send
            // event and reports failure only through the log.
            try
            {
                var url     = $"{DbUrl}/parcels/{parcel.Id}.json";
                var json    = ToJson(parcel).ToString(Newtonsoft.Json.Formatting.None);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var res     = await Http.PutAsync(url, content).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                    Log.Warning($"[Manito] RestoreParcel HTTP {(int)res.StatusCode}");
                else
                    Log.Message($"[Manito] Parcel restored to pool (id={parcel.Id}).");
            }
            catch (Exception e)
            {
                Log.Warning($"[Manito] RestoreParcel failed: {e.Message}");
            }
        }

        // ---- TTL sweep ----
        // Scans /parcels and /deliveries, deleting anything past the TTL.
        public static async Task SweepExpiredAsync()
        {
            // ---- Parcels ----
            try
            {
                // If this fetch fails or /parcels is empty, the return exits the whole method, so
                // the deliveries pass below does not run on that call.
                var url  = $"{DbUrl}/parcels.json";
                var resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null") return;

                var dict = JObject.Parse(raw);
                long nowTicks = DateTime.UtcNow.Ticks;
                long ttlTicks = TimeSpan.FromHours(24).Ticks;
                int swept = 0;
                foreach (var prop in dict.Properties())
                {
                    // Parcels without a positive timestampTicks are never swept.
                    long ts = prop.Value["timestampTicks"]?.Value<long>() ?? 0;
                    if (ts > 0 && (nowTicks - ts) > ttlTicks)
                    {
                        // Delete responses are not checked, so swept counts the requests sent, not
                        // confirmed removals.
                        await Http.DeleteAsync($"{DbUrl}/parcels/{prop.Name}.json").ConfigureAwait(false);
                        swept++;
                    }
                }
                if (swept > 0)
                    Log.Message($"[Manito] Swept {swept} expired parcel(s) from server.");
            }
            catch (Exception e)
            {
                Log.Warning($"[Manito] SweepExpired failed: {e.Message}");
            }

            // ---- Deliveries ----
            try
            {
                var url  = $"{DbUrl}/deliveries.json";
                var resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;

                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null") return;

                // Structure: deliveries/{senderId}/{parcelId}/{deliveredAtTicks}
                var root = JObject.Parse(raw);
                long nowTicks = DateTime.UtcNow.Ticks;
                // Acks get a longer limit than parcels: 7 days is 6,048,000,000,000 ticks.
                long ttlTicks = TimeSpan.FromDays(7).Ticks;
                int swept = 0;
                // Walks two levels, user id and then parcel id, and skips any user node that is
                // not an object.
                foreach (var userEntry in root.Properties())
                {
                    if (!(userEntry.Value is JObject userNode)) continue;
                    foreach (var ackEntry in userNode.Properties())
                    {
                        // Reads the deliveredAtTicks value written by PostDeliveryAckAsync. A
                        // missing value counts as 0, and that ack is kept.
                        long ts = ackEntry.Value["deliveredAtTicks"]?.Value<long>() ?? 0;
                        if (ts > 0 && (nowTicks - ts) > ttlTicks)
                        {
                            await Http.DeleteAsync(
                                $"{DbUrl}/deliveries/{userEntry.Name}/{ackEntry.Name}.json")
                                .ConfigureAwait(false);
                            swept++;
                        }
                    }
                }
                if (swept > 0)
                    Log.Message($"[Manito] Swept {swept} expired delivery ack(s) from server.");
            }
            catch (Exception e)
            {
                Log.Warning($"[Manito] SweepDeliveries failed: {e.Message}");
            }
        }

        // ---- Analytics logging ----
        // Log a receive event for admin reward tracking.
        // Every event is stored in logs/{type}/{random key} with its own timestamp,
        // so multiple events per day are preserved individually.
        public static async Task LogReceiveAsync(ManitoParcel parcel, string source)
        {
            // userId comes from the parcel's RecipientId. Unlike the send event, the timestamp
            // here is the time of receipt, not the parcel's own timestamp.
            var payload = new JObject
            {
                ["parcelId"]        = parcel.Id,
                ["userId"]          = parcel.RecipientId ?? "",
                ["senderId"]        = parcel.SenderId ?? "",
                ["source"]          = source,
                ["itemCount"]       = parcel.Items.Count,
                ["hasMessage"]      = !string.IsNullOrEmpty(parcel.Message),
                ["timestampTicks"]  = DateTime.UtcNow.Ticks,
            };
            await LogEventAsync("receives", payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes a single immutable log entry under /logs/{eventType}/{randomKey}.
        /// Each entry is self-contained with its own timestampTicks, so multiple
        /// events per day are all preserved.
        /// </summary>
        private static async Task LogEventAsync(string eventType, JObject payload)
        {
            try
            {
                // A new GUID in N format gives a 32-digit key with no hyphens, so each event gets
                // its own path and a PUT does not overwrite an earlier event.
                var key     = Guid.NewGuid().ToString("N"); // 32-char hex, unique
                var url     = $"{DbUrl}/logs/{eventType}/{key}.json";
                var json    = payload.ToString(Newtonsoft.Json.Formatting.None);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var res     = await Http.PutAsync(url, content).ConfigureAwait(false);
                // Failures are logged and swallowed, so callers carry on as if logging succeeded.
                if (!res.IsSuccessStatusCode)
                    Log.Warning($"[Manito] LogEvent({eventType}) HTTP {(int)res.StatusCode}");
            }
            catch (Exception e)
            {
                Log.Warning($"[Manito] LogEvent failed: {e.Message}");
            }
        }

        private static ManitoParcel FromJson(string id, JObject o)
        {
            // A missing or non-array items field gives an empty list. Each entry is Base64-decoded
            // back to UTF-8 XML, and invalid Base64 throws a FormatException to the caller.
            var items = ((o["items"] as JArray ?? new JArray()).Select(t => new ItemEntry
            {
                Xml = Encoding.UTF8.GetString(Convert.FromBase64String(t.ToString()))
            })).ToList();
            // Values come back exactly as stored, so an anonymous parcel's recipientId is an empty
            // string rather than null, and a missing timestampTicks becomes 0.
            return new ManitoParcel
            {
                Id             = id,
                SenderId       = o["senderId"]?.ToString(),
                RecipientId    = o["recipientId"]?.ToString(),
                Message        = o["message"]?.ToString(),
                TimestampTicks = o["timestampTicks"]?.Value<long>() ?? 0,
                Items          = items,
            };
        }
    }
}
