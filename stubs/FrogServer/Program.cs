// Stand-in for the provider's server (the Frog source behind player_api.php), for development and tests only.
// It serves the catalogue in data.json, checks the accounts there, builds the day's guide, streams the clips in
// media/, serves posters/ and takes password changes. The contract is in ../README.md.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;

namespace FrogServer;

public static class StandIn
{
    /// <summary>Length of the film/episode clip in media/film.mp4 and of one loop of media/live.ts.</summary>
    const int FilmSeconds = 8, LiveSeconds = 60;

    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback) { var i = Array.IndexOf(args, "--" + name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        var app = await Start(Arg("data", Path.Combine(AppContext.BaseDirectory, "data.json")),
            int.Parse(Arg("port", Environment.GetEnvironmentVariable("FROG_PORT") ?? "8765")),
            Arg("state", Path.Combine(Path.GetTempPath(), "frog-standin-state.json")));
        Console.WriteLine("Serwer zastępczy Froga: " + app.Urls.First() + "  (MINELIN_SOURCE=" + app.Urls.First() + ")");
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts the stand-in on 127.0.0.1:port (0 = any free port, see app.Urls). Password changes are kept in
    /// stateFile (accounts only) when one is given, and read back from it on the next start.</summary>
    public static async Task<WebApplication> Start(string dataFile, int port = 0, string? stateFile = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var accounts = (stateFile is not null && File.Exists(stateFile) ? JsonNode.Parse(File.ReadAllText(stateFile))! : data)["accounts"]!.AsArray();
        var root = Path.GetDirectoryName(Path.GetFullPath(dataFile))!;
        string film = Path.Combine(root, "media", "film.mp4"), posters = Path.Combine(root, "posters");
        var live = File.ReadAllBytes(Path.Combine(root, "media", "live.ts"));
        var tag = new EntityTagHeaderValue($"\"{new FileInfo(film).Length:x}-{File.GetLastWriteTimeUtc(film).Ticks:x}\"");
        var connections = new ConcurrentDictionary<string, int>();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();

        JsonObject? Account(string user, string password) { lock (accounts) return accounts.Select(a => a!.AsObject()).FirstOrDefault(a => (string?)a["username"] == user && (string?)a["password"] == password); }
        bool Active(JsonObject account) => (string?)account["status"] == "Active";
        IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json; charset=utf-8", null, status);
        JsonObject? Item(string section, string key, string id) => data[section]!.AsArray().Select(x => x!.AsObject()).FirstOrDefault(x => x[key]?.ToString() == id);
        string Poster(HttpContext context, JsonNode? file) => file is null ? "" : $"{context.Request.Scheme}://{context.Request.Host}/posters/{file}";
        string Base64(JsonNode? text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text?.ToString() ?? ""));
        JsonObject UserInfo(JsonObject account) => new()
        {
            ["username"] = account["username"]!.ToString(), ["auth"] = 1, ["status"] = account["status"]!.ToString(),
            ["exp_date"] = account["exp_date"]?.ToString(), ["is_trial"] = "0", ["max_connections"] = account["max_connections"]?.ToString(),
            ["active_cons"] = connections.GetValueOrDefault(account["username"]!.ToString()).ToString(),
            ["allowed_output_formats"] = new JsonArray("ts", "mp4")
        };

        // Catalogue rows as the provider lists them: numbered, poster paths made absolute, details left for *_info.
        IResult List(HttpContext context, string section)
        {
            var rows = new JsonArray();
            foreach (var item in data[section]!.AsArray())
            {
                var row = item!.DeepClone().AsObject();
                row.Remove("info"); row.Remove("seasons");
                row["num"] = rows.Count + 1;
                foreach (var key in new[] { "stream_icon", "cover" }) if (row[key] is { } file) row[key] = Poster(context, file);
                rows.Add(row);
            }
            return Json(rows);
        }

        IResult Movie(HttpContext context, string id)
        {
            if (Item("vod", "stream_id", id) is not { } item) return Json(new JsonObject { ["info"] = new JsonArray(), ["movie_data"] = new JsonArray() }, 404);
            var info = item["info"]?.DeepClone().AsObject() ?? [];
            info["name"] = item["name"]!.ToString(); info["year"] = item["year"]?.ToString() ?? item["releaseDate"]?.ToString()[..4];
            info["rating"] = item["rating"]?.ToString(); info["duration_secs"] = FilmSeconds; info["duration"] = TimeSpan.FromSeconds(FilmSeconds).ToString();
            if (item["stream_icon"] is { } file) info["movie_image"] = Poster(context, file);
            return Json(new JsonObject
            {
                ["info"] = info,
                ["movie_data"] = new JsonObject { ["stream_id"] = item["stream_id"]!.GetValue<int>(), ["name"] = item["name"]!.ToString(), ["category_id"] = item["category_id"]!.ToString(), ["container_extension"] = "mp4" }
            });
        }

        // Episodes are numbered from the series: id = series*100 + season*10 + episode, seasons sized by "seasons".
        IResult Series(HttpContext context, string id)
        {
            if (Item("series", "series_id", id) is not { } item) return Json(new JsonObject { ["info"] = new JsonArray(), ["episodes"] = new JsonArray() }, 404);
            var (seasons, episodes, series) = (new JsonArray(), new JsonObject(), item["series_id"]!.GetValue<int>());
            var sizes = item["seasons"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
            for (var s = 1; s <= sizes.Length; s++)
            {
                seasons.Add(new JsonObject { ["season_number"] = s, ["name"] = $"Sezon {s}", ["episode_count"] = sizes[s - 1] });
                episodes[s.ToString()] = new JsonArray(Enumerable.Range(1, sizes[s - 1]).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (series * 100 + s * 10 + e).ToString(), ["episode_num"] = e, ["season"] = s, ["container_extension"] = "mp4",
                    ["title"] = $"{item["name"]} - S{s:00}E{e:00}",
                    ["info"] = new JsonObject { ["plot"] = $"Odcinek {e}. sezonu {s}.", ["duration_secs"] = FilmSeconds }
                }).ToArray());
            }
            var info = new JsonObject { ["name"] = item["name"]!.ToString(), ["plot"] = item["plot"]?.ToString(), ["rating"] = item["rating"]?.ToString(), ["releaseDate"] = item["releaseDate"]?.ToString() ?? item["year"]?.ToString() };
            if (item["cover"] is { } file) info["cover"] = Poster(context, file);
            return Json(new JsonObject { ["seasons"] = seasons, ["info"] = info, ["episodes"] = episodes });
        }

        // Today's guide (local midnight to midnight) for the channel's EPG id, its shows repeated in turn; titles and
        // descriptions in Base64 as the provider sends them.
        IResult Guide(string id)
        {
            var listings = new JsonArray();
            var epg = Item("live", "stream_id", id)?["epg_channel_id"]?.ToString();
            if (epg is not null && data["guide"]?[epg] is JsonArray { Count: > 0 } shows)
            {
                var (start, now) = (new DateTimeOffset(DateTime.Today), DateTimeOffset.Now);
                for (var i = 0; start < new DateTimeOffset(DateTime.Today.AddDays(1)); i++)
                {
                    var show = shows[i % shows.Count]!;
                    var stop = start.AddMinutes(show["minutes"]!.GetValue<int>());
                    listings.Add(new JsonObject
                    {
                        ["id"] = (i + 1).ToString(), ["epg_id"] = epg, ["lang"] = "pl", ["title"] = Base64(show["title"]), ["description"] = Base64(show["description"]),
                        ["start"] = start.ToString("yyyy-MM-dd HH:mm:ss"), ["end"] = stop.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["start_timestamp"] = start.ToUnixTimeSeconds().ToString(), ["stop_timestamp"] = stop.ToUnixTimeSeconds().ToString(),
                        ["now_playing"] = start <= now && now < stop ? 1 : 0, ["has_archive"] = 0
                    });
                    start = stop;
                }
            }
            return Json(new JsonObject { ["epg_listings"] = listings });
        }

        IResult ChangePassword(JsonObject account, string replacement)
        {
            if (replacement.Length is < 15 or > 128 || replacement == (string?)account["password"])
                return Json(new JsonObject { ["result"] = false, ["message"] = "Nowe hasło musi mieć od 15 do 128 znaków i różnić się od obecnego." }, 400);
            lock (accounts)
            {
                account["password"] = replacement;
                if (stateFile is not null) File.WriteAllText(stateFile, new JsonObject { ["accounts"] = accounts.DeepClone() }.ToJsonString());
            }
            return Json(new JsonObject { ["result"] = true });
        }

        app.MapMethods("/player_api.php", ["GET", "POST"], async (HttpContext context) =>
        {
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            string Value(string key) => form?[key].FirstOrDefault() ?? context.Request.Query[key].FirstOrDefault() ?? "";
            var action = Value("action");
            if (action == "obvelix_change_password" && HttpMethods.IsGet(context.Request.Method)) return Json(new JsonObject { ["available"] = true, ["min_length"] = 15 });
            var account = Account(Value("username"), Value("password"));
            // Sign-in answers auth 0 for unknown credentials; every other action refuses them with 401, and an account
            // that is not Active with 403.
            if (action == "") return Json(new JsonObject { ["user_info"] = account is null ? new JsonObject { ["auth"] = 0 } : UserInfo(account) });
            if (account is null) return Results.StatusCode(401);
            if (!Active(account)) return Results.StatusCode(403);
            return action switch
            {
                "obvelix_account_status" => Json(new JsonObject { ["user_info"] = UserInfo(account) }),
                "get_live_categories" => Json(data["categories"]!["live"]!.DeepClone()),
                "get_vod_categories" => Json(data["categories"]!["vod"]!.DeepClone()),
                "get_series_categories" => Json(data["categories"]!["series"]!.DeepClone()),
                "get_live_streams" => List(context, "live"),
                "get_vod_streams" => List(context, "vod"),
                "get_series" => List(context, "series"),
                "get_vod_info" => Movie(context, Value("vod_id")),
                "get_series_info" => Series(context, Value("series_id")),
                "get_simple_data_table" => Guide(Value("stream_id")),
                "obvelix_change_password" => ChangePassword(account, Value("new_password")),
                _ => Json(new JsonObject { ["message"] = "Nieznana akcja." }, 400)
            };
        });

        // Streams: live loops media/live.ts until the client leaves (one loop ahead of real time); films and episodes
        // send media/film.mp4 with Range and an ETag. Each open stream counts in the account's active_cons.
        async Task<IResult> Stream(HttpContext context, string kind, string user, string password, string file)
        {
            if (Account(user, password) is not { } account) return Results.StatusCode(401);
            if (!Active(account)) return Results.StatusCode(403);
            var id = Path.GetFileNameWithoutExtension(file);
            var known = kind switch
            {
                "live" => Item("live", "stream_id", id) is not null,
                "movie" => Item("vod", "stream_id", id) is not null,
                _ => int.TryParse(id, out var n) && Item("series", "series_id", (n / 100).ToString())?["seasons"] is JsonArray sizes
                    && n / 10 % 10 is var s && s >= 1 && s <= sizes.Count && n % 10 is var e && e >= 1 && e <= sizes[s - 1]!.GetValue<int>()
            };
            if (!known) return Results.NotFound();
            var name = account["username"]!.ToString();
            connections.AddOrUpdate(name, 1, (_, count) => count + 1);
            try
            {
                if (kind != "live") await Results.File(film, "video/mp4", null, File.GetLastWriteTimeUtc(film), tag, true).ExecuteAsync(context);
                else
                {
                    context.Response.ContentType = "video/mp2t";
                    try
                    {
                        for (var first = true; ; first = false)
                        {
                            await context.Response.Body.WriteAsync(live, context.RequestAborted);
                            await context.Response.Body.FlushAsync(context.RequestAborted);
                            if (!first) await Task.Delay(TimeSpan.FromSeconds(LiveSeconds), context.RequestAborted);
                        }
                    }
                    catch (Exception error) when (error is OperationCanceledException or IOException) { }
                }
            }
            finally { connections.AddOrUpdate(name, 0, (_, count) => count - 1); }
            return Results.Empty;
        }
        foreach (var kind in new[] { "live", "movie", "series" })
            app.MapGet("/" + kind + "/{user}/{password}/{file}", (HttpContext context, string user, string password, string file) => Stream(context, kind, user, password, file));

        app.MapGet("/posters/{file}", (string file) =>
            Path.GetFileName(file) == file && File.Exists(Path.Combine(posters, file)) ? Results.File(Path.Combine(posters, file), "image/png") : Results.NotFound());

        await app.StartAsync();
        return app;
    }
}
