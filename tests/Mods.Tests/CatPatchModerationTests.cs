/*
 * Drives the plugin's host moderation window with simulated clicks, slider drags and typed text
 * while the local player hosts a session with added remote players. It then checks what each
 * action changed in the game state, the network traffic, the ban list and the saved config file.
 * OpenWindow, Click and Drag advance the engine by frames, so each input is drawn and handled
 * before the next assertion. Occurrence indices pick among buttons with the same label, in row
 * order with the host's row first. Each test undoes the players, bans and config values it
 * changed, because the collection shares one game.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Host;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Mods.Tests
{
    /// <summary>003's Host Moderation window, run as the host of a session whose remote players the tests play.</summary>
    [Collection("Game")]
    public class CatPatchModerationTests
    {
        /// <summary>
        /// Labels of the window's tab buttons; the first test expects all of them drawn once the
        /// window opens, and the not-hosting test clicks through every one.
        /// </summary>
        private static readonly string[] Tabs = { "Actions", "Players", "Mute", "Sprays", "Bans", "Run Settings" };

        /// <summary>
        /// Creates a bare body and registers it as a remote player; a steamId of 0 leaves the
        /// player without a usable Steam ID, which the ban button later refuses.
        /// </summary>
        private static Body AddPlayer(ushort id, string name, ulong steamId = 0)
        {
            Body body = new GameObject(name).AddComponent<Body>();
            Session.AddRemotePlayer(id, body, name, steamId);
            return body;
        }

        /// <summary>
        /// Unregisters the player first, then destroys the body only if one is given; callers pass
        /// null when the body was already destroyed.
        /// </summary>
        private static void RemovePlayer(ushort id, Body body)
        {
            Session.RemovePlayer(id);
            if (body != null) Object.Destroy(body.gameObject);
        }

        /// <summary>Opens the multiplayer menu, then the window from its button, on the given tab.</summary>
        private static void OpenWindow(string tab)
        {
            // Closing and reopening with a frame in between starts from the same menu state, and
            // the frame draws the button the next click looks for.
            CloseMenu();
            UIMainMenu.SetOpen(true);
            Engine.Frame();
            Click("Host Moderation");
            Click(tab);
        }

        private static void CloseMenu()
        {
            UIMainMenu.SetOpen(false);
            Engine.Frame();
        }

        /// <summary>Clicks a control in the next frame, then lets one more frame draw the outcome.</summary>
        private static void Click(string text, int occurrence = 0)
        {
            // occurrence counts controls with the same label in draw order from 0, so 1 picks the
            // second one drawn.
            GUI.Click(text, occurrence);
            Engine.Frame();
            Engine.Frame();
        }

        /// <summary>Drags a hand-drawn slider to a fraction of its track: the track runs from the row's label
        /// (plus an offset) to the value label drawn after it (less an offset).</summary>
        private static void Drag(string label, float fraction, float fromLabel = 146f, float beforeValue = 10f)
        {
            // Finds the row's label in draw order; the control drawn right after it is taken as
            // the value label that ends the track.
            int i = GUI.Shown.ToList().FindIndex(d => d.Text == label);
            Rect name = GUI.Shown[i].ScreenRect, value = GUI.Shown[i + 1].ScreenRect;
            // Example with the defaults: a label at x=100 and a value label at x=400 give a track
            // from 246 to 390, so fraction 0.25 puts the cursor at 282. GUI rects measure y from
            // the top and mouse positions from the bottom, hence Screen.height minus the row's
            // centre.
            Input.mousePosition = new Vector3(Mathf.Lerp(name.x + fromLabel, value.x - beforeValue, fraction), Screen.height - name.center.y);
            // Two frames: one for the press to reach the slider, one to draw its new value.
            Input.Press(KeyCode.Mouse0);
            Engine.Frame();
            Engine.Frame();
        }

        /// <summary>
        /// Reads the config file from disk on every access, so assertions see what was actually
        /// saved.
        /// </summary>
        private static string Config => File.ReadAllText(Chainloader.PluginInfos["meow.catpatch"].Instance.Config.ConfigFilePath);

        /// <summary>A remote client's message reaches the server; what the server then sent out.</summary>
        private static SentMessage[] Deliver(ushort from, NetDataWriter message)
        {
            // Clearing first leaves only the messages this one delivery caused.
            Session.Sent.Clear();
            Session.Deliver(from, message);
            return Session.Sent.ToArray();
        }

        [Fact]
        public void HostModerationButtonOfTheMultiplayerMenuOpensTheWindow()
        {
            Body friend = AddPlayer(5, "Friend");
            CloseMenu();
            // With the menu closed the window is not drawn, so the later checks show the button
            // opened it.
            Assert.False(GUI.IsShown("Host Moderation"));

            OpenWindow("Actions");

            Assert.All(Tabs, t => Assert.True(GUI.IsShown(t)));
            // Counts remote players only: it drops to 0 once Friend is kicked, while the host is
            // still there.
            Assert.True(GUI.IsShown("Connected players: 1"));
            Assert.True(GUI.IsShown("Working"));
            Click("Players");
            // Occurrence 1 is Friend's Kick; occurrence 0 belongs to the host's row, which the
            // players test shows does nothing.
            Click("Kick", 1);
            Assert.True(GUI.IsShown("Kicked Friend."));
            Assert.True(GUI.IsShown("Connected players: 0"));

            Click("Close");
            // After Close the player count is gone while the menu itself is still open.
            Assert.False(GUI.IsShown("Connected players: 0"));
            CloseMenu();
            RemovePlayer(5, friend);
        }

        [Fact]
        public void NotHostingEveryTabSaysNoAccessAndEveryActionIsHostOnly()
        {
            Body host = GameWorld.Camera.body;
            // The local body becomes client 3 of a session it does not host, and the remote player
            // registered next is client 0, the host.
            Session.StartClient(host, 3);
            Body remoteHost = AddPlayer(0, "Remote Host");
            try
            {
                OpenWindow("Actions");
                Assert.True(GUI.IsShown("Host a lobby to use moderation actions."));
                Assert.True(GUI.IsShown("Host only"));
                // Every tab, not only Actions, must show the no-access notice.
                foreach (string tab in Tabs)
                {
                    Click(tab);
                    Assert.True(GUI.IsShown("No access. Host a lobby to use this menu."), tab);
                }

                // No control reaches an action here, so the window's own entry points are called.
                Type menu = Game.Plugin("meow.catpatch").GetType("CatPatchspace.CatPatchHostModerationMenu");
                // The private static entry points are reached by reflection: TryKillSelected is
                // wrapped as the Func that RunAction takes, and an empty ModerationPlayerEntry
                // serves as the target.
                const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
                var kill = (Func<ulong, string, bool>)Delegate.CreateDelegate(typeof(Func<ulong, string, bool>), menu.GetMethod("TryKillSelected", Private));
                object target = Activator.CreateInstance(menu.GetNestedType("ModerationPlayerEntry", BindingFlags.NonPublic));
                // Each entry point is invoked directly and must post the host-only notice after
                // one frame.
                foreach ((string method, object[] args) in new[]
                {
                    ("RunAction", new object[] { kill, target, "kill" }),
                    ("TryKickPlayer", new object[] { 0UL, "Remote Host" }),
                    ("TryBanPlayer", new object[] { 0UL, "Remote Host" })
                })
                {
                    menu.GetMethod(method, Private).Invoke(null, args);
                    Engine.Frame();
                    Assert.True(GUI.IsShown("Host only action."), method);
                }
                // None of the calls may kill or disconnect the remote host.
                Assert.True(remoteHost.alive);
                Assert.NotNull(NetPlayer.GetNetPlayerFromClientId(0));
            }
            finally
            {
                // Hosting is restored in finally even when an assertion fails, because the other
                // tests expect the local player to host.
                CloseMenu();
                Session.StartHost(host);
                Object.Destroy(remoteHost.gameObject);
            }
        }

        [Fact]
        public void ActionsDoTheirEffectOnTheTargetAndReportIt()
        {
            Body host = GameWorld.Camera.body;
            Vector3 home = host.transform.position;
            Body friend = AddPlayer(5, "Friend");
            friend.rb = friend.gameObject.AddComponent<Rigidbody2D>();
            // Gives Friend four named limbs under its transform, so the limb actions have parts to
            // act on; FootB, kept as foot, is the limb Stub toe changes.
            friend.limbs = new[] { "Head", "UpperArmF", "LegB", "FootB" }.Select(n =>
            {
                Limb limb = new GameObject(n).AddComponent<Limb>();
                limb.fullName = n;
                limb.rb = limb.gameObject.AddComponent<Rigidbody2D>();
                limb.transform.SetParent(friend.transform, false);
                return limb;
            }).ToArray();
            Limb foot = friend.limbs[3];
            Item knife = new GameObject("Knife").AddComponent<Item>();
            friend.PickUpItem(knife, 0, false);
            // Friend starts 30 units away, so a teleport result differs from the starting
            // position.
            friend.transform.position = new Vector3(30f, 0f);

            OpenWindow("Actions");
            // The side panel lists "0: Host" first; the second is the target dropdown.
            Click("0: Host", 1);
            // Choosing Friend in the dropdown sets the command target that the action buttons
            // below act on.
            Click("5: Friend (ping ?)");
            Assert.True(GUI.IsShown("host command target"));
            Assert.True(GUI.IsShown("5: Friend"));

            Click("Tp To You");
            Assert.Equal(home, friend.transform.position);
            Assert.True(GUI.IsShown("Teleported Friend to you."));
            // Friend is moved away again so Tp To Them has a distance to cover; the host is put
            // back afterward.
            friend.transform.position = new Vector3(30f, 0f);
            Click("Tp To Them");
            Assert.Equal(friend.transform.position, host.transform.position);
            Assert.True(GUI.IsShown("Teleported you to Friend."));
            host.transform.position = home;

            // Each action is checked on Friend's state and its status line; the order matters,
            // since Heal/Revive follows the kill and Obliterate has to come last.
            Click("Kill");
            Assert.False(friend.alive);
            Assert.True(GUI.IsShown("Killed Friend."));
            Click("Heal/Revive");
            Assert.True(friend.alive);
            Assert.True(GUI.IsShown("Revived Friend."));
            Click("Knock Out");
            Assert.False(friend.conscious);
            Assert.True(GUI.IsShown("Knocked out Friend."));
            Click("Drop Inventory");
            Assert.Null(knife.transform.parent);
            Assert.True(GUI.IsShown("Dropped inventory for Friend."));
            Click("Explode");
            // Explode only has to lower skin health on every limb; Skin then sets each limb to 0
            // and reports the count of 4.
            Assert.All(friend.limbs, l => Assert.True(l.skinHealth < 100f));
            Assert.True(GUI.IsShown("Boom on Friend."));
            Click("Mindwipe");
            Assert.NotNull(friend.GetComponent<MindwipeScript>());
            Assert.True(GUI.IsShown("Mindwiped Friend."));
            Click("Skin");
            Assert.All(friend.limbs, l => Assert.Equal(0f, l.skinHealth));
            Assert.True(GUI.IsShown("Skinned Friend (4 limbs)."));
            Click("Stub toe");
            Assert.True(foot.broken && foot.muscleHealth == 0f && foot.pain >= 100f);
            Assert.True(GUI.IsShown("Stubbed toe for Friend."));
            Click("Fling");
            // Fling gives a speed between 16 and 24 with an upward part.
            Assert.InRange(friend.rb.velocity.magnitude, 16f, 24f);
            Assert.True(friend.rb.velocity.y > 0f);
            Assert.True(GUI.IsShown("Flung Friend."));
            Click("Obliterate");
            Assert.All(friend.limbs, l => Assert.True(l.dismembered && l.transform.parent == null));
            Assert.True(GUI.IsShown("Obliterated Friend (4 limbs)."));

            // After Obliterate the limbs are no longer under Friend, so Stub toe finds no foot;
            // once the body is destroyed, Kill reports it missing.
            Click("Stub toe");
            Assert.True(GUI.IsShown("Left foot limb not found."));
            Object.Destroy(friend.gameObject);
            Click("Kill");
            Assert.True(GUI.IsShown("Player body not found."));

            CloseMenu();
            // The body is already gone, so only the player entry is removed; the detached limbs
            // and the dropped knife have no parent and are destroyed one by one.
            RemovePlayer(5, null);
            foreach (Limb l in friend.limbs) Object.Destroy(l.gameObject);
            Object.Destroy(knife.gameObject);
        }

        [Fact]
        public void PlayersTabTogglesAdminKicksAndBansOthersButNeverTheHost()
        {
            const ulong steamId = 76561198000000005;
            Body friend = AddPlayer(5, "Friend", steamId);
            Body ghost = AddPlayer(6, "Ghost");
            NetPlayer player = NetPlayer.GetNetPlayerFromClientId(5);
            OpenWindow("Players");

            // The host's own row: its admin, kick and ban buttons do nothing.
            Click("Unadmin");
            Click("Kick");
            Click("Ban");
            // Three connected players: the host, Friend and Ghost.
            Assert.Equal(3, NetPlayer.ClientIdToPlayerDict.Count);
            Assert.Empty(BanList.Entries);

            // Admin at occurrence 0 is Friend's, since the host's row shows Unadmin; once granted,
            // Friend's row shows the second Unadmin.
            Click("Admin");
            Assert.True(player.server_plrstate.admin_privilege);
            Assert.True(GUI.IsShown("Granted admin to Friend."));
            Click("Unadmin", 1);
            Assert.False(player.server_plrstate.admin_privilege);
            Assert.True(GUI.IsShown("Removed admin from Friend."));

            // Ghost has no Steam ID, so its ban is refused and it stays connected; a kick needs no
            // ID.
            Click("Ban", 2);
            Assert.True(GUI.IsShown("Cannot ban Ghost: Steam ID unavailable."));
            Assert.NotNull(NetPlayer.GetNetPlayerFromClientId(6));
            Click("Kick", 2);
            Assert.Null(NetPlayer.GetNetPlayerFromClientId(6));
            Assert.True(GUI.IsShown("Kicked Ghost."));

            // Banning disconnects Friend and records its Steam ID, so joining again with that ID
            // is refused and AddRemotePlayer returns null.
            Click("Ban", 1);
            Assert.Null(NetPlayer.GetNetPlayerFromClientId(5));
            Assert.Contains(BanList.Entries, e => e.steamid == steamId);
            Assert.True(GUI.IsShown("Banned Friend."));
            Assert.Null(Session.AddRemotePlayer(5, friend, "Friend", steamId));

            CloseMenu();
            // Lifted by Steam ID so a later test can add a player with the same ID.
            BanList.RemoveBySteamId(steamId);
            Object.Destroy(friend.gameObject);
            Object.Destroy(ghost.gameObject);
        }

        [Fact]
        public void MutedPlayersChatAndVoiceAreDroppedByTheServer()
        {
            Body friend = AddPlayer(5, "Friend");
            Body other = AddPlayer(6, "Other");
            // Sends a chat line from the client and reports whether the server sent it out for
            // display; Speaks does the same for a voice blob and its playback message.
            bool Says(ushort id)
            {
                NetDataWriter line = Net.CreateWriter(Chat.MSG_SEND);
                line.Put("meow");
                return Deliver(id, line).Any(m => m.MsgId == Chat.MSG_SHOW);
            }
            bool Speaks(ushort id)
            {
                NetDataWriter voice = Net.CreateWriter(Voicechat.MSG_BLOB);
                voice.Put(new byte[] { 1, 2, 3 });
                return Deliver(id, voice).Any(m => m.MsgId == Voicechat.MSG_PLAY);
            }
            OpenWindow("Mute");

            Click("Chat Off");
            // Occurrence 0 of each mute button is on the host's row, which refuses.
            Assert.True(GUI.IsShown("Host cannot be muted."));
            Click("Mute All");
            Assert.True(GUI.IsShown("Host cannot be muted."));

            Click("Chat Off", 1);
            Assert.True(GUI.IsShown("Chat muted client 5."));
            // A chat mute on client 5 drops only its chat: its voice and both of client 6's
            // channels still get through.
            Assert.Equal(new[] { false, true, true, true }, new[] { Says(5), Speaks(5), Says(6), Speaks(6) });
            Click("VC Off", 1);
            Assert.True(GUI.IsShown("chat: muted   vc: muted"));
            Assert.Equal(new[] { false, false, true, true }, new[] { Says(5), Speaks(5), Says(6), Speaks(6) });
            // Chat On and VC On are clicked at occurrence 0, which here are Friend's buttons.
            Click("Chat On");
            Click("VC On");
            Assert.True(Says(5) && Speaks(5));
            // Mute All sets both of Friend's mutes at once, and Unmute All clears both.
            Click("Mute All", 1);
            Assert.True(GUI.IsShown("Muted chat and voice for client 5."));
            Assert.False(Says(5) || Speaks(5));
            Click("Unmute All");
            Assert.True(Says(5) && Speaks(5));

            CloseMenu();
            RemovePlayer(5, friend);
            RemovePlayer(6, other);
        }

        [Fact]
        public void SpraysTabMutesForTheTypedMinutesClearsEverywhereAndSetsTheCooldown()
        {
            Body friend = AddPlayer(15, "Friend");
            // Sends a spray from the client and expects exactly one 31054 reply addressed back to
            // it. The reply echoes the spray's first string and carries two floats, which are
            // skipped; the reason text after them is returned.
            string Sprays(ushort id)
            {
                NetDataWriter spray = Net.CreateWriter(31050);
                spray.Put("c0ffee");
                spray.Put(1f);
                spray.Put(2f);
                spray.Put(0UL);
                SentMessage reject = Deliver(id, spray).Single(m => m.MsgId == 31054 && m.To == id);
                NetDataReader reader = reject.Reader();
                Assert.Equal("c0ffee", reader.GetString());
                reader.GetFloat();
                reader.GetFloat();
                return reader.GetString();
            }
            OpenWindow("Sprays");

            // Mute buttons: the tab's, then one per row (the host's, then Friend's).
            foreach ((string typed, int seconds) in new[] { ("1.5", 90), ("soon", 600), ("0", 6) })
            {
                // Typed minutes become seconds: "1.5" gives 90s, text that is not a number gives
                // 600s, and "0" gives 6s, which the status line reports as 0.1 minute(s).
                GUI.Type("Mute minutes:", typed);
                Click("Mute", 2);
                Assert.True(GUI.IsShown("15: Friend  |  Muted (" + seconds + "s)"), typed);
            }
            Assert.True(GUI.IsShown("Spray muted client 15 for 0.1 minute(s)."));
            // The time left on the last mute is quoted to the client in its spray rejection.
            Assert.Equal("Your sprays are muted by the host for 6s.", Sprays(15));
            Click("Unmute", 1);
            Assert.True(GUI.IsShown("15: Friend  |  Allowed"));
            Assert.True(GUI.IsShown("Spray unmuted client 15."));

            // Cleared so the clear messages counted below come only from these two clicks.
            Session.Sent.Clear();
            Click("Clear", 1);
            Click("Clear all");
            Assert.True(GUI.IsShown("Cleared sprays: 0"));
            // Each clear sends 31055 to the client: the row's Clear carries true and the client
            // id, while Clear all carries false.
            NetDataReader[] clears = Session.Sent.Where(m => m.MsgId == 31055 && m.To == 15).Select(m => m.Reader()).ToArray();
            Assert.Equal(2, clears.Length);
            Assert.True(clears[0].GetBool());
            Assert.Equal(15UL, clears[0].GetULong());
            Assert.False(clears[1].GetBool());

            // A quarter of the track with these offsets sets a 30-second cooldown, written to the
            // config file at once.
            Drag("Cooldown", 0.25f, 116f, 8f);
            Assert.True(GUI.IsShown("30s"));
            Assert.Contains("SprayCooldownSeconds = 30", Config);

            // The mute-minutes field and the cooldown are set back to fixed values so later tests
            // do not see this test's edits.
            GUI.Type("Mute minutes:", "10");
            Engine.Frame();
            CloseMenu();
            Game.SetConfig("meow.catpatch", "SprayCooldownSeconds", "20");
            RemovePlayer(15, friend);
        }

        [Fact]
        public void BansTabListsTheBanListAndUnbansBySteamIdOrTheEntryItself()
        {
            OpenWindow("Bans");
            // An empty ban list shows None.
            Assert.True(GUI.IsShown("None"));

            // Two entries share one Steam ID and one has none; the frame redraws the list with
            // them.
            BanList.Add("NULL", "Cheater", 76561198000000009);
            BanList.Add("10.0.0.7", "Griefer", 0);
            BanList.Add("10.0.0.8", "Cheater again", 76561198000000009);
            Engine.Frame();
            // Entries with a Steam ID are shown by it and labelled as Steam bans; the one without
            // is shown by IP and labelled as a fallback.
            Assert.True(GUI.IsShown("SteamID:76561198000000009  Name:Cheater"));
            Assert.True(GUI.IsShown("Steam ban"));
            Assert.True(GUI.IsShown("IP:10.0.0.7  Name:Griefer"));
            Assert.True(GUI.IsShown("IP/name fallback ban"));

            // The first Unban removes every entry with Cheater's Steam ID, including the second
            // IP, leaving Griefer; the second removes Griefer's entry itself, which has no ID to
            // match.
            Click("Unban");
            Assert.True(GUI.IsShown("Unbanned: SteamID:76561198000000009  Name:Cheater"));
            Assert.Equal(new[] { "Griefer" }, BanList.Entries.Select(e => e.name));
            Click("Unban");
            Assert.True(GUI.IsShown("Unbanned: IP:10.0.0.7  Name:Griefer"));
            Assert.Empty(BanList.Entries);
            Assert.True(GUI.IsShown("None"));
            CloseMenu();
        }

        [Fact]
        public void RunSettingsAreSavedToThePluginsConfig()
        {
            OpenWindow("Run Settings");
            // The trap sliders stay hidden until challenge mode is turned on below.
            Assert.False(GUI.IsShown("Trap amount"));

            // The first toggle turns DogpileEnabled off; the other three turn their challenge
            // options on.
            Click("Sleeping on others gives good quality sleep?");
            Click("Enable challenge mode");
            Click("Allow floating landmines");
            Click("Random spike trap orientation");
            // 2.4/4.9 of the track is expected to read as 2.5x, and the left end gives a beartrap
            // multiplier of 0.
            Drag("Trap amount", 2.4f / 4.9f);
            Drag("Beartrap", 0f);
            // The last rows lie below the visible area: the wheel over it brings them up.
            Input.mousePosition = new Vector3(1000f, 700f, 0f);
            // The wheel delta is zeroed after one frame so the list scrolls only once.
            Input.mouseScrollDelta = new Vector2(0f, -20f);
            Engine.Frame();
            Input.mouseScrollDelta = Vector2.zero;
            Engine.Frame();
            // A quarter of the thornback slider sets a count of 5.
            Drag("Elder thornbacks", 0.25f);
            GUI.Type("Starter kit item IDs", "medkit, pistol");
            Engine.Frame();

            Assert.True(GUI.IsShown("2.5x") && GUI.IsShown("0.0x") && GUI.IsShown("5"));
            // Read once so every line is checked against the same saved file.
            string config = Config;
            foreach (string line in new[]
            {
                "DogpileEnabled = false", "ChallengeModeEnabled = true", "ChallengeRandomLandmineHeight = true",
                "ChallengeRandomSpikeOrientation = true", "ChallengeTrapDensity = 2.5", "ChallengeTrapMultiplier_beartrap = 0",
                "ChallengeElderThornbackCount = 5", "ChallengeStarterKitItems = medkit, pistol"
            })
                Assert.Contains(line, config);

            CloseMenu();
            // Every changed key is written back so later tests, such as the challenge-mode one,
            // start from the same values.
            foreach ((string key, string value) in new[]
            {
                ("DogpileEnabled", "true"), ("ChallengeModeEnabled", "false"), ("ChallengeRandomLandmineHeight", "false"),
                ("ChallengeRandomSpikeOrientation", "false"), ("ChallengeTrapDensity", "1"), ("ChallengeTrapMultiplier_beartrap", "1"),
                ("ChallengeElderThornbackCount", "0"), ("ChallengeStarterKitItems", DefaultKit)
            })
                Game.SetConfig("meow.catpatch", key, value);
        }

        /// <summary>
        /// Value written back into ChallengeStarterKitItems after the run-settings test; the
        /// challenge test checks the items it lists.
        /// </summary>
        private const string DefaultKit = "medkit,combatpen,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,tourniquet,chestdrain,belt,pistol,headlamp";

        /// <summary>
        /// Finds instantiated copies of a prefab by their "(Clone)" suffix among the active
        /// objects.
        /// </summary>
        private static GameObject[] Spawned(string id) =>
            Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == id + "(Clone)").ToArray();

        /// <summary>
        /// Scene root objects, compared before and after the challenge run so that everything it
        /// spawned can be destroyed.
        /// </summary>
        private static GameObject[] Roots() => Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject).ToArray();

        [Fact]
        public void ChallengeModeScattersTrapsOncePerLayerAndGivesEachLivingPlayerTheKitOnce()
        {
            WorldGeneration world = WorldGeneration.world;
            // Saved so the tuple assignment at the end can restore the world's size and travel
            // distance.
            var saved = (world.chunkWidth, world.chunkHeight, world.halfWidth, world.halfHeight, world.totalTraveled);
            world.chunkHeight = 5;
            world.totalTraveled += 1000;
            Body host = GameWorld.Camera.body;
            // The host's items are copied so the kit added to the host can be told apart and
            // removed afterward.
            Item[] held = host.heldItems.ToArray(), worn = host.wornItems.ToArray();
            GameObject[] before = Roots();
            Body friend = AddPlayer(5, "Friend");
            Body dead = AddPlayer(6, "Dead");
            dead.alive = false;
            // Density 5, no beartraps, ten times the turrets, three elder thornbacks and random
            // spike orientation, with challenge mode enabled last.
            foreach ((string key, string value) in new[]
            {
                ("ChallengeTrapDensity", "5"), ("ChallengeTrapMultiplier_beartrap", "0"), ("ChallengeTrapMultiplier_turret", "10"),
                ("ChallengeElderThornbackCount", "3"), ("ChallengeRandomSpikeOrientation", "true"), ("ChallengeModeEnabled", "true")
            })
                Game.SetConfig("meow.catpatch", key, value);

            // Nothing is scattered while the world is still generating.
            world.generatingWorld = true;
            Engine.Run(1.5f);
            Assert.Empty(Spawned("spikestabber"));

            world.generatingWorld = false;
            // Ending generation with zero time since it finished lets the scatter happen within
            // the next 2 seconds.
            world.timeSinceFinishedGeneration = 0f;
            Engine.Run(2f);
            // Density 5: 2 to 2.5 spike stabbers, some turned, in each of the 50 chunks; turrets beside the world's side walls.
            Assert.InRange(Spawned("spikestabber").Length, 100, 125);
            Assert.Contains(Spawned("spikestabber"), s => s.transform.rotation.z != 0f);
            Assert.Empty(Spawned("beartrap"));
            GameObject[] turrets = Spawned("turret");
            Assert.NotEmpty(turrets);
            // Turrets sit at x = ±99 to three decimals and face inward: one at +99 has
            // localScale.x = -1.
            Assert.All(turrets, t => Assert.Equal(99f, Mathf.Abs(t.transform.position.x), 3));
            Assert.All(turrets, t => Assert.Equal(-Mathf.Sign(t.transform.position.x), t.transform.localScale.x));
            Assert.Equal(3, Spawned("thornbackelder").Length);

            // A living remote player gets the kit: a medkit holding the combat pen and sutures in
            // the first hand, the chest drain in the second, and the belt and headlamp worn, with
            // the pistol in the belt loaded with 12 rounds. The host gets a medkit too; the dead
            // player gets nothing.
            Item medkit = friend.heldItems[0];
            Assert.Equal("medkit", medkit.id);
            Assert.Contains(medkit.GetComponentsInChildren<Item>(), i => i.id == "combatpen");
            Assert.Contains(medkit.GetComponentsInChildren<Item>(), i => i.id == "medicalsuture");
            Assert.Equal("chestdrain", friend.heldItems[1].id);
            Assert.Equal(new[] { "belt", "headlamp" }, friend.wornItems.Select(i => i.id));
            Assert.Equal(12, friend.wornItems[0].GetComponentInChildren<GunScript>().loadedMag.rounds);
            Assert.Contains(host.heldItems, i => i != null && i.id == "medkit");
            Assert.All(dead.heldItems, Assert.Null);

            // Two more seconds on the same layer add no spikes and no kits; the two medkits are
            // Friend's and the host's.
            int spikes = Spawned("spikestabber").Length;
            Engine.Run(2f);
            Assert.Equal(spikes, Spawned("spikestabber").Length);
            Assert.Equal(2, Spawned("medkit").Length);
            // One more unit of travel counts as a new layer: at least another 100 spikes, but no
            // second kit.
            world.totalTraveled++;
            Engine.Run(1.5f);
            Assert.True(Spawned("spikestabber").Length >= spikes + 100);
            Assert.Equal(2, Spawned("medkit").Length);

            foreach ((string key, string value) in new[]
            {
                ("ChallengeModeEnabled", "false"), ("ChallengeTrapDensity", "1"), ("ChallengeTrapMultiplier_beartrap", "1"),
                ("ChallengeTrapMultiplier_turret", "1"), ("ChallengeElderThornbackCount", "0"), ("ChallengeRandomSpikeOrientation", "false")
            })
                Game.SetConfig("meow.catpatch", key, value);
            // Kit items new to the host are destroyed and its own items put back; every new scene
            // root, the spawned traps included, is then destroyed.
            foreach (Item item in host.heldItems.Concat(host.wornItems).Where(i => i != null).Except(held.Concat(worn)).ToArray()) Object.Destroy(item.gameObject);
            host.heldItems = held;
            host.wornItems.Clear();
            host.wornItems.AddRange(worn);
            foreach (GameObject g in Roots().Except(before)) Object.Destroy(g);
            RemovePlayer(5, friend);
            RemovePlayer(6, dead);
            (world.chunkWidth, world.chunkHeight, world.halfWidth, world.halfHeight, world.totalTraveled) = saved;
        }
    }
}
