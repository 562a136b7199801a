/*
 * Exercises the whining keybind and its multiplayer relay through the game's test harness: each
 * test drives key presses or delivered messages and reads back the captured log, body flags and
 * recorded outgoing messages. The constructor and Dispose each advance the engine 1.1 seconds so
 * cooldowns and crying flags from one test have run out before the next. Dispose also destroys the
 * helper remote body and restores a conscious host session. In these tests 40050 goes toward the
 * host as a whine request, and 40051 is the relay carrying the whiner's id.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Host;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    /// <summary>
    /// Tests in the shared "Game" collection are not run in parallel by xUnit, which matters
    /// because they all mutate one game world, session and log.
    /// </summary>
    [Collection("Game")]
    public class VforWhiningTests : IDisposable
    {
        private const string MpGuid = "com.modder.vforwhiningmp";

        private readonly Body body = GameWorld.Camera.body;
        /// <summary>
        /// Kept only so Dispose can destroy the body Remote created.
        /// </summary>
        private Body remote;

        public VforWhiningTests() => Engine.Run(1.1f);

        public void Dispose()
        {
            if (remote != null) UnityEngine.Object.Destroy(remote.gameObject);
            body.conscious = true;
            Session.StartHost(body);
            Engine.Run(1.1f);
        }

        private Body Remote(ushort id)
        {
            remote = new GameObject("Remote").AddComponent<Body>();
            // The fixed position and the single clip named "remote pain" let assertions tell
            // remote playback (PlayClipAtPoint at (3.00, 0.00, 0.00)) apart from local Sound.Play.
            remote.transform.position = new Vector3(3f, 0f, 0f);
            remote.gameObject.AddComponent<PantSound>().painSounds = new[] { AudioClip.Create("remote pain", 1, 1, 44100, false) };
            Session.AddRemotePlayer(id, remote);
            return remote;
        }

        private static string Whine()
        {
            using (var log = new LogCapture())
            {
                Game.Press(KeyCode.V);
                return log.Text;
            }
        }

        private static string Deliver(ushort from, ushort msgId, params ushort[] payload)
        {
            NetDataWriter writer = Net.CreateWriter(msgId);
            foreach (ushort value in payload) writer.Put(value);
            using (var log = new LogCapture())
            {
                Session.Deliver(from, writer);
                return log.Text;
            }
        }

        /// <summary>
        /// Fewer than two bytes left yields 0xFFFF, marking an empty payload such as the client's
        /// bare request.
        /// </summary>
        private static (ushort, ushort, ushort)[] Sent() =>
            Session.Sent.Select(m => { NetDataReader r = m.Reader(); return (m.To, m.MsgId, r.AvailableBytes >= 2 ? r.GetUShort() : (ushort)0xFFFF); }).ToArray();

        [Fact]
        public void WhiningIsAControlsKeybindLabelledInTheLoadedLanguage()
        {
            SettingKeybind bind = Settings.Get<SettingKeybind>("whining");
            Assert.Equal(KeyCode.V, bind.value);
            Assert.Equal(Setting.SettingCategory.Controls, bind.category);
            Locale.LoadLanguage();
            Assert.Equal("Whining", Locale.GetOther("gamesetwhining"));
        }

        [Fact]
        public void PressWhinesEveryHalfSecondUnlessBusyOrUnconscious()
        {
            Assert.Matches(@"Sound\.Play pain\d at", Whine());
            // An immediate second press is silent, yet one 0.4 seconds later plays again.
            Assert.DoesNotContain("Sound.Play", Whine());
            Engine.Run(0.4f);
            Assert.Contains("Sound.Play pain", Whine());

            Engine.Run(0.5f);
            body.eatTime = 1f;
            Assert.DoesNotContain("Sound.Play", Whine());
            body.eatTime = 0f;
            body.conscious = false;
            Assert.DoesNotContain("Sound.Play", Whine());
        }

        [Fact]
        public void HostsOwnWhineIsHeardOnceAndRelayedAtMostOnceASecond()
        {
            Remote(1);
            string text = Whine();
            // Exactly one local Sound.Play line and no positional clip: the host's own whine is
            // not echoed back to itself.
            Assert.Single(text.Split('\n'), l => l.Contains("Sound.Play"));
            Assert.DoesNotContain("PlayClipAtPoint", text);
            Assert.True(body.specialCrying);
            Assert.Equal(new[] { ((ushort)1, (ushort)40051, Session.HostId) }, Sent());

            Engine.Run(0.5f);
            Assert.Contains("Sound.Play", Whine());
            // Half a second later the whine plays locally but no second relay is recorded.
            Assert.Single(Session.Sent);
            Engine.Run(0.4f);
            // After 0.9 seconds in total the flag has cleared and the next whine is relayed again.
            Assert.False(body.specialCrying);
            Whine();
            Assert.Equal(2, Session.Sent.Count);
        }

        [Fact]
        public void HostPlaysARemoteWhineOnItsBodyAndRelaysItUnlessDead()
        {
            Body other = Remote(1);
            // An empty 40050 makes the host play the sender's clip at the sender's position and
            // set eatTime to 0.5 on that body.
            Assert.Single(Deliver(1, 40050).Split('\n'), l => l.Contains("PlayClipAtPoint remote pain at (3.00, 0.00, 0.00)"));
            Assert.True(other.specialCrying);
            Assert.Equal(0.5f, other.eatTime);
            // The relay goes to every remote, the sender 1 included, carrying the sender's id.
            Assert.Equal(new[] { ((ushort)1, (ushort)40051, (ushort)1) }, Sent());
            Engine.Run(1.1f);
            Assert.False(other.specialCrying);

            // A dead body gets no sound, no flag and no relay.
            other.alive = false;
            Session.Sent.Clear();
            Assert.DoesNotContain("PlayClipAtPoint", Deliver(1, 40050));
            Assert.False(other.specialCrying);
            Assert.Empty(Session.Sent);
        }

        [Fact]
        public void ClientAsksTheHostAndPlaysRelaysSilentlyWhenOwn()
        {
            Session.StartClient(body, 2);
            Body host = Remote(Session.HostId);
            Whine();
            // A client only sends the bare request to the host and leaves its own flag unset until
            // a relay arrives.
            Assert.Equal(new[] { (Session.HostId, (ushort)40050, (ushort)0xFFFF) }, Sent());
            Assert.False(body.specialCrying);

            // A relay naming the client's own id 2 sets its flag without a positional clip; one
            // naming the host plays on the host body.
            Assert.DoesNotContain("PlayClipAtPoint", Deliver(Session.HostId, 40051, 2));
            Assert.True(body.specialCrying);
            Assert.Contains("PlayClipAtPoint remote pain", Deliver(Session.HostId, 40051, Session.HostId));
            Assert.True(host.specialCrying);

            Engine.Run(1.1f);
            // Whining with the session stopped and again after rejoining leaves a single recorded
            // message.
            Session.Stop();
            Whine();
            Session.StartClient(body, 2);
            Whine();
            Assert.Single(Session.Sent);
        }

        [Fact]
        public void LoaderRefusesAPluginWhoseHardDependencyIsMissing()
        {
            Assert.NotNull(Chainloader.PluginInfos[MpGuid].Instance);
            string root = Path.Combine(Path.GetTempPath(), "vforwhining-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins"));
            File.Copy(Chainloader.PluginInfos[MpGuid].Location, Path.Combine(root, "BepInEx", "plugins", "VforWhiningMP.dll"));
            // Removing the plugin's own entry lets Chainloader load the copied dll afresh, and
            // removing KrokoshaCasualtiesMP makes its hard dependency missing.
            var saved = new[] { MpGuid, "KrokoshaCasualtiesMP" }.ToDictionary(g => g, g => Chainloader.PluginInfos[g]);
            foreach (string guid in saved.Keys) Chainloader.PluginInfos.Remove(guid);
            Paths.GameRootPath = root;
            try
            {
                using (var log = new LogCapture())
                {
                    Chainloader.Start();
                    Assert.Contains("Could not load [V for Whining Multiplayer 1.1.0] because it has missing dependencies: KrokoshaCasualtiesMP", log.Text);
                }
                Assert.Null(Chainloader.PluginInfos[MpGuid].Instance);
            }
            finally
            {
                // Restores the game root and both plugin entries and deletes the temp tree even
                // when an assertion fails.
                Paths.GameRootPath = null;
                foreach (var pair in saved) Chainloader.PluginInfos[pair.Key] = pair.Value;
                Directory.Delete(root, true);
            }
        }
    }
}
