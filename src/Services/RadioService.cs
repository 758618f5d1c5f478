/*
 * Runs a loopback HTTP server through which a browser page starts, stops and sets the volume of
 * internet radio, and relays the chosen station's audio to a WPF MediaPlayer. A background accept
 * loop hands each request to the thread pool. Control requests are checked, routed and answered
 * with a JSON status, while stream requests are copied from the upstream station by the relay.
 * Play only accepts URLs found in a cached station list, which is refetched with rate limits.
 * State shared by request threads, media callbacks and the open watchdog sits under one lock, and
 * player calls are marshalled to the dispatcher with a timeout.
 */
using System.IO;
using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;

namespace L2Launcher.Services;

/// <summary>
/// The launcher's built-in radio host.
///
/// At startup the launcher listens on 127.0.0.1:9021 and serves:
///
///   /radio/status              - what is playing, the volume, any error        {"ok", "playing", "name", "url", "volume", "state", "error"}
///   /radio/play?url=U[&name=N] - start a station. U must appear in the station list, otherwise 403
///   /radio/stop                - stop playback
///   /radio/volume?v=0..100     - set the volume (applied at once, remembered across restarts)
///   /radio/stream/&lt;token&gt;       - the relay URL MediaPlayer actually opens; it copies audio through
///                                to the upstream station (loopback only, re-shuffled on every play)
///
/// Everything else on port 9021 is refused; Access-Control-Allow-Origin: * is only sent on control
/// replies so the dashboard can call them.
///
/// Audio goes through MediaPlayer. The relay exists because MediaPlayer cannot send an HTTP
/// User-Agent, and several stream hosts refuse requests without one - the relay supplies
/// SelleNoLauncher/1.1.
///
/// Threading: the HTTP handling runs on background threads; everything that touches MediaPlayer (or
/// would) is marshalled to the WPF dispatcher. If the launcher window stops pumping messages for 5 s a
/// request fails with an error reply instead of hanging.
/// </summary>
public sealed class RadioService : IDisposable
{
    // Loopback only. 9021 is fixed on purpose - the site's radio script hard-codes it.
    public const int DefaultPort = 9021;

    // {"stations": [{"url": ..., "name": ...}, ...]}
    public const string StationListUrl = "https://downloads.selleno.example/port/radio/stations.json";
    /// <summary>
    /// With a list cached, an unlisted URL triggers at most one refetch per 10 minutes; with no
    /// list yet, a retry is allowed every minute (see FetchDue).
    /// </summary>
    static readonly TimeSpan StationListMaxAge = TimeSpan.FromMinutes(10);
    static readonly TimeSpan StationListRetryWhenMissing = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Bounds the station list download and also, in ProxyStreamAsync, the wait for an upstream
    /// station's response headers.
    /// </summary>
    static readonly TimeSpan StationListTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long a request thread waits for the dispatcher before RunOnDispatcher gives up and the
    /// request is answered with 503.
    /// </summary>
    static readonly TimeSpan DispatcherTimeout = TimeSpan.FromSeconds(5);
    // No audio this long after Open() (station unreachable, unsupported format) is an error, not "loading".
    static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Limit for RequestSize, which counts the raw URL plus every header name and value with 4
    /// extra per header; anything larger gets 413.
    /// </summary>
    const int MaxRequestBytes = 4096;
    /// <summary>
    /// Station names from the query or from the list are cut to this many characters before they
    /// reach the state and the log.
    /// </summary>
    const int MaxNameLength = 120;

    /// <summary>
    /// Dispatcher of the thread that owns the MediaPlayer; the player, its callbacks and the
    /// watchdog timer all run there.
    /// </summary>
    readonly Dispatcher _dispatcher;
    readonly HttpClient _http;        // station list: normal HttpClient defaults
    readonly HttpClient _streamHttp;  // stream relay: custom UA, automatic decompression disabled
    readonly string _prefix;          // http://127.0.0.1:9021/

    /// <summary>
    /// Writes go to the launcher's shared log file under the local application data folder;
    /// RadioLog creates the folder if needed.
    /// </summary>
    readonly RadioLog _log = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelleNo", "launcher.log"));

    // The localhost stream relay. Each play() generates a new unguessable token and opens
    // prefix+"radio/stream/"+token, which maps to the upstream URL accepted by the stations.json check.
    // A new play cancels the previous stream's upstream request.
    CancellationTokenSource _proxyCts;
    /// <summary>
    /// Token and upstream are set together in Play and cleared together by StopPlayback and the
    /// watchdog, always under _stateLock; an empty token never matches because ProxyStreamAsync
    /// requires a non-empty one.
    /// </summary>
    string _proxyToken = "";
    string _proxyUpstream = "";

    // Shared by the HTTP threads, the MediaPlayer callbacks and the watchdog. Everything that reads or
    // writes more than one field goes through _stateLock.
    readonly object _stateLock = new();
    /// <summary>
    /// Play sets opening; MediaOpened moves opening to playing; MediaFailed, a relay failure before
    /// any byte, or the watchdog sets error; MediaEnded moves playing to stopped; StopPlayback
    /// resets to stopped.
    /// </summary>
    string _state = "stopped";   // stopped | opening | playing | error
    string _name = "";           // station name of the current/last play ("" when stopped)
    string _url = "";            // its URL ("" when stopped)
    string _error = "";
    /// <summary>
    /// Loaded from LauncherSettings in the constructor and written back by SetVolume; the player
    /// receives it as a 0..1 fraction, so 40 becomes 0.4.
    /// </summary>
    int _volume;

    // Station list cache, keyed by NormalizeUrl.
    readonly object _stationLock = new();
    /// <summary>
    /// Held for a whole fetch, so concurrent callers queue; a non-forced caller that gets in
    /// afterwards rechecks FetchDue and returns, because the first fetch just stamped
    /// _lastFetchAttempt.
    /// </summary>
    readonly object _fetchLock = new(); // one fetch at a time
    /// <summary>
    /// Replaced wholesale by a successful fetch and never edited in place, so a lookup sees either
    /// the complete old list or the complete new one.
    /// </summary>
    Dictionary<string, (string Url, string Name)> _stations = new(StringComparer.Ordinal);
    bool _haveStations;
    /// <summary>
    /// MinValue makes the first FetchDue check true; the stamp is taken before each download, so
    /// failed attempts count too.
    /// </summary>
    DateTime _lastFetchAttempt = DateTime.MinValue; // when, rate-limits retries while the list is unreachable

    HttpListener _listener;
    Thread _thread;
    /// <summary>
    /// Set by Dispose before the listener is stopped, so ListenLoop treats the resulting GetContext
    /// exception as shutdown and not as an error.
    /// </summary>
    volatile bool _stopping;

    // UI-thread only (Play/StopPlayback/media callbacks run there via the dispatcher).
    MediaPlayer _player;
    DispatcherTimer _openWatchdog;
    /// <summary>
    /// Token of the play the watchdog is guarding; cleared when the stream opens, fails, is stopped
    /// or times out.
    /// </summary>
    string _openWatchdogToken = "";

    /// <summary>
    /// Ok lets Route play the station, Unknown becomes 403, and ListUnavailable (no list was ever
    /// fetched) becomes 503.
    /// </summary>
    enum StationCheck { Ok, Unknown, ListUnavailable }

    public RadioService(Dispatcher dispatcher, int port = DefaultPort)
    {
        _dispatcher = dispatcher;
        // Only this exact prefix is registered with HttpListener, so requests addressed to another
        // host name or port never reach Handle.
        _prefix = $"http://127.0.0.1:{port}/";

        // Station list: a normal client with a bounded timeout.
        _http = new HttpClient { Timeout = StationListTimeout };
        // Station list requests identify the launcher with this User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SelleNoLauncher/1.1 (radio)");

        // Stream relay: automatic decompression OFF - ICY streams may advertise a content encoding that
        // the payload does not really have.
        _streamHttp = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            UseDefaultCredentials = false,
            UseCookies = false,
            AllowAutoRedirect = true,
        })
        { Timeout = Timeout.InfiniteTimeSpan }; // per-request token + launcher-exit cancellation only
        // The relay sends the same User-Agent upstream, which is what MediaPlayer itself cannot
        // do.
        _streamHttp.DefaultRequestHeaders.UserAgent.ParseAdd("SelleNoLauncher/1.1 (radio)");

        // The remembered volume is applied on the first play.
        _volume = LauncherSettings.RadioVolume;
    }

    /// <summary>null when the listener started; otherwise why it did not (port taken), for the log.</summary>
    public string ListenerError { get; private set; }

    // ----------------------------------------------------------------- lifecycle

    public void Start()
    {
        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            // Writes to a client that has gone away throw, so a relay whose player dropped the
            // connection stops copying; Handle and the relay catch the failure and close.
            listener.IgnoreWriteExceptions = false;
            listener.Start();
            _listener = listener;
            // A background thread does not keep the process alive if Dispose is never called.
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = "radio-http" };
            _thread.Start();
            _log.Write($"listening on {_prefix} (volume {_volume})");
        }
        catch (Exception ex)
        {
            // Another launcher may already own the port - that is not an error worth a dialog, the page
            // just keeps working with the copy of the launcher that won.
            ListenerError = ex.Message;
            // The listener stays null in this case, so ListenLoop never runs and Dispose skips it.
            _log.Write($"cannot listen on {_prefix}: {ex.Message} (is another launcher already running?)");
        }

        // Fetch the station list in the background; a failure is logged and retried later.
        _ = Task.Run(() => FetchStations(force: true));
    }

    /// <summary>Stop the listener thread, stop playback and release the HTTP client.</summary>
    public void Dispose()
    {
        // Must come before Stop: Stop wakes GetContext with an exception, and the flag lets the
        // loop exit quietly.
        _stopping = true;
        try { _listener?.Stop(); _listener?.Close(); }
        catch { /* listener torn down anyway */ }
        // Waits at most one second for the accept loop; a stuck thread is left behind, being a
        // background thread.
        try { _thread?.Join(1000); }
        catch { /* listening thread is background */ }

        // Playback lives on the dispatcher thread; closing the player has to happen there. If the
        // window is already gone this is a no-op.
        try { RunOnDispatcher(() => _player?.Close()); } catch { /* dispatcher may be shutting down */ }

        lock (_stateLock)
        {
            // Cancels the current relay's upstream read so its response closes before the HTTP
            // clients are disposed.
            _proxyCts?.Cancel();
        }
        _http.Dispose();
        _streamHttp.Dispose();
        _log.Write("radio host stopped");
    }

    // -------------------------------------------------------------- HTTP server

    /// <summary>Accept loop; exits when the listener is stopped (Dispose).</summary>
    void ListenLoop()
    {
        while (!_stopping)
        {
            HttpListenerContext ctx;
            try
            {
                // Blocks until a request arrives or the listener is stopped.
                ctx = _listener.GetContext();
            }
            catch (Exception ex)
            {
                if (_stopping)
                    break;
                _log.Write("listener: " + ex.Message);
                // A listener that is no longer listening cannot recover; otherwise wait 250 ms so
                // a repeating error does not spin the loop.
                if (_listener == null || !_listener.IsListening)
                {
                    _log.Write("listener closed; radio host is off");
                    break;
                }
                Thread.Sleep(250);
                continue;
            }
            try
            {
                // A slow request must never hold up the next connection.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
            catch (Exception ex)
            {
                _log.Write("dispatch: " + ex.Message);
                try { ctx.Response.Abort(); }
                catch { }
            }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        // RawUrl keeps the query string, for example "/radio/volume?v=40"; it is split further
        // below.
        var path = req.RawUrl ?? "/";
        // Start as a 500 reply; every branch below and both catch blocks overwrite status and
        // body.
        var status = 500;
        string body = Err("internal error");

        // Stream requests skip the control checks and headers; a stream path from a non-loopback
        // address or with another method falls through and gets 403, 405 or 404.
        if (path.StartsWith("/radio/stream/", StringComparison.Ordinal) &&
            req.RemoteEndPoint != null && IPAddress.IsLoopback(req.RemoteEndPoint.Address) &&
            (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(req.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase)))
        {
            // The task is not awaited: the relay owns and closes the response itself, and
            // returning here skips the reply code below.
            _ = ProxyStreamAsync(ctx, path["/radio/stream/".Length..]);
            return;
        }

        try
        {
            // Control plane; nothing on the page needs credentials, so * is enough.
            res.AddHeader("Access-Control-Allow-Origin", "*");
            // Every change also updates /radio/status; no 200 should ever be remembered by a cache.
            res.AddHeader("Cache-Control", "no-store");

            // HttpListener only binds the loopback prefix, and this also refuses any request whose
            // peer address is not loopback.
            if (req.RemoteEndPoint == null || !IPAddress.IsLoopback(req.RemoteEndPoint.Address))
            {
                status = 403; body = Err("local only");
            }
            else if (string.Equals(req.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                // Preflight for the custom headers a browser attaches to the call (Cache-Control, ...).
                res.AddHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
                res.AddHeader("Access-Control-Allow-Headers", "*");
                res.AddHeader("Access-Control-Max-Age", "600");
                // A null body makes the finally block send an empty reply with Content-Length 0.
                status = 204; body = null;
            }
            else if (!string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                status = 405; body = Err("method not allowed");
            }
            else if (req.HasEntityBody || req.ContentLength64 > 0)
            {
                // Control calls carry everything in the query string, so any body is refused.
                status = 400; body = Err("request body not allowed");
            }
            else if (RequestSize(req) > MaxRequestBytes)
            {
                status = 413; body = Err("request too large");
            }
            else
            {
                // For "/radio/play?url=X&name=Y" the path is "/radio/play" and the query
                // "url=X&name=Y"; without a '?' the query is empty.
                var q = path.IndexOf('?');
                var p = q < 0 ? path : path[..q];
                var query = q < 0 ? "" : path[(q + 1)..];
                (status, body) = Route(p, ParseQuery(query));
            }
        }
        catch (InvalidOperationException ex) // launcher window busy: answer without touching MediaPlayer state
        {
            // RunOnDispatcher throws this type when the window stays busy for 5 s; its message,
            // "launcher busy", becomes the error field.
            status = 503; body = Err(ex.Message);
        }
        catch (Exception ex) // one bad request must not kill the server
        {
            _log.Write($"request {Shorten(path)}: {ex}");
            status = 500; body = Err("internal error");
        }
        finally
        {
            try
            {
                res.StatusCode = status;
                // Replies without a body (204 preflight) send no Content-Type.
                if (body == null)
                {
                    res.ContentLength64 = 0;
                }
                else
                {
                    res.ContentType = "application/json; charset=utf-8";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    res.ContentLength64 = bytes.Length;
                    res.OutputStream.Write(bytes, 0, bytes.Length);
                }
                // Close sends the reply; if the client has already gone, the catch below aborts
                // the connection.
                res.Close();
            }
            catch (Exception ex) // client gone mid-reply
            {
                _log.Write("response: " + ex.Message);
                try { res.Abort(); }
                catch { }
            }
            // Every control request is logged with its final status, even when sending the reply
            // failed.
            _log.Write($"{req.HttpMethod} {Shorten(path)} -> {status}");
        }
    }

    (int Status, string Body) Route(string path, Dictionary<string, string> q)
    {
        // "/radio/stop/" matches like "/radio/stop"; the length check keeps a bare "/" as it is.
        if (path.Length > 1)
            path = path.TrimEnd('/');

        switch (path)
        {
            case "/radio/status":
                return (200, StatusJson());

            case "/radio/play":
                if (!q.TryGetValue("url", out var rawUrl) || string.IsNullOrWhiteSpace(rawUrl))
                    return (400, Err("missing url"));

                // A URL has to be a station from the fetched list.
                var check = CheckStation(rawUrl.Trim(), out var listedUrl, out var listedName);
                if (check == StationCheck.ListUnavailable)
                    return (503, Err("station list unavailable"));
                if (check == StationCheck.Unknown)
                    return (403, Err("unknown station")); // deliberately says nothing about the URL

                // A non-blank name in the query wins over the list's name, which itself falls back
                // to the URL when the list gives none.
                var name = q.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n)
                    ? n.Trim()
                    : listedName;
                if (name.Length > MaxNameLength)
                    name = name[..MaxNameLength];
                Play(listedUrl, name);
                return (200, StatusJson());

            case "/radio/stop":
                StopPlayback();
                return (200, StatusJson());

            case "/radio/volume":
                // No clamping here: "v=150", "v=-1" or "v=abc" all return 400 and leave the volume
                // unchanged.
                if (!q.TryGetValue("v", out var rawV) || !int.TryParse(rawV.Trim(), out var v) || v is < 0 or > 100)
                    return (400, Err("bad volume (v=0..100)"));
                SetVolume(v);
                return (200, StatusJson());

            default:
                return (404, Err("not found"));
        }
    }

    static int RequestSize(HttpListenerRequest req)
    {
        var size = req.RawUrl?.Length ?? 0;
        foreach (var key in req.Headers.AllKeys)
            size += (key?.Length ?? 0) + (req.Headers[key]?.Length ?? 0) + 4;
        return size;
    }

    /// <summary>?a=b&amp;c=d into a dictionary; last one wins, values percent-decoded.</summary>
    static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '&' happens before decoding, so "url=a%26b&name=x+y" yields url "a&b" and
        // name "x y"; keys ignore case, so "URL" matches "url".
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            var val = eq < 0 ? "" : pair[(eq + 1)..];
            try { d[Decode(key)] = Decode(val); }
            catch { /* malformed escape; a bad pair is just dropped */ }
        }
        return d;
    }

    /// <summary>
    /// '+' is turned into a space before unescaping, so a literal plus has to be sent as %2B.
    /// </summary>
    static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    /// <summary>
    /// Keeps long URLs and tokens from bloating log lines: at most 200 characters plus "...".
    /// </summary>
    static string Shorten(string s) => s.Length > 200 ? s[..200] + "..." : s;

    /// <summary>
    /// Loopback relay for MediaPlayer: opens the token-scoped upstream HTTP stream and copies audio
    /// through as it arrives. Content decompression is disabled on purpose: some stations advertise a
    /// compressed stream even though the payload is really an ICY/MP3 stream.
    /// </summary>
    async Task ProxyStreamAsync(HttpListenerContext ctx, string token)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        string upstream;
        CancellationToken ct;
        lock (_stateLock)
        {
            // Token, upstream and cancellation are read together under the lock; a stale or empty
            // token gets an empty upstream and an already-cancelled token.
            var valid = token.Length > 0 && token == _proxyToken && _proxyCts is { IsCancellationRequested: false };
            upstream = valid ? _proxyUpstream : "";
            ct = valid ? _proxyCts.Token : new CancellationToken(true);
        }
        if (upstream.Length == 0)
        {
            // Stale/shuffled relay URL (user switched stations): 404 quietly, MediaPlayer just closes.
            try { res.StatusCode = 404; res.Close(); }
            catch { }
            _log.Write(req.HttpMethod + " /radio/stream/" + Shorten(token) + " -> 404 (no such stream)");
            return;
        }

        // Stays 0 until a byte is written, which decides below whether a failure marks the play as
        // an error.
        long relayed = 0; // bytes copied to MediaPlayer; after the first one, failures are just a truncated stream
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, upstream);
            // Plain byte stream: no ICY metadata blocks mixed into the audio.
            request.Headers.TryAddWithoutValidation("Icy-MetaData", "0");
            // The 10 s limit only covers receiving headers; the body reads below use ct alone, so
            // a playing stream can run indefinitely until a new play, stop, watchdog or Dispose
            // cancels it.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(StationListTimeout);

            using var response = await _streamHttp
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connectCts.Token)
                .ConfigureAwait(false);
            // A non-success upstream status throws before anything is written, so it reaches the
            // catch with relayed at 0.
            response.EnsureSuccessStatusCode();

            var contentType = response.Content.Headers.ContentType?.ToString();
            res.StatusCode = 200;
            // Falls back to audio/mpeg when the station sends no content type.
            res.ContentType = string.IsNullOrEmpty(contentType) ? "audio/mpeg" : contentType;
            res.AddHeader("Cache-Control", "no-store");
            // A live stream has no known length, so the reply is chunked.
            res.SendChunked = true;

            // HEAD: answer with the upstream headers only, no body.
            if (string.Equals(req.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                res.Close();
                _log.Write("HEAD /radio/stream -> 200 (" + res.ContentType + ")");
                return;
            }

            _log.Write($"relay start: {upstream} ({res.ContentType})");
            using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[16 * 1024];
            // Ends on cancellation or when the upstream stream reports end of data with a
            // zero-byte read.
            while (!ct.IsCancellationRequested)
            {
                var read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0)
                    break;
                await res.OutputStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                relayed += read;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Write($"relay error after {relayed} bytes: {ex.Message}");
            if (relayed == 0)
            {
                // Nothing reached the player yet: report the failure if this stream is still being opened.
                lock (_stateLock)
                {
                    // Only the current play may be flipped to error, and only while it is still
                    // opening; an already playing or replaced play is left alone.
                    if (token == _proxyToken && _state == "opening")
                    {
                        _state = "error";
                        _error = "stream unavailable: " + ex.Message;
                    }
                }
            }
        }
        finally
        {
            // Every path that got an upstream ends here, so MediaPlayer's connection is always
            // closed or aborted.
            try { res.Close(); }
            catch { try { res.Abort(); } catch { } }
            _log.Write($"relay end: {relayed} bytes");
        }
    }

    // ------------------------------------------------------------ /radio/status

    string StatusJson()
    {
        string state, name, url, error;
        int volume;
        // All fields are copied under one lock so a reply never mixes two plays, such as a new
        // name with an old URL.
        lock (_stateLock)
        {
            state = _state;
            name = _name;
            url = _url;
            error = _error;
            volume = _volume;
        }
        // Properties serialize in declaration order, for example
        // {"ok":true,"playing":false,"name":"","url":"","volume":40,"state":"stopped","error":""}.
        return JsonSerializer.Serialize(new
        {
            ok = true,
            playing = state == "playing",
            name,
            url,
            volume,
            state,
            error,
        });
    }

    /// <summary>
    /// Every failure reply uses this shape, and the HTTP status carries the kind of failure.
    /// </summary>
    static string Err(string message) =>
        JsonSerializer.Serialize(new { ok = false, error = message });

    // ---------------------------------------------------------- station list

    StationCheck CheckStation(string url, out string listedUrl, out string listedName)
    {
        // Lookups use the same normalized key the list was stored under, so the caller's spelling
        // only has to normalize to the same form.
        var key = NormalizeUrl(url);
        if (TryLookup(key, out listedUrl, out listedName))
            return StationCheck.Ok;

        // Not (yet) in the cached list: the station may have been added since the last fetch. Refetch
        // only when FetchDue() allows it, and never more than one request at a time.
        FetchStations(force: false);
        if (TryLookup(key, out listedUrl, out listedName))
            return StationCheck.Ok;

        bool haveList;
        lock (_stationLock) { haveList = _haveStations; }
        // A list that was fetched once stays valid through later failed fetches, so only a
        // never-fetched list yields ListUnavailable.
        return haveList ? StationCheck.Unknown : StationCheck.ListUnavailable;
    }

    bool TryLookup(string key, out string listedUrl, out string listedName)
    {
        lock (_stationLock)
        {
            if (_stations.TryGetValue(key, out var station))
            {
                listedUrl = station.Url;
                listedName = station.Name;
                return true;
            }
        }
        listedUrl = "";
        listedName = "";
        return false;
    }

    /// <summary>
    /// Download and parse the list. Unless forced, at most one attempt per StationListMaxAge while a
    /// list is cached, StationListRetryWhenMissing while there is no list yet. A failed fetch keeps the
    /// previous list.
    /// </summary>
    void FetchStations(bool force)
    {
        lock (_fetchLock)
        {
            if (!force && !FetchDue())
                return;
            lock (_stationLock)
            {
                // Stamped before the download so a failing or slow fetch also counts toward the
                // retry interval.
                _lastFetchAttempt = DateTime.UtcNow;
            }

            try
            {
                using var cts = new CancellationTokenSource(StationListTimeout);
                // Blocks the calling thread; the token cancels the download after 10 s.
                var json = _http.GetStringAsync(StationListUrl, cts.Token).GetAwaiter().GetResult();
                // A malformed document throws here, so the catch keeps the previous list and
                // _haveStations unchanged.
                var stations = ParseStations(json);
                lock (_stationLock)
                {
                    _stations = stations;
                    _haveStations = true;
                }
                _log.Write($"station list: {stations.Count} stations");
            }
            catch (Exception ex)
            {
                bool had;
                lock (_stationLock) { had = _haveStations; }
                _log.Write("station list fetch failed: " + ex.Message + (had ? " (keeping the previous list)" : ""));
            }
        }
    }

    bool FetchDue()
    {
        lock (_stationLock)
        {
            // With a list cached and the last attempt 4 minutes ago, 4 < 10 and no fetch is due;
            // without a list, 4 >= 1 and one is due.
            var age = _haveStations ? StationListMaxAge : StationListRetryWhenMissing;
            return DateTime.UtcNow - _lastFetchAttempt >= age;
        }
    }

    static Dictionary<string, (string Url, string Name)> ParseStations(string json)
    {
        var d = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        // A document without a "stations" array fails the whole fetch, while bad entries inside it
        // are only skipped.
        if (!doc.RootElement.TryGetProperty("stations", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new FormatException("stations.json has no 'stations' array");
        foreach (var entry in arr.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
                continue;
            if (!entry.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String)
                continue;
            // Entries without a string URL or with a blank one are skipped silently.
            var url = (u.GetString() ?? "").Trim();
            if (url.Length == 0)
                continue;
            var name = entry.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String
                ? (nm.GetString() ?? "").Trim()
                : "";
            // Duplicate URLs keep the last entry; the key is normalized but the stored URL keeps
            // the list's trimmed spelling.
            d[NormalizeUrl(url)] = (url, name.Length == 0 ? url : name);
        }
        return d;
    }

    /// <summary>
    /// Lookup key: trims and, for an absolute http(s) URL, uses its canonical absolute form. Good enough
    /// for "does this exact station URL exist in the list" - it is not a general URL normalizer.
    /// </summary>
    static string NormalizeUrl(string s)
    {
        s = s.Trim();
        if (Uri.TryCreate(s, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
        {
            return u.AbsoluteUri;
        }
        // Other strings, relative or with another scheme, are compared as trimmed text only.
        return s;
    }

    /// <summary>
    /// Read under the lock like every other state access.
    /// </summary>
    public string State
    {
        get { lock (_stateLock) { return _state; } }
    }

    // ----------------------------------------------------------------- playback

    /// <summary>Stop whatever is playing and start this station. Safe to call from any thread.</summary>
    public void Play(string url, string name)
    {
        RunOnDispatcher(() =>
        {
            // The player and its event handlers are created on the first play and reused
            // afterwards.
            var player = GetPlayer();
            string token;
            try
            {
                // Closing first drops the old relay connection, whose token is replaced below.
                player.Close();  // drop the previous stream before opening the next
                // A fresh 32-hex-digit token per play means the old relay URL answers 404 from now
                // on.
                token = Guid.NewGuid().ToString("N");
                lock (_stateLock)
                {
                    _state = "opening";
                    _url = url;
                    _name = name;
                    _error = "";
                    // Cancelling the previous relay's source ends its copy loop before the new
                    // upstream is stored.
                    _proxyCts?.Cancel();
                    _proxyCts = new CancellationTokenSource();
                    _proxyToken = token;
                    _proxyUpstream = url;
                }
                // MediaPlayer opens the loopback relay URL, never the station itself.
                player.Open(new Uri(_prefix + "radio/stream/" + token, UriKind.Absolute));
                player.Volume = _volume / 100.0;
                player.Play();
                // Armed with the same token as the relay, so a timeout from an older play cannot
                // touch this one.
                ArmOpenWatchdog(token);
                _log.Write($"play: {name} <{url}>");
            }
            catch (Exception ex)
            {
                // Failures here, such as a bad URI or player error, go straight to error without a
                // watchdog.
                lock (_stateLock)
                {
                    _state = "error";
                    _error = ex.Message;
                }
                _log.Write("play failed: " + ex.Message);
            }
        });
    }

    /// <summary>Stop playback (also called when the window closes). Already stopped: no-op.</summary>
    public void StopPlayback()
    {
        RunOnDispatcher(() =>
        {
            // Disarmed first so a pending timeout cannot report an error for a play that was
            // stopped.
            DisarmOpenWatchdog();
            try
            {
                _player?.Stop();
                _player?.Close();
            }
            catch (Exception ex)
            {
                _log.Write("stop: " + ex.Message);
            }
            // Clearing the token and cancelling the relay makes any further request for the old
            // stream URL answer 404.
            lock (_stateLock)
            {
                _state = "stopped";
                _url = "";
                _name = "";
                _error = "";
                _proxyCts?.Cancel();
                _proxyToken = "";
                _proxyUpstream = "";
            }
            _log.Write("stop");
        });
    }

    /// <summary>Set the volume (0..100), apply it to the player at once and remember it across restarts.</summary>
    public void SetVolume(int volume)
    {
        // Route already limits v to 0..100; the clamp covers direct callers, so 130 becomes 100.
        volume = Math.Clamp(volume, 0, 100);
        lock (_stateLock)
        {
            _volume = volume;
        }
        // Persisted immediately, even when no player exists yet.
        LauncherSettings.RadioVolume = volume;
        // Without a player the value is applied on the next play.
        RunOnDispatcher(() =>
        {
            // Without a player the value is only stored; Play applies it on the next start.
            if (_player != null)
                _player.Volume = volume / 100.0;
        });
        _log.Write($"volume {volume}");
    }

    // The only media layer at runtime; created on first play.
    MediaPlayer GetPlayer()
    {
        if (_player != null)
            return _player;

        var p = new MediaPlayer();
        p.MediaOpened += (_, _) =>
        {
            // MediaOpened means audio arrived in time, so the watchdog stops.
            DisarmOpenWatchdog();
            lock (_stateLock)
            {
                // A stale callback (player reused after an error) must not flip a fresh "error" to playing.
                if (_state == "opening")
                    _state = "playing";
            }
            _log.Write("media opened");
        };
        p.MediaFailed += (_, e) =>
        {
            DisarmOpenWatchdog();
            // Falls back to a fixed message when MediaPlayer supplies no exception.
            var message = e.ErrorException?.Message ?? "playback failed";
            lock (_stateLock)
            {
                _state = "error";
                _error = message;
            }
            _log.Write("media failed: " + message);
        };
        p.MediaEnded += (_, _) =>
        {
            // Internet radio never ends on its own; report it as stopped.
            lock (_stateLock)
            {
                // Only a playing stream becomes stopped; an error or a new opening is left as it
                // is.
                if (_state == "playing")
                    _state = "stopped";
            }
            _log.Write("media ended");
        };
        _player = p;
        return p;
    }

    void ArmOpenWatchdog(string token)
    {
        // The timer is created once, on the dispatcher, and reused for every play.
        if (_openWatchdog == null)
        {
            _openWatchdog = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = OpenTimeout };
            _openWatchdog.Tick += (_, _) => OpenWatchdogTick();
        }
        _openWatchdogToken = token;
        // Stop then Start restarts the full 20 s interval even when an earlier play was still
        // being timed.
        _openWatchdog.Stop();
        _openWatchdog.Start();
    }

    void DisarmOpenWatchdog()
    {
        _openWatchdog?.Stop();
        _openWatchdogToken = "";
    }

    /// <summary>
    /// Fires OpenTimeout after Open when the clip never produced audio (station unreachable, format
    /// Media Foundation cannot decode): stop it and report, so the dashboard stops saying "loading".
    /// </summary>
    void OpenWatchdogTick()
    {
        // One-shot: the timer is stopped on every tick and rearmed only by the next play.
        _openWatchdog?.Stop();
        var token = _openWatchdogToken;
        _openWatchdogToken = "";

        lock (_stateLock)
        {
            // Nothing happens when the guarded play was replaced, stopped or has already left
            // opening.
            if (token.Length == 0 || token != _proxyToken || _state != "opening")
                return; // the stream opened in time (or was replaced) - nothing to do
        }
        try
        {
            _player?.Stop();
            _player?.Close();
        }
        catch (Exception ex)
        {
            _log.Write("watchdog stop: " + ex.Message);
        }
        var error = $"no audio within {OpenTimeout.TotalSeconds:0} s (unsupported format or missing Windows codec)";
        lock (_stateLock)
        {
            _state = "error";
            _error = error;
            // The relay for the failed play is cancelled and its URL stops resolving, as in
            // StopPlayback.
            _proxyCts?.Cancel();
            _proxyToken = "";
            _proxyUpstream = "";
        }
        _log.Write("media open timeout: " + error);
    }

    // --------------------------------------------------------------- dispatcher

    /// <summary>
    /// Player calls must run on the dispatcher thread. An HTTP request thread cannot call UI code directly
    /// and blocking it forever while the window is not responding would pile up ThreadPool threads.
    /// </summary>
    void RunOnDispatcher(Action action)
    {
        // During shutdown the action is skipped silently rather than queued on a dispatcher that
        // will not run it.
        if (_dispatcher.HasShutdownStarted)
            return;
        // On the dispatcher thread itself the action runs inline, without the timeout.
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }
        try
        {
            // Blocks the request thread for at most 5 s while the dispatcher runs the action.
            _dispatcher.Invoke(action, DispatcherPriority.Normal, CancellationToken.None, DispatcherTimeout);
        }
        catch (TimeoutException)
        {
            _log.Write("launcher window busy; request skipped");
            // Handle maps this exception to a 503 reply.
            throw new InvalidOperationException("launcher busy"); // -> the request gets a 503 { ok: false }
        }
    }
}
