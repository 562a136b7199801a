/*
 * Exercises the plugin's hugs, kisses, emote wheel and dogpile sleep by feeding raw network
 * messages into a session and checking the server's replies, the bodies' poses and speech, and the
 * log. The constructor puts the local body at the origin with empty speech. Dispose destroys the
 * created bodies, stops the session, resets keybinds, mouse and body state, and restarts hosting,
 * so each test starts alike. Remote bodies get a talker, text, animator and rigidbody for the
 * poses and lines to act on. JoinRemoteHost turns a test into a client session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Mods.Tests
{
    /// <summary>003's hugs, kisses, emotes, dogpile and host-compatibility detection, in sessions of the stand-in.</summary>
    [Collection("Game")]
    public class CatPatchSocialTests : IDisposable
    {
        private const string HostMissing = "Host does not appear to have CatPatch.";

        /// <summary>
        /// The local player's body, shared by every test in the collection and restored in Dispose.
        /// </summary>
        private readonly Body body = GameWorld.Camera.body;
        private readonly List<Body> created = new List<Body>();
        private readonly LogCapture log = new LogCapture();
        private readonly Vector3 mouse = Input.mousePosition;
        /// <summary>
        /// Happiness at construction, put back in Dispose because accepted hugs raise it.
        /// </summary>
        private readonly float happiness;

        public CatPatchSocialTests()
        {
            happiness = body.happiness;
            body.transform.position = Vector3.zero;
            body.talker.text.text = "";
            Engine.Run(1.1f);
        }

        public void Dispose()
        {
            // The body is held unconscious for one frame while the created bodies are destroyed
            // and the session stopped, then woken with its sleep state cleared.
            body.conscious = false;
            Engine.Frame();
            foreach (Body b in created) Object.Destroy(b.gameObject);
            Session.Stop();
            Engine.Frame();
            body.conscious = true;
            body.sleeping = false;
            body.forcedSleepQuality = null;
            body.happiness = happiness;
            body.rb.velocity = Vector2.zero;
            body.talker.text.text = "";
            // Both keys are unbound, so kiss and the emote wheel stay without a key unless a test
            // binds them.
            KeyBinds.cachedBinds["cat_patch_kiss"] = KeyCode.None;
            KeyBinds.cachedBinds["cat_patch_emote_wheel"] = KeyCode.None;
            Input.mousePosition = mouse;
            Session.StartHost(body);
            Engine.Run(1.1f);
            // Disposed last so the capture covers all of the cleanup.
            log.Dispose();
        }

        /// <summary>
        /// Records the body so Dispose destroys it.
        /// </summary>
        private Body NewBody(string name, float x)
        {
            Body b = new GameObject(name).AddComponent<Body>();
            b.transform.position = new Vector3(x, 0f, 0f);
            b.talker = b.gameObject.AddComponent<Talker>();
            b.talker.text = b.gameObject.AddComponent<TextMeshPro>();
            b.gameObject.AddComponent<Animator>();
            b.rb = b.gameObject.AddComponent<Rigidbody2D>();
            created.Add(b);
            return b;
        }

        private Body Remote(ushort id, float x, string name)
        {
            Body b = NewBody(name, x);
            Session.AddRemotePlayer(id, b, name);
            return b;
        }

        /// <summary>Joins a remote host (id 0, one unit away) as player 2, after a frame out of any session.</summary>
        private Body JoinRemoteHost()
        {
            // A frame out of any session separates the client session from the hosted one; the
            // local body becomes client 2 named Me.
            Session.Stop();
            Engine.Frame();
            Session.StartClient(body, 2, "Me");
            return Remote(Session.HostId, 1f, "Host");
        }

        /// <summary>
        /// Writes each payload value by its runtime type and skips any other type, so an integer
        /// literal boxed as int writes nothing; ids are therefore cast to ushort. Strings use
        /// PutLargeString, matching how the tests read them back.
        /// </summary>
        private static void Deliver(ushort from, ushort msgId, params object[] payload)
        {
            NetDataWriter writer = Net.CreateWriter(msgId);
            foreach (object value in payload)
            {
                switch (value)
                {
                    case ushort u: writer.Put(u); break;
                    case bool b: writer.Put(b); break;
                    case float f: writer.Put(f); break;
                    case string s: writer.PutLargeString(s); break;
                }
            }
            Session.Deliver(from, writer);
        }

        /// <summary>
        /// Every message sent to one client with one id, as readers the tests take the payload
        /// from.
        /// </summary>
        private static NetDataReader[] Sent(ushort to, ushort msgId) =>
            Session.Sent.Where(m => m.To == to && m.MsgId == msgId).Select(m => m.Reader()).ToArray();

        /// <summary>
        /// Each alert carries a single large string; 31064 carries hug alerts, and the kiss and
        /// version checks pass their own ids.
        /// </summary>
        private static string[] Alerts(ushort to, ushort msgId = 31064) => Sent(to, msgId).Select(r => r.GetLargeString()).ToArray();

        /// <summary>
        /// n matches split the log into n + 1 pieces, so this counts occurrences.
        /// </summary>
        private int Count(string text) => log.Text.Split(text).Length - 1;

        /// <summary>Holds the emote-wheel key (Q) with the cursor mid-screen, moves it over the slot and lets go; true when the wheel was shown.</summary>
        private static bool PickEmote(int slot)
        {
            KeyBinds.cachedBinds["cat_patch_emote_wheel"] = KeyCode.Q;
            Input.mousePosition = new Vector3(960f, 540f, 0f);
            Input.Hold(KeyCode.Q);
            Engine.Frame();
            // Checked while the key is still held, before the release picks a slot.
            bool shown = new[] { "Emotes", "Sit", "Lay", "Sleep" }.All(GUI.IsShown);
            // Slots lie 120 degrees apart starting straight up: slot 0 is -90 degrees, giving
            // (960, 626), 86 pixels above centre in mouse coordinates; slot 1 is 30 degrees,
            // giving about (1034, 497).
            float angle = (slot * 120f - 90f) * Mathf.Deg2Rad;
            Input.mousePosition = new Vector3(960f + 86f * Mathf.Cos(angle), 540f - 86f * Mathf.Sin(angle), 0f);
            Input.Release(KeyCode.Q);
            Engine.Frame();
            return shown;
        }

        private static (string state, float time) Pose(Body b, int layer)
        {
            // Reports which of the two sit states a layer is in and how far through it; any other
            // state gives an empty name.
            AnimatorStateInfo info = b.GetComponent<Animator>().GetCurrentAnimatorStateInfo(layer);
            foreach (string state in new[] { "ExperimentSit", "ArmsSit" })
                if (info.IsName(state)) return (state, info.normalizedTime);
            return ("", info.normalizedTime);
        }

        [Fact]
        public void HugKeyAsksTheNearestPlayerAndAnAcceptedHugPosesBothForThreeSecondsWithTheChosenLine()
        {
            // Friend at 1 unit is the nearest; Far at 4 units must get no prompt.
            Body friend = Remote(21, 1f, "Friend");
            Remote(22, 4f, "Far");

            Game.Press(KeyCode.H);
            NetDataReader prompt = Sent(21, 31061).Single();
            Assert.Equal(Session.HostId, prompt.GetUShort());
            Assert.Equal("Host", prompt.GetLargeString());
            Assert.Empty(Sent(22, 31061));

            // Friend's acknowledgement makes the host log the delivery; its acceptance then starts
            // a 3-second hug sent to both remote players.
            Deliver(21, 31065, Session.HostId);
            Assert.Contains("Hug request delivered to Friend.", log.Text);
            Deliver(21, 31062, Session.HostId, true);
            NetDataReader start = Sent(21, 31063).Single();
            Assert.Equal((Session.HostId, (ushort)21, 3f), (start.GetUShort(), start.GetUShort(), start.GetFloat()));
            string line = start.GetLargeString();
            Assert.NotEmpty(line);
            Assert.Equal(line, body.talker.text.text);
            Assert.Single(Sent(22, 31063));

            // At 2.8 seconds both still face each other with eyes closed and are pushed together;
            // by 3.4 the hug is over and the eyes are open.
            Engine.Run(2.8f);
            Assert.Equal(new Vector2(1f, 1f), body.targetLookPos);
            Assert.Equal(new Vector2(0f, 1f), friend.targetLookPos);
            Assert.True(body.eyeCloseTime > 0f && friend.eyeCloseTime > 0f);
            Assert.True(body.rb.velocity.x > 0f && friend.rb.velocity.x < 0f);
            Engine.Run(0.6f);
            Assert.Equal(0f, body.eyeCloseTime);
            Assert.Equal(0f, friend.eyeCloseTime);
        }

        [Fact]
        public void PromptedHostAnswersWithTheKeysAndUnacknowledgedOrLegacyRequestsAreAnswered()
        {
            Body friend = Remote(23, 1f, "Friend");
            Remote(24, -1f, "Stranger");

            // The prompt is drawn on the next frame; J rejects it, alerting Friend both that it
            // arrived and that it was refused.
            Deliver(23, 31060, Session.HostId);
            Engine.Frame();
            Assert.True(GUI.IsShown("Friend wants to hug. Press H to accept or J to reject."));
            Game.Press(KeyCode.J);
            Assert.Equal(new[] { "Hug request delivered to Host.", "Host rejected your hug." }, Alerts(23));

            Deliver(23, 31060, Session.HostId);
            // Accepting with H starts a hug with Friend as the requester, and Friend's body speaks
            // the line.
            Game.Press(KeyCode.H);
            NetDataReader start = Sent(23, 31063).Single();
            Assert.Equal((ushort)23, start.GetUShort());
            start.GetUShort();
            start.GetFloat();
            Assert.Equal(start.GetLargeString(), friend.talker.text.text);

            Session.Sent.Clear();
            // Stranger is prompted but never acknowledges, so Friend is told after between 2.4 and
            // 2.6 seconds.
            Deliver(23, 31060, (ushort)24);
            Assert.Single(Sent(24, 31061));
            Engine.Run(2.4f);
            Assert.Empty(Alerts(23));
            Engine.Run(0.2f);
            Assert.Equal(new[] { "No hug response from Stranger. Encourage them to get Catpatch :)" }, Alerts(23));

            // A message with id 30990 is answered on 30994 with the version notice.
            Deliver(23, 30990);
            Assert.Equal(new[] { "This server uses a newer CatPatch version. Please update CatPatch to use hugs here." }, Alerts(23, 30994));
        }

        [Fact]
        public void HostRefusesInvalidHugsAndStaleAnswersAndCoolsDownTheHappinessReward()
        {
            const string refused = "Cannot hug that player right now. Move closer and try again.";
            Body a = Remote(31, 2f, "A");
            Body b = Remote(32, 3f, "B");

            // Three refusals: a hug with oneself, an unconscious target, and a target 5.1 units
            // away; B is never prompted.
            Deliver(31, 31060, (ushort)31);
            b.conscious = false;
            Deliver(31, 31060, (ushort)32);
            b.conscious = true;
            b.transform.position = new Vector3(7.1f, 0f, 0f);
            Deliver(31, 31060, (ushort)32);
            b.transform.position = new Vector3(3f, 0f, 0f);
            Assert.Equal(new[] { refused, refused, refused }, Alerts(31));
            Assert.Empty(Sent(32, 31061));

            Deliver(31, 31060, (ushort)32);
            // B acknowledges, but an answer after 10.1 seconds finds the request expired.
            Deliver(32, 31065, (ushort)31);
            Engine.Run(10.1f);
            Deliver(32, 31062, (ushort)31, true);
            Assert.Equal(new[] { "That hug request expired." }, Alerts(32));

            Deliver(31, 31060, (ushort)32);
            // An answer naming a requester that never asked starts nothing; the matching one
            // starts the hug and raises both happiness values to between 1 and 5.
            Deliver(32, 31062, (ushort)33, true);
            Assert.Empty(Sent(31, 31063));
            Deliver(32, 31062, (ushort)31, true);
            Assert.Single(Sent(31, 31063));
            Assert.InRange(a.happiness, 1f, 5f);
            Assert.InRange(b.happiness, 1f, 5f);

            (float, float) rewarded = (a.happiness, b.happiness);
            // A second accepted hug 11 seconds later still starts but leaves both happiness values
            // unchanged.
            Engine.Run(11f);
            Deliver(31, 31060, (ushort)32);
            Deliver(32, 31062, (ushort)31, true);
            Assert.Equal(2, Sent(31, 31063).Length);
            Assert.Equal(rewarded, (a.happiness, b.happiness));
        }

        [Fact]
        public void ClientAcknowledgesAndAnswersHugPromptsPlaysTheHostsStartAndIsToldOfItsOwnRequests()
        {
            Body host = JoinRemoteHost();

            // The host's prompt is acknowledged as soon as it arrives, before it is drawn; H then
            // answers yes.
            Deliver(Session.HostId, 31061, Session.HostId, "Host");
            Assert.Equal(Session.HostId, Sent(Session.HostId, 31065).Single().GetUShort());
            Engine.Frame();
            Assert.True(GUI.IsShown("Host wants to hug. Press H to accept or J to reject."));
            Game.Press(KeyCode.H);
            NetDataReader answer = Sent(Session.HostId, 31062).Single();
            Assert.Equal((Session.HostId, true), (answer.GetUShort(), answer.GetBool()));

            // The start names the host and this client (id 2) with a 3-second duration, and the
            // host's body speaks the line.
            Deliver(Session.HostId, 31063, Session.HostId, (ushort)2, 3f, "Warm...");
            Engine.Frame();
            Assert.Equal("Warm...", host.talker.text.text);
            Assert.Equal(new Vector2(1f, 1f), body.targetLookPos);
            Assert.True(body.eyeCloseTime > 0f && host.eyeCloseTime > 0f);

            // The host's delivered alert counts as an answer, so after 3.1 seconds the host is
            // still not declared missing.
            Game.Press(KeyCode.H);
            Assert.Equal(Session.HostId, Sent(Session.HostId, 31060).Single().GetUShort());
            Deliver(Session.HostId, 31064, "Hug request delivered to Host.");
            Engine.Run(3.1f);
            Assert.Contains("Hug request delivered to Host.", log.Text);
            Assert.DoesNotContain(HostMissing, log.Text);
        }

        [Fact]
        public void KissNeedsABoundKeyAndRunsTheSamePromptAndAnswerWithItsOwnPoseAndLine()
        {
            Body friend = Remote(41, 1f, "Friend");

            // With no kiss key bound, the host answers at once with two alerts and shows no
            // prompt.
            Deliver(41, 31070, Session.HostId);
            Assert.Equal(new[] { "Kiss request sent to Host.", "Host does not have a kiss key bound." }, Alerts(41, 31074));

            KeyBinds.cachedBinds["cat_patch_kiss"] = KeyCode.K;
            Deliver(41, 31070, Session.HostId);
            // Once the key is bound, the prompt stays up for between 7.9 and 8.1 seconds.
            Engine.Run(7.9f);
            Assert.True(GUI.IsShown("Friend wants to kiss."));
            Engine.Run(0.2f);
            Assert.False(GUI.IsShown("Friend wants to kiss."));
            Deliver(41, 31070, Session.HostId);
            Game.Press(KeyCode.J);
            Assert.Equal("Host declined the bit.", Alerts(41, 31074).Last());

            Session.Sent.Clear();
            // At 3.6 units apart the request is dropped with no prompt and no reply.
            friend.transform.position = new Vector3(4.6f, 0f, 0f);
            Deliver(41, 31070, Session.HostId);
            Engine.Frame();
            Assert.False(GUI.IsShown("Friend wants to kiss."));
            Assert.Empty(Session.Sent);

            friend.transform.position = new Vector3(1f, 0f, 0f);
            Game.Press(KeyCode.K);
            NetDataReader prompt = Sent(41, 31071).Single();
            Assert.Equal((Session.HostId, "Host"), (prompt.GetUShort(), prompt.GetLargeString()));
            Deliver(41, 31072, Session.HostId, true);
            NetDataReader start = Sent(41, 31073).Single();
            // A kiss lasts 2.2 seconds: the line is spoken between 0.9 and 1.2 seconds in, eyes
            // are closed by 2.0 and open again by 2.6.
            Assert.Equal((Session.HostId, (ushort)41, 2.2f), (start.GetUShort(), start.GetUShort(), start.GetFloat()));
            string line = start.GetLargeString();

            Engine.Run(0.9f);
            Assert.Equal("", body.talker.text.text);
            Engine.Run(0.3f);
            Assert.Equal(line, body.talker.text.text);
            Engine.Run(0.8f);
            Assert.True(body.eyeCloseTime > 0f && friend.eyeCloseTime > 0f);
            Assert.Equal(new Vector2(0f, 1f), friend.targetLookPos);
            Engine.Run(0.6f);
            Assert.Equal(0f, body.eyeCloseTime);
        }

        [Fact]
        public void EmoteWheelPosesThePlayerEverywhereAndTheHostChecksTheIdAndTheBody()
        {
            Body friend = Remote(51, 2f, "Friend");
            GameObject ladder = new GameObject("Ladder");

            // Slot 0 closes the wheel, puts the host in the sit states on both animator layers and
            // sends the remote player the host's id with the lowercase emote name.
            Assert.True(PickEmote(0));
            Assert.False(GUI.IsShown("Sit"));
            Assert.Equal(("ExperimentSit", "ArmsSit"), (Pose(body, 0).state, Pose(body, 1).state));
            NetDataReader start = Sent(51, 31081).Single();
            Assert.Equal((Session.HostId, "sit"), (start.GetUShort(), start.GetLargeString()));

            // An unknown id, punctuation, a 33-character id and an empty id are each ignored.
            foreach (string id in new[] { "dance", "sit!", new string('a', 33), "" })
                Deliver(51, 31080, id);
            // Each state is turned on alone while Friend asks to sit, then off again: dead,
            // unconscious, asleep, not standing, on attack cooldown or on a ladder each block the
            // emote.
            var states = new Action<bool>[]
            {
                on => friend.alive = !on, on => friend.conscious = !on, on => friend.sleeping = on, on => friend.standing = !on,
                on => friend.attackCooldown = on ? 1f : 0f, on => friend.currentClimbable = on ? ladder : null
            };
            foreach (Action<bool> state in states)
            {
                state(true);
                Deliver(51, 31080, "sit");
                state(false);
            }
            Object.Destroy(ladder);
            // The only start sent is the host's own, and Friend is not posed.
            Assert.Single(Sent(51, 31081));
            Assert.Equal("", Pose(friend, 0).state);

            // The id is trimmed and lowercased; lay holds the sit state at 0.55 with the animator
            // frozen.
            Deliver(51, 31080, " LAY ");
            start = Sent(51, 31081).Last();
            Assert.Equal(((ushort)51, "lay"), (start.GetUShort(), start.GetLargeString()));
            Assert.Equal(("ExperimentSit", 0.55f), Pose(friend, 0));
            Assert.Equal(0f, friend.GetComponent<Animator>().speed);

            // Moving the body ends the pose and restores the animator speed.
            friend.transform.position = new Vector3(3f, 0f, 0f);
            Engine.Frame();
            Assert.Equal(("", 0f), Pose(friend, 0));
            Assert.Equal(1f, friend.GetComponent<Animator>().speed);
        }

        [Fact]
        public void ClientsPoseTheBodyTheHostStartedAndOfflineTheEmotePlaysAtOnce()
        {
            Body host = JoinRemoteHost();
            // Sleep holds the host's body in the sit state at 0.99 with its eyes closed.
            Deliver(Session.HostId, 31081, Session.HostId, "sleep");
            Engine.Frame();
            Assert.Equal(("ExperimentSit", 0.99f), Pose(host, 0));
            Assert.True(host.eyeCloseTime > 0f);

            // A crouching player asks nothing, so the host's silent refusal never marks it missing.
            body.standing = false;
            Assert.True(PickEmote(0));
            Engine.Run(3.1f);
            body.standing = true;
            Assert.Empty(Sent(Session.HostId, 31080));
            Assert.DoesNotContain(HostMissing, log.Text);
            // Standing again, the pick is sent to the host as sit.
            PickEmote(0);
            Assert.Equal("sit", Sent(Session.HostId, 31080).Single().GetLargeString());

            // Offline, slot 1 plays lay at once and sends nothing.
            Session.StartOffline(body);
            Engine.Frame();
            Assert.True(PickEmote(1));
            Assert.Equal(("ExperimentSit", 0.55f), Pose(body, 0));
            Assert.Empty(Session.Sent);
        }

        [Fact]
        public void SleepersWithinAUnitFormADogpileThatEndsWhenOneLeavesWakesOrTheOptionIsOff()
        {
            const string boost = "Dogpile sleep boost activated. Sleep quality: Good.";
            // Friend sleeps half a unit away; once the local body sleeps too, its forced BAD
            // quality becomes GOOD and is logged once, while the remote body is left alone.
            Body friend = Remote(61, 0.5f, "Friend");
            friend.sleeping = true;
            Engine.Run(0.3f);
            body.forcedSleepQuality = Body.SleepQuality.BAD;
            body.sleeping = true;
            Engine.Run(0.3f);
            Assert.Equal(Body.SleepQuality.GOOD, body.forcedSleepQuality);
            Assert.Null(friend.forcedSleepQuality);
            Assert.Equal(1, Count(boost));

            // At 1.5 units apart the pile ends and BAD returns; coming back forms it again with a
            // second log line.
            body.transform.position = new Vector3(-1f, 0f, 0f);
            Engine.Run(0.3f);
            Assert.Equal(Body.SleepQuality.BAD, body.forcedSleepQuality);
            body.transform.position = Vector3.zero;
            Engine.Run(0.3f);
            Assert.Equal(Body.SleepQuality.GOOD, body.forcedSleepQuality);
            Assert.Equal(2, Count(boost));

            // Waking ends the pile the same way, and turning the config option off ends it within
            // a frame.
            body.sleeping = false;
            Engine.Run(0.3f);
            Assert.Equal(Body.SleepQuality.BAD, body.forcedSleepQuality);
            body.sleeping = true;
            Engine.Run(0.3f);
            Assert.Equal(Body.SleepQuality.GOOD, body.forcedSleepQuality);

            Game.SetConfig("meow.catpatch", "DogpileEnabled", "false");
            Engine.Frame();
            Assert.Equal(Body.SleepQuality.BAD, body.forcedSleepQuality);
            Game.SetConfig("meow.catpatch", "DogpileEnabled", "true");
        }

        [Fact]
        public void ClientStopsSendingToAHostThatNeverAnswersUntilItAnswersAgain()
        {
            JoinRemoteHost();
            KeyBinds.cachedBinds["cat_patch_kiss"] = KeyCode.K;

            // No reply comes: nothing is logged at 2.8 seconds, and by 3.1 the host is declared
            // missing once.
            Game.Press(KeyCode.H);
            Assert.Single(Sent(Session.HostId, 31060));
            Engine.Run(2.8f);
            Assert.DoesNotContain(HostMissing, log.Text);
            Engine.Run(0.3f);
            Assert.Equal(1, Count(HostMissing + " Hugs is disabled on this server."));

            Session.Sent.Clear();
            // While marked missing, hug, kiss and emote send nothing and log nothing more.
            Game.Press(KeyCode.H);
            Game.Press(KeyCode.K);
            PickEmote(0);
            Assert.Empty(Session.Sent);
            Assert.Equal(1, Count(HostMissing));

            // A prompt from the host clears the mark: it is acknowledged, and J sends a refusal.
            Deliver(Session.HostId, 31061, Session.HostId, "Host");
            Game.Press(KeyCode.J);
            Assert.Single(Sent(Session.HostId, 31065));
            NetDataReader answer = Sent(Session.HostId, 31062).Single();
            Assert.Equal((Session.HostId, false), (answer.GetUShort(), answer.GetBool()));
        }

        [Fact]
        public void DeclinedKissInAClientSessionDoesNotMarkTheHostAsMissingCatPatch()
        {
            JoinRemoteHost();
            KeyBinds.cachedBinds["cat_patch_kiss"] = KeyCode.K;

            // The decline alert arrives before the wait ends, so the host is not marked missing
            // and a second K sends again.
            Game.Press(KeyCode.K);
            Assert.Equal(Session.HostId, Sent(Session.HostId, 31070).Single().GetUShort());
            Deliver(Session.HostId, 31074, "Host declined the bit.");
            Engine.Run(3.1f);
            Assert.Contains("Host declined the bit.", log.Text);
            Assert.DoesNotContain(HostMissing, log.Text);

            Game.Press(KeyCode.K);
            Assert.Equal(2, Sent(Session.HostId, 31070).Length);
        }
    }
}
