/*
 * Runs PhoneRelay against the relay of the local service with scripted phones. Court loads a
 * config, points its PhoneUrl at the given server, starts the relay and opens a seeded PongGame
 * under a fresh guest code. Phone connects over a WebSocket with that guest code or with the
 * config's Code. The tests then watch the game's frames as phones join, move and leave, and as the
 * relay's server goes away.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace BasicRemote.Tests;

[Collection("settings folder")]
public class PhoneRelayTests : Sandboxed
{
    // A scripted phone on the stand-in's relay, sending what the phone page sends.
    sealed class Phone : IDisposable
    {
        readonly ClientWebSocket _ws = new();

        public static async Task<Phone> Join(string server, string key, bool guest, string name)
        {
            for (int i = 0; ; i++)
            {
                var phone = new Phone();
                // Replacing the first four characters with ws turns an http address into a ws one,
                // and g=1 marks a join made with the guest code.
                await phone._ws.ConnectAsync(new Uri("ws" + server.Substring(4) + "/relay?k=" + key + (guest ? "&g=1" : "")), default);
                var buffer = new byte[4096];
                var r = await phone._ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                // A first message other than hello means the PC has not reached the relay yet, so
                // the socket is dropped and the join is retried every 100 ms for about ten
                // seconds.
                if ((string)JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count))!["type"] == "hello")
                {
                    await phone.Send(new JsonObject { ["type"] = "join", ["name"] = name });
                    return phone;
                }
                phone.Dispose();
                if (i > 100) throw new Exception("the PC never reached the relay");
                await Task.Delay(100);
            }
        }

        public Task Send(JsonObject m) =>
            _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m.ToJsonString())), WebSocketMessageType.Text, true, default);

        /// <summary>
        /// Abort closes the socket without a close handshake, and the tests use this as the phone
        /// leaving.
        /// </summary>
        public void Dispose() { _ws.Abort(); _ws.Dispose(); }
    }

    static (ConfigManager, PhoneRelay, PongGame, string) Court(string server)
    {
        var cfg = ConfigManager.Load();
        cfg.PhoneUrl = server + "/remote";
        var relay = new PhoneRelay(cfg);
        relay.Start();
        var game = new PongGame(new Random(1));
        string guest = ConfigManager.NewCode();
        relay.Open(game, guest);
        return (cfg, relay, game, guest);
    }

    [Fact]
    public async Task APhoneJoinsMovesItsPaddleAndLeaves()
    {
        var (cfg, relay, game, guest) = Court(Server);
        using var _ = relay;
        using var ann = await Phone.Join(Server, guest, true, "Ann");
        Until(() => game.GetFrame().Name0 == "Ann", 5);
        using var bob = await Phone.Join(Server, cfg.Code, false, "Bob");
        // The guest fills seat 0 and the second phone fills seat 1, which starts the serve.
        Until(() => game.GetFrame() is { Name1: "Bob", Phase: PongGame.Phase.Serve }, 5);

        await ann.Send(new JsonObject { ["type"] = "pad", ["y"] = 1.0 });
        // The test drives Update itself, and y 1.0 moves the paddle towards the bottom wall.
        Until(() => { game.Update(0.02); return game.GetFrame().Pad0 > PongGame.WallBottom - game.PaddleH; }, 5);

        ann.Dispose();
        Until(() => game.GetFrame() is { Human0: false, Human1: true, OpenSeat: true, Phase: PongGame.Phase.Waiting }, 5);
    }

    [Fact]
    public async Task ADroppedRelayTakesOnlyThePhonesOffTheCourt()
    {
        // This relay server has its own port, so stopping it leaves the shared fixture running for
        // the other tests.
        int port = FreePort();
        var server = new StandIn(port);
        var (_, relay, game, guest) = Court("http://127.0.0.1:" + port);
        using var _ = relay;
        game.Join("pc-this", "Me");
        using var ann = await Phone.Join("http://127.0.0.1:" + port, guest, true, "Ann");
        Until(() => game.Humans == 2, 5);

        server.Dispose();
        Until(() => game.GetFrame() is { Name0: "Me", Human1: false, Phase: PongGame.Phase.Waiting }, 5);
    }
}
