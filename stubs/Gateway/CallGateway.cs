// Stand-in for the call gateway, which can't be had here: a WebSocket server on localhost (subprotocol rtcweb) that
// registers users, relays calls and in-call messages between them, sends keep-alives and keeps what each user sent.
namespace TorsaRa.Stubs.Gateway;

using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class CallGateway : IDisposable
{
	private readonly HttpListener listener = new HttpListener();
	private readonly ConcurrentDictionary<string, Connection> users = new ConcurrentDictionary<string, Connection>();
	private readonly ConcurrentDictionary<string, string[]> calls = new ConcurrentDictionary<string, string[]>();
	private readonly ConcurrentDictionary<string, ConcurrentQueue<JObject>> sent = new ConcurrentDictionary<string, ConcurrentQueue<JObject>>();
	private readonly Timer keepAlive;
	private int lastCallId;

	public CallGateway(int port, TimeSpan keepAliveInterval)
	{
		// By name, not by address: WebSocket4Net's connect to an IP address misses a connect that completes at once.
		this.Url = $"ws://localhost:{port}/";
		this.listener.Prefixes.Add($"http://localhost:{port}/");
		this.listener.Start();
		this.keepAlive = new Timer(_ => this.SendToAll(new JObject { ["type"] = "KA" }), null, keepAliveInterval, keepAliveInterval);
		_ = this.AcceptAsync();
	}

	public string Url { get; }

	/// <summary>
	/// What the user has sent so far, oldest first.
	/// </summary>
	public IReadOnlyList<JObject> SentBy(string user)
	{
		return this.sent.TryGetValue(user, out var messages) ? messages.ToArray() : Array.Empty<JObject>();
	}

	/// <summary>
	/// Sends a message of the host's own to a connected user.
	/// </summary>
	public Task Send(string user, string message)
	{
		return this.SendTo(user, JObject.Parse(message));
	}

	public void Dispose()
	{
		this.keepAlive.Dispose();
		this.listener.Close();
	}

	private async Task AcceptAsync()
	{
		while (this.listener.IsListening)
		{
			try
			{
				_ = this.ServeAsync(await this.listener.GetContextAsync());
			}
			catch (Exception)
			{
				return;
			}
		}
	}

	private async Task ServeAsync(HttpListenerContext context)
	{
		var connection = new Connection((await context.AcceptWebSocketAsync("rtcweb")).WebSocket);
		var buffer = new byte[8192];
		var frame = new MemoryStream();
		try
		{
			while (true)
			{
				var received = await connection.Socket.ReceiveAsync(buffer, CancellationToken.None);
				if (received.MessageType == WebSocketMessageType.Close)
				{
					await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
					break;
				}
				frame.Write(buffer, 0, received.Count);
				if (received.EndOfMessage)
				{
					await this.Handle(connection, JObject.Parse(Encoding.UTF8.GetString(frame.ToArray())));
					frame.SetLength(0);
				}
			}
		}
		catch (Exception)
		{
		}
		finally
		{
			if (connection.User != null)
			{
				this.users.TryRemove(new KeyValuePair<string, Connection>(connection.User, connection));
			}
			connection.Socket.Dispose();
		}
	}

	private async Task Handle(Connection connection, JObject message)
	{
		var type = (string)message["type"];
		if (type == "REGISTER")
		{
			connection.User = (string)message["userName"];
		}
		this.sent.GetOrAdd(connection.User ?? "", _ => new ConcurrentQueue<JObject>()).Enqueue(message);
		var call = this.calls.FirstOrDefault(c => c.Value.Contains(connection.User));
		var otherSide = call.Value?.First(user => user != connection.User);
		switch (type)
		{
			case "REGISTER":
				var result = this.users.TryAdd(connection.User, connection) ? "UserAccountRegistered" : "user_already_registered";
				await connection.Send(new JObject { ["type"] = "REGACK", ["result"] = result });
				break;
			case "KA":
				await connection.Send(new JObject { ["type"] = "KAACK" });
				break;
			case "CALL":
				var id = Interlocked.Increment(ref this.lastCallId).ToString();
				var callee = (string)message["remoteUri"];
				var offer = (JObject)message.DeepClone();
				offer["id"] = id;
				if (callee != null && this.users.ContainsKey(callee))
				{
					this.calls[id] = new[] { connection.User, callee };
					await this.SendTo(callee, offer);
				}
				else
				{
					await connection.Send(new JObject { ["type"] = "BYE", ["id"] = id, ["reason"] = "user_not_found" });
				}
				break;
			case "ACCEPT":
				await this.SendTo(otherSide, new JObject
				{
					["type"] = "RINGING",
					["id"] = message["id"],
					["localUri"] = message["localUri"],
					["remoteUri"] = message["remoteUri"]
				});
				break;
			case "ANSWER":
				await this.SendTo(otherSide, message);
				await connection.Send(new JObject { ["type"] = "ANSWERACK", ["result"] = "Ok" });
				break;
			case "BYE":
				if (call.Key != null && this.calls.TryRemove(call.Key, out _))
				{
					await this.SendTo(otherSide, new JObject { ["type"] = "BYE", ["id"] = call.Key, ["from"] = message["from"], ["reason"] = message["reason"] });
				}
				break;
			case "INFO":
				await this.SendTo(otherSide, message);
				await connection.Send(new JObject { ["type"] = "INFOACK", ["contentType"] = message["contentType"], ["content"] = message["content"] });
				break;
			case "DTMF":
				await this.SendTo(otherSide, message);
				break;
			case "MESSAGE":
				await this.SendTo((string)message["remoteUri"], message);
				break;
			case "UNREG":
				this.users.TryRemove(new KeyValuePair<string, Connection>(connection.User, connection));
				await connection.Send(new JObject { ["type"] = "UNREGACK", ["result"] = "Ok" });
				break;
		}
	}

	private Task SendTo(string user, JObject message)
	{
		return user != null && this.users.TryGetValue(user, out var connection) ? connection.Send(message) : Task.CompletedTask;
	}

	private void SendToAll(JObject message)
	{
		foreach (var connection in this.users.Values)
		{
			_ = connection.Send(message);
		}
	}

	private sealed class Connection
	{
		private readonly SemaphoreSlim sending = new SemaphoreSlim(1);

		public Connection(WebSocket socket)
		{
			this.Socket = socket;
		}

		public WebSocket Socket { get; }

		public string User { get; set; }

		public async Task Send(JObject message)
		{
			await this.sending.WaitAsync();
			try
			{
				await this.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
			}
			catch (Exception)
			{
			}
			finally
			{
				this.sending.Release();
			}
		}
	}
}
