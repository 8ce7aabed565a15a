// Stand-in for the TMS (transport management system) backend that SyreRix talks to, which cannot be had
// here. Written from the app's own calls: the activate endpoints, the home at HomeUrl with its links and
// commands, and every rel the pages follow and every command they post. ASP.NET Core on 127.0.0.1 only.
// State lives in memory (TmsState, seeded from seed.json); each command changes it and later GETs show it.
// Every request but activation needs the JWT that activation issued (401 otherwise); a bad request gets
// 400 with {"Error":{"Message":"..."}}, as the app's client reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static TmsStub.TmsState;

namespace TmsStub
{
    /// <summary>
    /// Every handler runs inside Send under a lock on State, so requests apply one at a time. In
    /// Send, a KeyNotFoundException becomes 404 and a BadRequest becomes 400. Views build objects
    /// whose Links and Commands carry absolute hrefs from the request's scheme and host. The
    /// manifest view offers only the next step for the first stop not yet departed: arrive, then
    /// load at a pickup or empty at a delivery. Commands change State's JSON nodes in place, so
    /// Arrive must precede Load or Deliver, which mark the stop Departed and set the next unstarted
    /// stop to In Transit.
    /// </summary>
    public class TmsServer : IDisposable
    {
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { PropertyNamingPolicy = null };
        static readonly JsonNodeOptions BodyOpts = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        static readonly object[] None = new object[0];

        public TmsState State { get; }
        public WebApplication App { get; }
        /// <summary>
        /// Receives one line per request when set (the command line prints them).
        /// </summary>
        public Action<string> Log { get; set; }
        public string BaseUrl => App.Urls.First();

        public static TmsServer Start(int port, string seedPath = null)
        {
            var server = new TmsServer(new TmsState(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")), port);
            server.App.StartAsync().GetAwaiter().GetResult();
            return server;
        }

        /// <summary>
        /// dotnet run --project stubs/TmsServer [-- --port 5080] [--seed path]; TMS_PORT also sets the port.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("TMS_PORT"), out var p) ? p : 80;
            string seed = null;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--seed") seed = args[i + 1];
            }

            using (var server = Start(port, seed))
            {
                server.Log = Console.WriteLine;
                Console.WriteLine($"TMS stand-in listening on {server.BaseUrl} (activation code {server.State.Root["ActivationCodes"][0]})");
                server.App.WaitForShutdown();
            }
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }

        TmsServer(TmsState state, int port)
        {
            State = state;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            App = builder.Build();
            App.Use(Authorize);

            // The unused CancellationToken keeps ASP.NET from taking a lambda of HttpContext alone for a
            // RequestDelegate, which would drop the result it returns.
            App.MapPost("/activate/code", async (HttpContext r, System.Threading.CancellationToken _) => await Activate(r, "ActivationCode", "ActivationCodes", "An activation code is required.", "The activation code is not valid."));
            App.MapPost("/activate/link", async (HttpContext r, System.Threading.CancellationToken _) => await Activate(r, "ApiToken", "LinkTokens", "The activation link has no token.", "The activation link is not valid."));
            App.MapPost("/activate/upgrade", async (HttpContext r, System.Threading.CancellationToken _) => await Activate(r, "Tokens", "LegacyTokens", "No account tokens were sent.", "None of the account tokens is valid."));

            Get("/", r => Home(r.Request));
            Get("/manifests", r => Trips(r.Request, r.Request.Query.ContainsKey("month")
                ? Items(State.Manifests).Where(m => FirstPickupDate(m)?.Month == int.Parse(r.Request.Query["month"]) && FirstPickupDate(m)?.Year == int.Parse(r.Request.Query["year"]))
                : Items(State.Manifests).Where(m => Flag(m["Active"]))));
            Get("/offers", r => Trips(r.Request, Items(State.Offers)));
            Get("/manifests/{id}", r => ManifestView(r.Request, Manifest(r)));
            Get("/manifests/{id}/pay-items", r => new { PayItems = Manifest(r)["PayItems"] });
            Get("/manifests/{id}/deductions", r => new { Deductions = Items(Manifest(r)["Deductions"]).Select(d => new { DeductionType = d["DeductionType"], Currency = d["Currency"], Amount = Money(d["Amount"], d["Currency"]) }) });
            Get("/manifests/{id}/advance", r => Advance(r.Request, Manifest(r)));
            Post("/manifests/{id}/advance", (r, body) => TakeAdvance(Manifest(r)));
            Get("/manifests/{id}/documents", r => Documents(r.Request, Manifest(r)));
            Get("/manifests/{id}/documents/{doc}", r => Download(Find(Manifest(r)["Documents"], "ID", Id(r, "doc"))));
            Get("/manifests/{id}/stops/{stop}", r => StopView(r.Request, Manifest(r), Stop(r)));
            Get("/manifests/{id}/stops/{stop}/contact", r => new { Contact = Stop(r)["Contact"] ?? throw new KeyNotFoundException() });
            Get("/manifests/{id}/stops/{stop}/notes", r => new { Notes = Notes(Order(Manifest(r), Stop(r))) });
            Get("/manifests/{id}/stops/{stop}/arrive", r => ArriveView(r.Request, Manifest(r), Stop(r)));
            Post("/manifests/{id}/stops/{stop}/arrive", (r, body) => Arrive(Manifest(r), Stop(r), body));
            Get("/manifests/{id}/stops/{stop}/load", r => LoadView(r.Request, Manifest(r), Stop(r)));
            Post("/manifests/{id}/stops/{stop}/load", (r, body) => Load(Manifest(r), Stop(r), body));
            Get("/manifests/{id}/stops/{stop}/empty", r => EmptyView(r.Request, Manifest(r), Stop(r)));
            Post("/manifests/{id}/stops/{stop}/empty", (r, body) => Deliver(Manifest(r), Stop(r), body));
            Get("/manifests/{id}/stops/{stop}/document", r => DocumentForm(r.Request, Manifest(r), Stop(r)));
            App.MapPost("/manifests/{id}/stops/{stop}/document", async (HttpContext r, System.Threading.CancellationToken _) =>
            {
                var form = await r.Request.ReadFormAsync();
                var file = form.Files["Images"];
                var bytes = new MemoryStream();
                if (file != null) await file.CopyToAsync(bytes);
                return Send(() => Upload(Manifest(r), Stop(r), form, file?.FileName, bytes.ToArray()));
            });
            Post("/orders/{id}/notes", (r, body) => AddNotes(Items(State.Manifests).SelectMany(m => Items(m["Orders"])).FirstOrDefault(o => Num(o["OrderID"]) == Id(r, "id")) ?? throw new KeyNotFoundException(), body));
            Post("/offers/{id}/reject", (r, body) => Reject(Find(State.Offers, "ID", Id(r, "id")), body));
            Get("/drivers/{id}", r => DriverView(r.Request, Driver(r)));
            Get("/drivers/{id}/service-history", r => new { ServiceHistories = Items(Driver(r)["ServiceHistories"]).Select(h => WithLinks(h)), Links = None, Commands = None });
            Post("/drivers/{id}/in-service", (r, body) => ConfirmInService(Driver(r), body));
            Get("/drivers/{id}/out-of-service", r => OutOfServiceForm(r.Request, Driver(r)));
            Post("/drivers/{id}/out-of-service", (r, body) => RequestOutOfService(Driver(r), body));
            Post("/carriers/{id}/tracking/enable", (r, body) => SetTracking(Find(State.Carriers, "ID", Id(r, "id")), true, body));
            Post("/carriers/{id}/tracking/disable", (r, body) => SetTracking(Find(State.Carriers, "ID", Id(r, "id")), false, body));
            Post("/positions", (r, body) => AddPosition(body));
            Post("/device", (r, body) => { State.Root["DeviceInfo"] = body?.DeepClone() ?? throw new BadRequest("No device information was sent."); return null; });
            Post("/heartbeat", (r, body) => { State.Heartbeats.Add(Date(DateTime.UtcNow)); return null; });
            App.MapPost("/device/logs", async (HttpContext r, System.Threading.CancellationToken _) =>
            {
                var form = await r.Request.ReadFormAsync();
                var file = form.Files["logs"];
                var text = file == null ? null : await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
                return Send(() =>
                {
                    if (text == null) throw new BadRequest("No log file was sent.");
                    State.LogUploads.Add(new JsonObject { ["FileName"] = file.FileName, ["Text"] = text, ["Args"] = form["args"].ToString(), ["Received"] = Date(DateTime.UtcNow) });
                    return null;
                });
            });
        }

        // ---- plumbing ----

        class BadRequest : Exception
        {
            public BadRequest(string message) : base(message) { }
        }

        async Task Authorize(HttpContext context, Func<Task> next)
        {
            var path = context.Request.Path.Value;
            if (!path.StartsWith("/activate/"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                DateTime? issued;
                lock (State)
                {
                    issued = header.StartsWith("Bearer ") ? State.CheckJwt(header.Substring(7)) : null;
                    // A token older than JwtRefreshHours is replaced, which the client picks up from Set-Authorization.
                    if (issued != null && issued < DateTime.UtcNow.AddHours(-Num(State.Root["JwtRefreshHours"])))
                    {
                        context.Response.Headers["Set-Authorization"] = State.IssueJwt();
                    }
                }

                if (issued == null)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = new { Message = "The device is not activated." } }));
                    Log?.Invoke($"{context.Request.Method} {path} -> 401");
                    return;
                }
            }

            await next();
            Log?.Invoke($"{context.Request.Method} {path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        }

        void Get(string pattern, Func<HttpContext, object> view)
        {
            App.MapGet(pattern, (HttpContext r) => Send(() => view(r)));
        }

        void Post(string pattern, Func<HttpContext, JsonNode, object> command)
        {
            App.MapPost(pattern, async (HttpContext r, System.Threading.CancellationToken _) =>
            {
                var text = await new StreamReader(r.Request.Body).ReadToEndAsync();
                var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, BodyOpts);
                return Send(() => command(r, body));
            });
        }

        IResult Send(Func<object> handler)
        {
            lock (State)
            {
                try
                {
                    var result = handler() ?? new JsonObject();
                    return result as IResult ?? Results.Text(JsonSerializer.Serialize(result, Opts), "application/json");
                }
                catch (KeyNotFoundException)
                {
                    return Results.NotFound();
                }
                catch (BadRequest e)
                {
                    return Results.Text(JsonSerializer.Serialize(new { Error = new { Message = e.Message } }), "application/json", statusCode: 400);
                }
            }
        }

        static object Link(HttpRequest r, string rel, string path, string warn = null)
        {
            return new { Rel = rel, Href = $"{r.Scheme}://{r.Host}{path}", Method = "GET", Warn = warn };
        }

        static object Command(HttpRequest r, string rel, string path)
        {
            return new { Rel = rel, Href = $"{r.Scheme}://{r.Host}{path}", Method = "POST" };
        }

        static IEnumerable<JsonObject> Items(JsonNode array)
        {
            return array?.AsArray().Select(x => x.AsObject()) ?? Enumerable.Empty<JsonObject>();
        }

        static JsonObject Find(JsonNode array, string key, int id)
        {
            return Items(array).FirstOrDefault(x => Num(x[key]) == id) ?? throw new KeyNotFoundException();
        }

        static int Id(HttpContext r, string name)
        {
            return int.TryParse((string)r.Request.RouteValues[name], out var id) ? id : throw new KeyNotFoundException();
        }

        static string Text(JsonNode node)
        {
            return node is JsonValue v && v.TryGetValue(out string s) ? s : null;
        }

        static bool Flag(JsonNode node)
        {
            return node is JsonValue v && v.TryGetValue(out bool b) && b;
        }

        static object Money(JsonNode amount, JsonNode currency)
        {
            return new { Amount = (decimal)Num(amount), Currency = Text(currency) };
        }

        JsonObject Manifest(HttpContext r)
        {
            var id = Id(r, "id");
            return Items(State.Manifests).Concat(Items(State.Offers)).FirstOrDefault(m => Num(m["ID"]) == id) ?? throw new KeyNotFoundException();
        }

        JsonObject Stop(HttpContext r)
        {
            return Find(Manifest(r)["Stops"], "ManifestStop", Id(r, "stop"));
        }

        JsonObject Driver(HttpContext r)
        {
            return Find(State.Drivers, "ID", Id(r, "id"));
        }

        static JsonObject Order(JsonObject manifest, JsonObject stop)
        {
            return Items(manifest["Orders"]).FirstOrDefault(o => Num(o["OrderNumber"]) == Num(stop["OrderNumber"]));
        }

        static bool IsPickup(JsonObject stop)
        {
            return Text(stop["EventType"]).Contains("Pick Up");
        }

        static DateTime? FirstPickupDate(JsonObject manifest)
        {
            return ParseDate(Items(manifest["Stops"]).FirstOrDefault(IsPickup)?["Scheduled"]);
        }

        static IEnumerable<JsonObject> Notes(JsonObject order)
        {
            return Items(order?["Notes"]).Where(n => !Flag(n["IsDeleted"]));
        }

        string DriverName()
        {
            return Text(State.Drivers[0]["Name"]);
        }

        static JsonObject WithLinks(JsonObject item)
        {
            var copy = item.DeepClone().AsObject();
            copy["Links"] = new JsonArray();
            copy["Commands"] = new JsonArray();
            return copy;
        }

        // ---- activation and home ----

        async Task<IResult> Activate(HttpContext r, string field, string validKey, string missing, string invalid)
        {
            var text = await new StreamReader(r.Request.Body).ReadToEndAsync();
            var sent = JsonNode.Parse(text, BodyOpts)?[field];
            var values = sent is JsonArray a ? a.Select(Text).ToArray() : new[] { Text(sent) };
            return Send(() =>
            {
                if (values.All(string.IsNullOrWhiteSpace)) throw new BadRequest(missing);
                if (!values.Any(v => State.Root[validKey].AsArray().Any(x => Text(x) == v?.Trim()))) throw new BadRequest(invalid);
                return new { HomeUrl = $"{r.Request.Scheme}://{r.Request.Host}/", Jwt = State.IssueJwt() };
            });
        }

        object Home(HttpRequest r)
        {
            var home = State.Root["Home"];
            var links = new Dictionary<string, string> { ["Manifests"] = "/manifests", ["GetPlanOffers"] = "/offers", ["TrimbleMaps"] = "/maps/trimble", ["DefaultMapsApp"] = "/maps/default" };
            var commands = new Dictionary<string, string> { ["AddPosition"] = "/positions", ["UpdateDeviceInfo"] = "/device", ["UploadDeviceLogs"] = "/device/logs" };
            return new
            {
                Links = home["Links"].AsArray().Select(x => Link(r, Text(x), links[Text(x)], Text(home["Warn"]?[Text(x)]))),
                Commands = home["Commands"].AsArray().Select(x => Command(r, Text(x), commands[Text(x)])),
                Carriers = Items(State.Carriers).Select(c =>
                {
                    var on = Flag(c["IsTrackingEnabled"]);
                    var tracking = !on ? Command(r, "EnableTracking", $"/carriers/{c["ID"]}/tracking/enable")
                        : Flag(c["AllowDisableTracking"]) ? Command(r, "DisableTracking", $"/carriers/{c["ID"]}/tracking/disable") : null;
                    return new
                    {
                        CarrierID = c["ID"],
                        CarrierName = c["CarrierName"],
                        Links = c["DriverID"] == null ? None : new[] { Link(r, "GetDriver", $"/drivers/{c["DriverID"]}") },
                        Commands = tracking == null ? None : new[] { tracking },
                        Tracking = new { IsTrackingEnabled = on },
                        CanEnableOrDisableTracking = Flag(c["CanEnableOrDisableTracking"]),
                    };
                }),
                Preferences = home["Preferences"],
            };
        }

        object SetTracking(JsonObject carrier, bool on, JsonNode body)
        {
            if (!on && !Flag(carrier["AllowDisableTracking"])) throw new BadRequest("Tracking cannot be disabled for this carrier. Contact dispatch.");
            if (!on && string.IsNullOrWhiteSpace(Text(body?["Reason"]))) throw new BadRequest("A reason is required to disable tracking.");
            carrier["IsTrackingEnabled"] = on;
            carrier["TrackingDisabledReason"] = on ? null : Text(body["Reason"]);
            return null;
        }

        object AddPosition(JsonNode body)
        {
            var address = body?["Location"]?["Address"];
            if (address?["Lat"] == null || address["Lng"] == null) throw new BadRequest("The position has no coordinates.");
            State.Positions.Add(new JsonObject { ["Lat"] = Num(address["Lat"]), ["Lng"] = Num(address["Lng"]), ["PositionDateTime"] = body["PositionDateTime"]?.DeepClone(), ["Received"] = Date(DateTime.UtcNow) });
            return null;
        }

        // ---- manifests ----

        object Trips(HttpRequest r, IEnumerable<JsonObject> manifests)
        {
            var trips = manifests.OrderBy(FirstPickupDate).Select(m =>
            {
                var stops = Items(m["Stops"]);
                Func<JsonObject, object> brief = s => s == null ? null : new { City = s["Address"]["City"], State = s["Address"]["State"], ScheduledDateTime = s["Scheduled"], ArriveDateTime = s["Arrived"] };
                return new
                {
                    ID = m["ID"],
                    ManifestNumber = m["ManifestNumber"],
                    Account = State.Root["Account"],
                    OrderNumbers = Items(m["Orders"]).Select(o => o["OrderNumber"]),
                    Links = new[] { Link(r, "Manifest", $"/manifests/{m["ID"]}") },
                    Commands = None,
                    Status = m["Status"],
                    DateTime = stops.FirstOrDefault(IsPickup)?["Scheduled"],
                    Timezone = State.Root["Timezone"],
                    ManifestRate = Rate(r, m),
                    FirstPickup = brief(stops.FirstOrDefault(IsPickup)),
                    LastDelivery = brief(stops.LastOrDefault(s => !IsPickup(s) && Num(s["OrderNumber"]) > 0)),
                };
            }).ToList();
            return new { TripsTotal = trips.Count, Trips = trips, Links = None, Commands = None };
        }

        object Rate(HttpRequest r, JsonObject m)
        {
            var rate = m["Rate"];
            return rate == null ? null : new
            {
                PayAmount = Money(rate["PayAmount"], rate["Currency"]),
                Status = rate["Status"],
                IsPosted = Flag(rate["IsPosted"]),
                Links = new[] { Link(r, "GetSettlementLineItems", $"/manifests/{m["ID"]}/pay-items"), Link(r, "GetDeductions", $"/manifests/{m["ID"]}/deductions") },
            };
        }

        /// <summary>
        /// The stop the driver works on next: the first one not yet departed.
        /// </summary>
        static JsonObject CurrentStop(JsonObject m)
        {
            return Items(m["Stops"]).FirstOrDefault(s => Text(s["StopStatus"]) != "Departed");
        }

        object ManifestView(HttpRequest r, JsonObject m)
        {
            var id = Num(m["ID"]);
            var isOffer = State.Offers.Contains(m);
            var links = new List<object>();
            if (m["Documents"] != null) links.Add(Link(r, "GetDocuments", $"/manifests/{id}/documents"));
            if (m["Advance"] != null) links.Add(Link(r, "GetPayAdvance", $"/manifests/{id}/advance"));
            var current = CurrentStop(m);
            if (current != null && !isOffer)
            {
                var path = $"/manifests/{id}/stops/{current["ManifestStop"]}";
                links.Add(Text(current["StopStatus"]) != "Arrived" ? Link(r, "GetArrive", path + "/arrive")
                    : IsPickup(current) ? Link(r, "GetLoad", path + "/load") : Link(r, "GetEmpty", path + "/empty"));
            }

            return new
            {
                ManifestHeader = new { ManifestID = id, ManifestNumber = m["ManifestNumber"], Status = m["Status"], LoadedDistance = m["LoadedDistance"], EmptyDistance = m["EmptyDistance"], DistanceUnit = m["DistanceUnit"] },
                Stops = Items(m["Stops"]).Select(s => new
                {
                    ManifestStop = s["ManifestStop"],
                    OrderNumber = s["OrderNumber"],
                    EventType = s["EventType"],
                    StopStatus = s["StopStatus"],
                    Location = new { Name = s["Name"], CityState = $"{s["Address"]["City"]}, {s["Address"]["State"]}", Scheduled = s["Scheduled"], Timezone = State.Root["Timezone"] },
                    NoteCount = Notes(Order(m, s)).Count(),
                    Links = new[] { Link(r, "GetStop", $"/manifests/{id}/stops/{s["ManifestStop"]}") },
                    Commands = None,
                }),
                Movements = Items(m["Orders"]).Select(o => new
                {
                    OrderID = o["OrderID"],
                    OrderNumber = o["OrderNumber"],
                    Notes = o["Notes"],
                    Attributes = o["Attributes"],
                    Links = None,
                    Commands = isOffer ? None : new[] { Command(r, "AddNote", $"/orders/{o["OrderID"]}/notes") },
                }),
                Orders = Items(m["Orders"]).Select(o => new { OrderID = o["OrderID"], OrderNumber = o["OrderNumber"], CustomerName = o["CustomerName"], ReferenceNumbers = o["ReferenceNumbers"] }),
                ManifestRate = Rate(r, m),
                PlanOffer = !isOffer ? null : new
                {
                    EmptyStartAtLocation = m["EmptyStartAtLocation"],
                    RejectReasons = State.Root["RejectReasons"],
                    Links = None,
                    Commands = new[] { Command(r, "RejectPlanOffer", $"/offers/{id}/reject") },
                },
                Links = links,
                Commands = None,
            };
        }

        object Reject(JsonObject offer, JsonNode body)
        {
            var reason = Items(State.Root["RejectReasons"]).FirstOrDefault(x => body?["Reason"] != null && Num(x["ID"]) == Num(body["Reason"]));
            if (reason == null) throw new BadRequest("You must specify a reason.");
            State.Offers.Remove(offer);
            State.RejectedOffers.Add(new JsonObject { ["Offer"] = offer, ["Reason"] = reason.DeepClone(), ["Note"] = Text(body["Note"]) });
            return null;
        }

        object AddNotes(JsonObject order, JsonNode body)
        {
            var notes = body?["Notes"] as JsonArray;
            if (notes == null || notes.Any(n => string.IsNullOrWhiteSpace(Text(n?["NoteText"])))) throw new BadRequest("A note needs its text.");
            foreach (var note in notes)
            {
                AddNote(order, Text(note["NoteText"]), (int)Num(note["Priority"]), Text(note["Color"]));
            }

            return null;
        }

        void AddNote(JsonObject order, string text, int priority = 2079, string color = null)
        {
            order["Notes"].AsArray().Add(new JsonObject
            {
                ["ID"] = State.NextId("ID"), ["NoteText"] = text, ["Priority"] = priority, ["NoteColor"] = color,
                ["IsDeleted"] = false, ["CreatedBy"] = DriverName(), ["CreatedDateTime"] = Date(DateTime.UtcNow),
            });
        }

        // ---- pay ----

        object Advance(HttpRequest r, JsonObject m)
        {
            var advance = m["Advance"] ?? throw new KeyNotFoundException();
            var allowed = Num(advance["Allowed"]);
            var taken = Items(m["Deductions"]).Where(d => Flag(d["Advance"])).Sum(d => Num(d["Amount"]));
            return new
            {
                Manifest = new { ID = m["ID"], Name = m["ManifestNumber"].ToString() },
                DeductionTotalAllowed = (decimal)allowed,
                DeductionTotal = (decimal)taken,
                DeductionAvailable = (decimal)(allowed - taken),
                DeductionCurrency = advance["Currency"],
                Links = None,
                Commands = allowed - taken >= Num(advance["Step"]) ? new[] { Command(r, "PayAdvance", $"/manifests/{m["ID"]}/advance") } : None,
            };
        }

        object TakeAdvance(JsonObject m)
        {
            var advance = m["Advance"] ?? throw new KeyNotFoundException();
            var taken = Items(m["Deductions"]).Where(d => Flag(d["Advance"])).Sum(d => Num(d["Amount"]));
            if (Num(advance["Allowed"]) - taken < Num(advance["Step"])) throw new BadRequest("No advance is available on this manifest.");
            m["Deductions"].AsArray().Add(new JsonObject { ["DeductionType"] = "Pay Advance", ["Amount"] = Num(advance["Step"]), ["Currency"] = Text(advance["Currency"]?["Name"]), ["Advance"] = true });
            return null;
        }

        // ---- documents ----

        object Documents(HttpRequest r, JsonObject m)
        {
            return new
            {
                Paperwork = Items(m["Documents"]).Select(d => new
                {
                    FileName = d["FileName"], Order = d["Order"], Manifest = m["ManifestNumber"], Type = d["Type"], Audited = d["Audited"], OnInvoice = d["OnInvoice"],
                    Source = d["Source"], CreatedBy = d["CreatedBy"], CreatedByDateTime = d["CreatedByDateTime"], Timezone = State.Root["Timezone"], Comment = d["Comment"],
                    Links = new[] { Link(r, "DocumentDownload", $"/manifests/{m["ID"]}/documents/{d["ID"]}") },
                    Commands = None,
                }),
            };
        }

        static IResult Download(JsonObject document)
        {
            var name = Text(document["FileName"]);
            var bytes = Text(document["Content"]) is string content ? Convert.FromBase64String(content) : new byte[0];
            return Results.File(bytes, name.EndsWith(".pdf") ? "application/pdf" : "image/jpeg", name);
        }

        object DocumentForm(HttpRequest r, JsonObject m, JsonObject stop)
        {
            return new
            {
                Order = new { OrderNumber = stop["OrderNumber"], ManifestNumber = m["ManifestNumber"] },
                Document = new { OriginalFileSize = 0, Comment = "" },
                DocumentTypes = State.Root["DocumentTypes"],
                Links = None,
                Commands = new[] { Command(r, "UploadDocument", $"/manifests/{m["ID"]}/stops/{stop["ManifestStop"]}/document") },
            };
        }

        object Upload(JsonObject m, JsonObject stop, IFormCollection form, string fileName, byte[] bytes)
        {
            var type = Items(State.Root["DocumentTypes"]).FirstOrDefault(t => int.TryParse(form["PaperworkType"], out var id) && Num(t["ID"]) == id);
            if (type == null) throw new BadRequest("A document type is required.");
            if (bytes.Length == 0) throw new BadRequest("A document image is required.");
            m["Documents"].AsArray().Add(new JsonObject
            {
                ["ID"] = State.NextId("ID"), ["FileName"] = fileName, ["Order"] = Num(stop["OrderNumber"]), ["Type"] = Text(type["Name"]), ["Audited"] = false,
                ["OnInvoice"] = form["ShowOnInvoice"] == "true", ["Source"] = "Mobile", ["CreatedBy"] = DriverName(), ["CreatedByDateTime"] = Date(DateTime.UtcNow),
                ["Comment"] = form["Comment"].ToString(), ["ImageSource"] = form["ImageSource"].ToString(), ["Content"] = Convert.ToBase64String(bytes),
            });
            return null;
        }

        // ---- stops and their events ----

        object StopView(HttpRequest r, JsonObject m, JsonObject stop)
        {
            var path = $"/manifests/{m["ID"]}/stops/{stop["ManifestStop"]}";
            var order = Order(m, stop);
            return new
            {
                OrderNumber = stop["OrderNumber"],
                ManifestNumber = m["ManifestNumber"],
                Stop = new
                {
                    ManifestStop = stop["ManifestStop"], EventType = stop["EventType"], StopStatus = stop["StopStatus"], Name = stop["Name"], Address = stop["Address"],
                    Scheduled = stop["Scheduled"], Earliest = stop["Earliest"], Latest = stop["Latest"], Arrived = stop["Arrived"], ProofOfDelivery = stop["ProofOfDelivery"],
                    Contact = stop["Contact"] == null ? null : new { Name = stop["Contact"]["Name"], Links = new[] { Link(r, "GetCustomerContact", path + "/contact") } },
                    Notes = Notes(order),
                },
                BOL = order?["BOLs"] ?? new JsonArray(),
                Links = new[] { Link(r, "GetUploadDocument", path + "/document"), Link(r, "GetStopNotes", path + "/notes") },
                Commands = None,
            };
        }

        object Summary(HttpRequest r, JsonObject m, JsonObject stop)
        {
            var order = Order(m, stop);
            var bols = Items(order?["BOLs"]).ToList();
            var orderStops = Items(m["Stops"]).Where(s => Num(s["OrderNumber"]) == Num(stop["OrderNumber"])).ToList();
            Func<JsonObject, object> brief = s => new
            {
                Name = s["Name"], StopEvent = s["EventType"], Address = s["Address"], ContactName = s["Contact"]?["Name"], ContactPhoneNumber = s["Contact"]?["Phone"], Timezone = State.Root["Timezone"],
                BillOfLading = new { Pieces = bols.Sum(b => Num(b["Pieces"])), PieceType = bols.FirstOrDefault()?["PieceType"], Weight = bols.Sum(b => Num(b["Weight"])), WeightUnit = bols.FirstOrDefault()?["WeightUnit"] },
            };
            var address = stop["Address"];
            return new
            {
                OrderNumber = stop["OrderNumber"],
                MovementNumber = new { MovementNumber = order?["OrderID"] },
                ManifestNumber = m["ManifestNumber"],
                Pickups = orderStops.Where(IsPickup).Select(brief),
                Deliveries = orderStops.Where(s => !IsPickup(s)).Select(brief),
                Address = address,
                StopEvent = stop["EventType"],
                Location = new { ID = stop["ManifestStop"], Name = stop["Name"], Address = address },
                Pieces = bols.Sum(b => Num(b["Pieces"])),
                Weight = bols.Sum(b => Num(b["Weight"])),
                ReferenceNumber = Items(order?["ReferenceNumbers"]).FirstOrDefault()?["ReferenceNumber"],
                OrderCustomerName = order?["CustomerName"],
                StopContact = stop["Contact"],
                ScheduledDateTime = stop["Scheduled"],
                EarliestDateTime = stop["Earliest"],
                LatestDateTime = stop["Latest"],
                StopVerb = IsPickup(stop) ? "Pick Up" : "Delivery",
                LastEvent = Items(m["Stops"]).Last() == stop,
                Assets = new
                {
                    Vehicle = new { ID = State.Drivers[0]["Vehicle"]["ID"], Name = State.Drivers[0]["Vehicle"]["VehicleNumber"] },
                    Trailers = Items(State.Drivers[0]["Trailers"]).Select(t => new { ID = t["ID"], Name = t["TrailerNumber"] }),
                },
                Links = None,
                Commands = None,
            };
        }

        object ArriveView(HttpRequest r, JsonObject m, JsonObject stop)
        {
            var path = $"/manifests/{m["ID"]}/stops/{stop["ManifestStop"]}";
            return new
            {
                ReasonsLate = new { Flag = DateTime.UtcNow > (ParseDate(stop["Latest"]) ?? DateTime.MaxValue), Options = State.Root["ReasonsLate"] },
                Event = new { ReasonLate = 0, DateTime = Date(DateTime.UtcNow) },
                Summary = Summary(r, m, stop),
                Links = new[] { Link(r, "GetStopNotes", path + "/notes") },
                Location = new { ID = stop["ManifestStop"], Name = stop["Name"], Address = stop["Address"] },
                Commands = new[] { Command(r, "Arrive", path + "/arrive") },
            };
        }

        object LoadView(HttpRequest r, JsonObject m, JsonObject stop)
        {
            var path = $"/manifests/{m["ID"]}/stops/{stop["ManifestStop"]}";
            var order = Order(m, stop);
            return new
            {
                Event = new
                {
                    DateTime = Date(DateTime.UtcNow),
                    BOLs = Items(order?["BOLs"]).Select(b => new
                    {
                        BillOfLadingID = b["BillOfLadingID"],
                        BillOfLadingNumber = b["BOLReferenceNumber"],
                        Ordered = new { Pieces = b["Pieces"], PieceType = b["PieceType"], Weight = b["Weight"], WeightUnit = b["WeightUnit"], Length = b["Length"], Width = b["Width"], Height = b["Height"], DimensionUnit = b["DimensionUnit"] },
                        Actual = new { Pieces = b["ActualPieces"], PieceType = b["PieceType"], Weight = b["ActualWeight"], WeightUnit = b["WeightUnit"], Length = b["ActualLength"], Width = b["ActualWidth"], Height = b["ActualHeight"], DimensionUnit = b["DimensionUnit"] },
                        Parts = None,
                    }),
                },
                Summary = Summary(r, m, stop),
                Links = new[] { Link(r, "GetStopNotes", path + "/notes") },
                Commands = new[] { Command(r, "Loaded", path + "/load") },
                Notes = Notes(order),
                PieceTypes = State.Root["PieceTypes"],
                WeightUnits = State.Root["WeightUnits"],
                DimensionUnits = State.Root["DimensionUnits"],
            };
        }

        object EmptyView(HttpRequest r, JsonObject m, JsonObject stop)
        {
            var path = $"/manifests/{m["ID"]}/stops/{stop["ManifestStop"]}";
            return new
            {
                Event = new { ProofOfDelivery = stop["ProofOfDelivery"], DateTime = Date(DateTime.UtcNow) },
                Summary = Summary(r, m, stop),
                Links = new[] { Link(r, "GetStopNotes", path + "/notes") },
                Commands = new[] { Command(r, "Empty", path + "/empty") },
            };
        }

        object Arrive(JsonObject m, JsonObject stop, JsonNode body)
        {
            if (Text(stop["StopStatus"]) == "Arrived" || Text(stop["StopStatus"]) == "Departed") throw new BadRequest("The stop has already been arrived at.");
            if (body?["DateTime"] == null) throw new BadRequest("The arrival time is required.");
            stop["StopStatus"] = "Arrived";
            stop["Arrived"] = body["DateTime"].DeepClone();
            stop["ArriveEvent"] = body.DeepClone();
            Event(m, stop, body, "Arrival");
            return null;
        }

        object Load(JsonObject m, JsonObject stop, JsonNode body)
        {
            if (Text(stop["StopStatus"]) != "Arrived" || !IsPickup(stop)) throw new BadRequest("The stop is not ready to be loaded.");
            var bols = Items(Order(m, stop)?["BOLs"]).ToList();
            var sent = body?["BOLs"] as JsonArray;
            if (sent == null || sent.Any(b => bols.All(x => Num(x["BillOfLadingID"]) != Num(b?["BillOfLadingID"])))) throw new BadRequest("Unknown bill of lading.");
            foreach (var b in sent)
            {
                var bol = bols.First(x => Num(x["BillOfLadingID"]) == Num(b["BillOfLadingID"]));
                foreach (var field in new[] { "Pieces", "Weight", "Length", "Width", "Height" })
                {
                    bol["Actual" + field] = Num(b[field]);
                }

                bol["IsPickedUp"] = true;
            }

            stop["LoadEvent"] = body.DeepClone();
            Depart(m, stop);
            Event(m, stop, body, "Load");
            return null;
        }

        object Deliver(JsonObject m, JsonObject stop, JsonNode body)
        {
            if (Text(stop["StopStatus"]) != "Arrived") throw new BadRequest("The stop is not ready to be delivered.");
            if (string.IsNullOrWhiteSpace(Text(body?["ProofOfDelivery"]))) throw new BadRequest("Proof of delivery is required.");
            stop["ProofOfDelivery"] = Text(body["ProofOfDelivery"]);
            stop["Signature"] = Text(body["Signature"]);
            stop["Delivered"] = body["DateTime"]?.DeepClone();
            Depart(m, stop);
            Event(m, stop, body, "Delivery");
            return null;
        }

        /// <summary>
        /// Completes the stop; the next stop not yet started becomes In Transit.
        /// </summary>
        static void Depart(JsonObject m, JsonObject stop)
        {
            stop["StopStatus"] = "Departed";
            var next = Items(m["Stops"]).FirstOrDefault(s => string.IsNullOrEmpty(Text(s["StopStatus"])));
            if (next != null) next["StopStatus"] = "In Transit";
        }

        /// <summary>
        /// An event's note joins the order's notes, and its vehicle position the positions.
        /// </summary>
        void Event(JsonObject m, JsonObject stop, JsonNode body, string name)
        {
            var order = Order(m, stop);
            if (order != null && !string.IsNullOrWhiteSpace(Text(body["Note"]))) AddNote(order, $"{name}: {Text(body["Note"])}");
            var position = body["VehicleLatLng"];
            if (position != null) State.Positions.Add(new JsonObject { ["Lat"] = Num(position["Lat"]), ["Lng"] = Num(position["Lng"]), ["PositionDateTime"] = body["DateTime"]?.DeepClone(), ["Received"] = Date(DateTime.UtcNow) });
        }

        // ---- driver ----

        static JsonObject ServiceStatus(JsonObject driver)
        {
            if (driver["ServiceStatus"] == null) return null;
            var status = Items(driver["ServiceHistories"]).FirstOrDefault()?.DeepClone().AsObject() ?? new JsonObject();
            foreach (var field in driver["ServiceStatus"].AsObject())
            {
                status[field.Key] = field.Value?.DeepClone();
            }

            return status;
        }

        static bool CanConfirmInService(JsonObject driver)
        {
            return Flag(driver["ServiceStatus"]?["OutService"]) || !Flag(driver["ServiceStatus"]?["IsConfirmed"]);
        }

        object DriverView(HttpRequest r, JsonObject d)
        {
            return new
            {
                DriverNumber = d["DriverNumber"], Name = d["Name"], Vehicle = d["Vehicle"], Trailers = d["Trailers"], Email = d["Email"], Cell = d["Cell"],
                ServiceStatus = ServiceStatus(d),
                Links = new[] { Link(r, "GetDriverServiceHistory", $"/drivers/{d["ID"]}/service-history"), Link(r, "GetRequestOutOfService", $"/drivers/{d["ID"]}/out-of-service") },
                Commands = CanConfirmInService(d) ? new[] { Command(r, "ConfirmInService", $"/drivers/{d["ID"]}/in-service") } : None,
            };
        }

        object ConfirmInService(JsonObject d, JsonNode body)
        {
            if (!CanConfirmInService(d)) throw new BadRequest("You are already in service.");
            var now = Date(DateTime.UtcNow);
            var position = body?["form"]?["data"];
            var history = Items(d["ServiceHistories"]).FirstOrDefault();
            if (history != null && !Flag(history["IsConfirmed"]))
            {
                history["IsConfirmed"] = true;
                history["ConfirmedAt"] = now;
                history["ConfirmedBy"] = Text(d["Name"]);
                history["CanDriverConfirmInService"] = false;
                history["InServiceDate"] = now;
                if (position != null)
                {
                    history["InServiceLat"] = Num(position["lat"]);
                    history["InServiceLng"] = Num(position["lng"]);
                }
            }

            d["ServiceStatus"] = new JsonObject { ["OutService"] = false, ["IsFuture"] = false, ["IsConfirmed"] = true };
            return null;
        }

        object OutOfServiceForm(HttpRequest r, JsonObject d)
        {
            var today = DateTime.UtcNow.Date;
            return new
            {
                Reasons = State.Root["OutOfServiceReasons"],
                OutServiceDate = Date(today.AddDays(1).AddHours(17)),
                InServiceDate = Date(today.AddDays(3).AddHours(13)),
                Links = None,
                Commands = new[] { Command(r, "RequestOutOfService", $"/drivers/{d["ID"]}/out-of-service") },
            };
        }

        object RequestOutOfService(JsonObject d, JsonNode body)
        {
            var reason = Items(State.Root["OutOfServiceReasons"]).FirstOrDefault(x => body?["Reason"] != null && Num(x["ID"]) == Num(body["Reason"] is JsonObject o ? o["ID"] : body["Reason"]));
            if (reason == null) throw new BadRequest("A reason is required.");
            var outDate = ParseDate(body["OutServiceDate"]);
            var inDate = ParseDate(body["InServiceDate"]);
            if (outDate == null || inDate == null) throw new BadRequest("The out of service and in service dates are required.");
            if (inDate <= outDate) throw new BadRequest("The in service date must be after the out of service date.");
            var record = new JsonObject
            {
                ["ID"] = State.NextId("ID"), ["OutServiceDate"] = Date(outDate.Value), ["InServiceDate"] = Date(inDate.Value),
                ["Reason"] = reason.DeepClone(), ["ServiceReason"] = Text(reason["Name"]), ["StatusNote"] = Text(body["Note"]),
                ["RequestStatus"] = 0, ["IsConfirmed"] = false, ["ConfirmedAt"] = null, ["ConfirmedBy"] = null, ["CanDriverConfirmInService"] = false,
            };
            // Without a place, the driver goes out and comes back where the last service period ended.
            var last = Items(d["ServiceHistories"]).FirstOrDefault();
            foreach (var field in new[] { "OutServiceCity", "OutServiceState", "InServiceCity", "InServiceState" })
            {
                record[field] = Text(body[field]) ?? Text(last?[field.EndsWith("City") ? "InServiceCity" : "InServiceState"]);
            }

            d["ServiceHistories"].AsArray().Insert(0, record);
            var future = outDate > DateTime.UtcNow;
            d["ServiceStatus"] = new JsonObject { ["OutService"] = !future, ["IsFuture"] = future, ["IsConfirmed"] = future };
            return null;
        }
    }
}
