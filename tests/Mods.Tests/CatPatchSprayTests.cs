/*
 * Drives CatPatch's spray feature end to end in the game test host. A spray service is started
 * once on a loopback port and the mod's config is pointed at it. Each test presses keys, delivers
 * network messages through Session and runs engine frames until sprays appear as SpriteRenderers.
 * The constructor and Dispose bracket every test: the constructor sets the config, a spray folder
 * holding a.png and the mouse position, and Dispose restores them and clears sprays with a layer
 * change. Helpers upload images as another player would, build and read spray messages (an id
 * string followed by two floats), and poll frames with real sleeps so the backend's HTTP replies
 * can land.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using BepInEx;
using Host;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using SprayBackend;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Mods.Tests
{
    /// <summary>003's sprays, against the spray backend stand-in that these tests start on a free loopback port.</summary>
    [Collection("Game")]
    public class CatPatchSprayTests : IDisposable
    {
        /// <summary>
        /// Plugin id used for Game.SetConfig, Game.Plugin and the config file name
        /// meow.catpatch.cfg.
        /// </summary>
        private const string Guid = "meow.catpatch";
        /// <summary>
        /// A spawn travels both ways. The host answers a client's spawn with ServerAckMsg, a client
        /// answers each received spawn with ClientAckMsg, and RejectMsg carries a spawn's fields
        /// plus a reason string, in the layout RejectText reads.
        /// </summary>
        private const ushort SpawnMsg = 31050, ServerAckMsg = 31051, ClientAckMsg = 31052, RejectMsg = 31054;
        /// <summary>8x8 images, one colour each.</summary>
        private static readonly byte[] Red = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR42mP4z8CAFTEMLQkAKP8/wc53yE8AAAAASUVORK5CYII=");
        /// <summary>
        /// A second one-colour image lets tests tell sprays apart by Pixel alone.
        /// </summary>
        private static readonly byte[] Green = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEElEQVR42mNg+M+AHQ0tCQDpMD/BHYHcAQAAAABJRU5ErkJggg==");
        /// <summary>Two 1x1 frames: red for 130 ms, then blue for 290 ms.</summary>
        private static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhAQABAIAAAP8AAAAA/yH5BAANAAAALAAAAAABAAEAAAICRAEAIfkEAB0AAAAsAAAAAAEAAQAAAgJMAQA7");
        /// <summary>
        /// Static initializer, so the backend starts once for the class and every test shares its
        /// URL.
        /// </summary>
        private static readonly string Backend = StartBackend();
        /// <summary>
        /// The folder the mod lists spray images from; the constructor fills it and Dispose deletes
        /// it with all its contents.
        /// </summary>
        private static readonly string Folder = Path.Combine(Paths.ConfigPath, "Cat-Patch", "sprays");
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the mouse before
        /// the constructor moves it, and Dispose can restore it.
        /// </summary>
        private readonly Vector3 mouse = Input.mousePosition;
        /// <summary>
        /// Bodies created by Remote, destroyed in Dispose.
        /// </summary>
        private readonly List<Body> remotes = new List<Body>();

        public CatPatchSprayTests()
        {
            // With a 5 s cooldown, the tests' 5 s and 5.1 s waits are enough to end it; changing
            // this value breaks those waits.
            Game.SetConfig(Guid, "SprayBackendUrl", Backend);
            Game.SetConfig(Guid, "SprayCooldownSeconds", "5");
            Game.SetConfig(Guid, "ShowSprays", "true");
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "a.png"), Red);
            // A fixed screen point makes the host's spray position predictable; the first test
            // converts it to world space to check placement.
            Input.mousePosition = new Vector3(1060f, 600f, 0f);
            // The spray list is read again and an earlier test's cooldown ends.
            Engine.Run(5.1f);
        }

        /// <summary>
        /// Restores config, including the 20 s cooldown and the 5080 URL. It then returns to
        /// hosting after tests that switched to client, destroys the remote bodies, and runs a
        /// layer change that removes every spray left.
        /// </summary>
        public void Dispose()
        {
            Game.SetConfig(Guid, "ShowSprays", "false");
            Game.SetConfig(Guid, "SprayCooldownSeconds", "20");
            Game.SetConfig(Guid, "SprayBackendUrl", "http://127.0.0.1:5080");
            Directory.Delete(Folder, true);
            // Clears the remembered choice, which the first test's hold-pick sets to "b.png".
            PlayerPrefs.DeleteKey("cat_patch_lastspray");
            Input.mousePosition = mouse;
            Session.StartHost(GameWorld.Camera.body);
            foreach (Body body in remotes) Object.Destroy(body.gameObject);
            NewLayer();
        }

        /// <summary>
        /// Port 0 makes the OS pick a free port; after the synchronous Start, app.Urls reports the
        /// address actually bound, and First() returns it.
        /// </summary>
        private static string StartBackend()
        {
            WebApplication app = SprayService.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            app.Start();
            return app.Urls.First();
        }

        /// <summary>Uploads an image as another player's game would; the service's id for it.</summary>
        private static string Upload(byte[] image)
        {
            using var http = new HttpClient();
            // The JSON is built by concatenation; base64 text contains only letters, digits, '+',
            // '/' and '=', so it needs no escaping inside the string.
            var body = new StringContent("{\"png_base64\":\"" + Convert.ToBase64String(image) + "\"}", Encoding.UTF8, "application/json");
            // Blocks on .Result. The first test compares Upload(Red) with the id the mod sent for
            // a.png, so it relies on the service returning the same id for the same bytes.
            string json = http.PostAsync(Backend + "/sprays/upload", body).Result.Content.ReadAsStringAsync().Result;
            return JsonDocument.Parse(json).RootElement.GetProperty("spray_id").GetString();
        }

        /// <summary>
        /// Sprays are recognised only by the name prefix the mod gives their objects.
        /// </summary>
        private static SpriteRenderer[] Sprays() =>
            Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.name.StartsWith("CatPatch Spray ")).ToArray();

        /// <summary>
        /// One pixel is enough because every test image is a single colour.
        /// </summary>
        private static Color Pixel(SpriteRenderer spray) => spray.sprite.texture.GetPixel(0, 0);

        /// <summary>Runs frames, with real time for the backend between them, until done.</summary>
        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
                Engine.Frame();
            }
            Assert.True(done());
        }

        /// <summary>A layer change: CatPatch clears every spray and its layer state.</summary>
        private static void NewLayer()
        {
            // Two frames: the mod sees the counter change, then the counter returns to its
            // original value, so the world is left as it was.
            WorldGeneration.world.totalTraveled++;
            Engine.Frame();
            WorldGeneration.world.totalTraveled--;
            Engine.Frame();
        }

        private ushort Remote(ushort id)
        {
            // Registers a remote player with a fresh Body and returns the id, so it can be used
            // inline as in Session.Deliver(Remote(5), ...).
            var body = new GameObject("Sprayer " + id).AddComponent<Body>();
            remotes.Add(body);
            Session.AddRemotePlayer(id, body);
            return id;
        }

        /// <summary>A spray message from the other side (a spawn's owner left out: 0).</summary>
        private static NetDataWriter Spray(ushort msgId, string id, Vector2 at)
        {
            // Writes the id, then x, then y after the header, the order Read and RejectText
            // consume.
            NetDataWriter writer = Net.CreateWriter(msgId);
            writer.Put(id);
            writer.Put(at.x);
            writer.Put(at.y);
            return writer;
        }

        private static (string id, Vector2 at) Read(SentMessage message)
        {
            NetDataReader reader = message.Reader();
            // C# evaluates arguments left to right, so the first GetFloat is x and the second is
            // y.
            return (reader.GetString(), new Vector2(reader.GetFloat(), reader.GetFloat()));
        }

        private static string RejectText()
        {
            // Takes the latest reject, skips its id and two floats, and returns the trailing
            // reason.
            NetDataReader reader = Session.Sent.Last(m => m.MsgId == RejectMsg).Reader();
            reader.GetString();
            reader.GetFloat();
            reader.GetFloat();
            return reader.GetString();
        }

        [Fact]
        public void HostTapPlacesTheSprayAtTheMouseHoldPicksAnotherAndFailuresAreShown()
        {
            // Remote player 5 is the only peer, so the host's spawn must be addressed to it.
            ushort friend = Remote(5);
            using (var log = new LogCapture())
            {
                Game.Press(KeyCode.G);
                WaitFor(() => Sprays().Length == 1);
                Assert.Contains("Sound.Play Sounds/spray", log.Text);
            }
            SpriteRenderer spray = Sprays()[0];
            Vector3 at = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // The spray keeps the mouse's world x and y but always sits at z 0.
            Assert.Equal(new Vector3(at.x, at.y, 0f), spray.transform.position);
            Assert.Equal(Color.red, Pixel(spray));
            SentMessage sent = Assert.Single(Session.Sent, m => m.MsgId == SpawnMsg);
            Assert.Equal(friend, sent.To);
            // The spawn carries the backend id of a.png and the world point under the mouse.
            Assert.Equal((Upload(Red), (Vector2)at), Read(sent));

            Game.Press(KeyCode.G);
            // A second press inside the 5 s cooldown shows the remaining time at once, without
            // waiting on the backend.
            Assert.True(GUI.IsShown("Spray cooldown: 5s remaining"));

            File.WriteAllBytes(Path.Combine(Folder, "b.png"), Green);
            // Waits out the cooldown, and the list is read again so b.png becomes a second choice.
            Engine.Run(5f);
            Input.Hold(KeyCode.G);
            // After 0.4 s of holding, the picker is open and shows "1/1".
            Engine.Run(0.4f);
            Assert.True(GUI.IsShown("1/1"));
            // The second of two choices sits 80 px under the point where the key went down.
            Input.mousePosition -= new Vector3(0f, 80f, 0f);
            Input.Release(KeyCode.G);
            Engine.Frame();
            // Releasing over the second choice selects b.png and stores it as the last spray.
            Assert.Equal("b.png", PlayerPrefs.GetString("cat_patch_lastspray"));
            WaitFor(() => Sprays().Any(s => Pixel(s) == Color.green));

            // Starting and stopping a listener on port 0 gives a port that has just been freed,
            // with nothing listening, so connecting to it fails.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            Game.SetConfig(Guid, "SprayBackendUrl", "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
            // Waits out the cooldown so the press reaches the backend call.
            Engine.Run(5f);
            Game.Press(KeyCode.G);
            WaitFor(() => GUI.IsShown("Spray failed: backend unreachable. Check DNS, VPN, firewall, or internet."));
        }

        [Fact]
        public void ClientShowsItsSprayAtOnceKeepsItWhenAckedAndDropsItWhenRejected()
        {
            // As client 3, the spray appears locally before any reply from the host.
            Session.StartClient(GameWorld.Camera.body, 3);
            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 1);
            // The spawn to the host is the only message sent.
            SentMessage sent = Assert.Single(Session.Sent);
            Assert.Equal((Session.HostId, SpawnMsg), (sent.To, sent.MsgId));
            (string id, Vector2 at) = Read(sent);
            Assert.Equal((Vector2)Sprays()[0].transform.position, at);

            Session.Deliver(Session.HostId, Spray(ServerAckMsg, id, at));
            // Time passes after the ack; the spray stays and the no-CatPatch warning stays hidden.
            Engine.Run(3.5f);
            Assert.Single(Sprays());
            Assert.False(GUI.IsShown("Host does not appear to have CatPatch. Public sprays is disabled on this server."));

            // Clears the acked spray so the next press leaves exactly one spray to be rejected.
            NewLayer();
            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 1);
            NetDataWriter reject = Spray(RejectMsg, id, at);
            // The reason follows the spawn fields, as RejectText expects.
            reject.Put("Your sprays are muted by the host for 60s.");
            Session.Deliver(Session.HostId, reject);
            Engine.Frame();
            // One frame after the reject, the pending spray is gone and the reason is shown.
            Assert.Empty(Sprays());
            Assert.True(GUI.IsShown("Your sprays are muted by the host for 60s."));
        }

        [Fact]
        public void ClientAcksDownloadsOncePerIdSkipsItsOwnEchoAndClearsOnANewLayer()
        {
            string id = Upload(Green);
            Session.StartClient(GameWorld.Camera.body, 3);
            Session.Deliver(Session.HostId, Spray(SpawnMsg, id, new Vector2(2f, 1f)));
            // The client acks synchronously inside Deliver, before any frame, echoing the same id
            // and position.
            Assert.Equal(new[] { (id, new Vector2(2f, 1f)) }, Session.Sent.Where(m => m.MsgId == ClientAckMsg).Select(Read));
            WaitFor(() => Sprays().Length == 1);
            Assert.Equal(Color.green, Pixel(Sprays()[0]));
            // Kept in memory: the second spray of that id shows without a download.
            Session.Deliver(Session.HostId, Spray(SpawnMsg, id, new Vector2(-2f, 1f)));
            // No WaitFor here: the second spray is present immediately after Deliver.
            Assert.Equal(2, Sprays().Length);

            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 3);
            (string own, Vector2 at) = Read(Session.Sent.Single(m => m.MsgId == SpawnMsg));
            Session.Deliver(Session.HostId, Spray(SpawnMsg, own, at));
            Thread.Sleep(500);
            Engine.Run(0.2f);
            Assert.Equal(3, Sprays().Length);

            NewLayer();
            Assert.Empty(Sprays());
        }

        [Fact]
        public void ClientIgnoresAnInvalidSprayIdAndShowsNothingForAnUnknownOne()
        {
            // A 64-character id passes the mod's id check but does not exist on the backend,
            // unlike "../not-a-spray", which is dropped.
            string unknown = new string('a', 64);
            Session.StartClient(GameWorld.Camera.body, 3);
            using var log = new LogCapture();
            Session.Deliver(Session.HostId, Spray(SpawnMsg, "../not-a-spray", Vector2.zero));
            Session.Deliver(Session.HostId, Spray(SpawnMsg, unknown, Vector2.zero));
            WaitFor(() => log.Text.Contains("Failed to download spray " + unknown + ": spray_not_found"));
            // Only the valid id is acked; the invalid one gets no reply at all.
            Assert.Equal(new[] { unknown }, Session.Sent.Where(m => m.MsgId == ClientAckMsg).Select(m => Read(m).id));
            Assert.Empty(Sprays());
        }

        [Fact]
        public void HostRejectsAClientsSprayDuringItsCooldownAndWhileItIsMuted()
        {
            string id = Upload(Green);
            ushort friend = Remote(6);
            Session.Deliver(friend, Spray(SpawnMsg, id, new Vector2(1f, 1f)));
            // The host acks the sender first, then forwards the spawn.
            Assert.Equal(new[] { ServerAckMsg, SpawnMsg }, Session.Sent.Select(m => m.MsgId));
            WaitFor(() => Sprays().Length == 1);

            // The same client spraying again within 5 s is rejected with the host's cooldown text.
            Session.Deliver(friend, Spray(SpawnMsg, id, new Vector2(2f, 1f)));
            Assert.Equal("Host spray cooldown: 5s remaining.", RejectText());

            // Waits out the cooldown so the next rejection comes only from the mute.
            Engine.Run(5f);
            // The mute of the Host Moderation window's Sprays tab.
            Type moderation = Game.Plugin(Guid).GetType("CatPatchspace.CatPatchHostModerationMenu");
            // Arguments are the player id as ulong, 1.0 and null; 1.0 is the value that yields the
            // "60s" text asserted below.
            moderation.GetMethod("TrySetHostSprayMute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { (ulong)friend, 1.0, null });
            Session.Deliver(friend, Spray(SpawnMsg, id, new Vector2(2f, 1f)));
            Assert.Equal("Your sprays are muted by the host for 60s.", RejectText());
            // One spray remains after clearing the mute, so neither rejected spawn was drawn.
            moderation.GetMethod("TryClearHostSprayMute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { (ulong)friend, null });
            Assert.Single(Sprays());
        }

        [Fact]
        public void InspectHighlightsOpensSavesWithoutOverwritingAndCloses()
        {
            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 1);
            SpriteRenderer spray = Sprays()[0];
            // Another player's spray overlaps it down and to the left; the mouse is on the first one's centre.
            Session.Deliver(Remote(5), Spray(SpawnMsg, Upload(Green), (Vector2)spray.transform.position - Vector2.one));
            WaitFor(() => Sprays().Length == 2);
            Engine.Run(0.3f);
            // After 0.3 s the spray under the mouse is tinted away from white, which is the
            // highlight.
            Assert.NotEqual(Color.white, spray.color);

            Game.Press(KeyCode.I);
            Assert.True(GUI.IsShown("Spray Preview"));
            // The first Download saves name.png. The second finds that file present and saves
            // name-1.png. Both hold the exact uploaded bytes, and the name uses the backend id of
            // a.png.
            GUI.Click("Download");
            Engine.Frame();
            GUI.Click("Download");
            Engine.Frame();
            string name = "catpatch-spray-" + Upload(Red);
            Assert.True(GUI.IsShown("Saved spray to " + name + "-1.png."));
            Assert.Equal(Red, File.ReadAllBytes(Path.Combine(Folder, name + ".png")));
            Assert.Equal(Red, File.ReadAllBytes(Path.Combine(Folder, name + "-1.png")));

            // Three ways to close the preview: Escape, the Close button (checked after two
            // frames), and a click far from it at (20, 20).
            Game.Press(KeyCode.Escape);
            Assert.False(GUI.IsShown("Spray Preview"));
            Game.Press(KeyCode.I);
            GUI.Click("Close");
            Engine.Frame();
            Engine.Frame();
            Assert.False(GUI.IsShown("Spray Preview"));
            Game.Press(KeyCode.I);
            Input.mousePosition = new Vector3(20f, 20f, 0f);
            Game.Press(KeyCode.Mouse0);
            Assert.False(GUI.IsShown("Spray Preview"));
        }

        [Fact]
        public void GifPreviewShowsEachFrameForItsDelayAndLoops()
        {
            // Replaces the only image with the GIF; 1.1 s lets the mod pick up the folder change.
            File.Delete(Path.Combine(Folder, "a.png"));
            File.WriteAllBytes(Path.Combine(Folder, "a.gif"), Gif);
            Engine.Run(1.1f);
            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 1);
            Engine.Run(0.3f);

            // The preview is the last texture drawn that is not the plain white texture.
            Color Shown() => ((Texture2D)GUI.ShownTextures.Last(t => t != Texture2D.whiteTexture)).GetPixel(0, 0);
            Game.Press(KeyCode.I);
            var seen = new List<Color>();
            // Samples at 0.05, 0.10 (red, before 0.13), then 0.15 to 0.40 (blue, six samples,
            // before 0.42), then 0.45, which is 0.03 s into the next loop and red again.
            for (int frame = 0; frame < 9; frame++, Engine.Frame()) seen.Add(Shown());
            // From 0.05 s after opening, every 0.05 s: 0.13 s red, 0.29 s blue, red again.
            Color r = Color.red, b = Color.blue;
            Assert.Equal(new[] { r, r, b, b, b, b, b, b, r }, seen);
            Game.Press(KeyCode.Escape);
        }

        [Fact]
        public void ShowSpraysOffHidesThemAndIdlesTheKeysAndIncomingSprays()
        {
            string id = Upload(Green);
            Game.Press(KeyCode.G);
            WaitFor(() => Sprays().Length == 1);
            // Ends the cooldown, so a later press would be allowed and its silence proves the
            // toggle idles the key.
            Engine.Run(5.1f);

            UIMainMenu.SetOpen(true);
            Engine.Frame();
            // The toggle goes through the mod's page in the main menu, and the config file shows
            // it was saved.
            GUI.Click("Cat\nPatch");
            Engine.Frame();
            GUI.Click("Show sprays");
            Engine.Frame();
            UIMainMenu.SetOpen(false);
            Engine.Frame();
            Assert.Contains("ShowSprays = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, "meow.catpatch.cfg")));
            Assert.Empty(Sprays());

            Session.StartClient(GameWorld.Camera.body, 3);
            using (var log = new LogCapture())
            {
                Game.Press(KeyCode.G);
                Game.Press(KeyCode.I);
                Session.Deliver(Session.HostId, Spray(SpawnMsg, id, Vector2.zero));
                Thread.Sleep(500);
                Engine.Run(0.2f);
                Assert.DoesNotContain("Sound.Play Sounds/spray", log.Text);
            }
            // The ack is the only message sent; the G press sent no spawn.
            Assert.Equal(new[] { ClientAckMsg }, Session.Sent.Select(m => m.MsgId));
            Assert.False(GUI.IsShown("Spray Preview"));
            Assert.Empty(Sprays());

            // Turning sprays back on shows a spray within one frame, so hidden sprays are kept
            // rather than discarded.
            Game.SetConfig(Guid, "ShowSprays", "true");
            Engine.Frame();
            Assert.Single(Sprays());
        }
    }
}
