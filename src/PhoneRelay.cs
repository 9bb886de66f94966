namespace BasicRemote;

using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

// ---------------------------------------------------------------------------
// PhoneRelay.cs -- the way phones reach this PC: a WebSocket to the relay on
// the host of PhoneUrl, keyed by this PC's code. Phones' joins, paddles and
// leaves go to the open court's game; its state goes back to them.
// ---------------------------------------------------------------------------
internal sealed class PhoneRelay : IDisposable
{
	private readonly ConfigManager _cfg;
	private readonly CancellationTokenSource _stop = new();
	private readonly object _queueGate = new();
	private Task _queue = Task.CompletedTask;   // sends go out one at a time, in order
	private volatile ClientWebSocket? _ws;
	private volatile PongGame? _game;
	private string _guest = "";
	private readonly System.Collections.Generic.HashSet<string> _phones = new();   // the ids joined on this connection

	public PhoneRelay(ConfigManager cfg) => _cfg = cfg;

	// ws for http, wss for https, at the host and port of PhoneUrl.
	private Uri Address
	{
		get
		{
			var phone = new Uri(_cfg.PhoneUrl);
			return new UriBuilder(phone.Scheme == "https" ? "wss" : "ws", phone.Host, phone.Port, "/relay")
			{ Query = "k=" + _cfg.Code + "&pc=1" }.Uri;
		}
	}

	public void Start() => Task.Run(Run);

	private async Task Run()
	{
		while (!_stop.IsCancellationRequested)
		{
			var ws = new ClientWebSocket();
			try
			{
				await ws.ConnectAsync(Address, _stop.Token);
				_ws = ws;
				if (_game != null) Announce();
				await Receive(ws);
			}
			catch { }
			_ws = null;
			ws.Dispose();
			// The phones are gone with the connection; this PC's own player stays.
			if (_game is PongGame game) foreach (string id in _phones) game.Leave(id);
			_phones.Clear();
			try { await Task.Delay(3000, _stop.Token); } catch (TaskCanceledException) { }
		}
	}

	private async Task Receive(ClientWebSocket ws)
	{
		var buffer = new byte[8192];
		var message = new MemoryStream();
		while (ws.State == WebSocketState.Open)
		{
			WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token);
			if (r.MessageType == WebSocketMessageType.Close) return;
			message.Write(buffer, 0, r.Count);
			if (!r.EndOfMessage) continue;
			Handle(Encoding.UTF8.GetString(message.ToArray()));
			message.SetLength(0);
		}
	}

	private void Handle(string json)
	{
		if (_game is not PongGame game) return;
		JsonNode? m;
		try { m = JsonNode.Parse(json); } catch (JsonException) { return; }
		string id = (string?)m?["id"] ?? "";
		if (id.Length == 0) return;
		switch ((string?)m!["type"])
		{
			case "join": _phones.Add(id); game.Join(id, (string?)m["name"] is { Length: > 0 } name ? name : "Phone"); break;
			case "pad": if (m["y"] is JsonValue y && y.TryGetValue(out double y01)) game.SetPad(id, y01); break;
			case "leave": game.Leave(id); break;
		}
	}

	// A court opened: phones on its guest link reach this PC too.
	public void Open(PongGame game, string guest)
	{
		_guest = guest;
		_game = game;
		game.Changed += Changed;
		Announce();
	}

	// The guest code and the state, to a relay that has not heard them on this connection.
	private void Announce()
	{
		Send(new { type = "guest", code = _guest });
		Changed();
	}

	public void Close(PongGame game, string why)
	{
		game.Changed -= Changed;
		_game = null;
		Send(new { type = "state", state = new { game = "pong", host = Environment.MachineName, running = false, reason = why } });
	}

	private void Changed()
	{
		if (_game is PongGame game) Send(new { type = "state", state = game.Describe(Environment.MachineName) });
	}

	// Queued, so the court's tick never waits for the network.
	private void Send(object message)
	{
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
		lock (_queueGate)
			_queue = _queue.ContinueWith(async _ =>
			{
				if (_ws is { State: WebSocketState.Open } ws)
					try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _stop.Token); } catch { }
			}).Unwrap();
	}

	public void Dispose()
	{
		_stop.Cancel();
		_ws?.Abort();
	}
}
