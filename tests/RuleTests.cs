/*
 * Checks the rules beneath each feature, one class per component. ClipsTests builds small RIFF
 * WAVE files byte by byte, writes them to a temporary folder set as Plugin.Folder, and checks what
 * Clips.For returns and what is logged. The other classes start a World, change player flags or
 * config values, press keys and step the Engine. They often step 2.1 s so that the cooldown shared
 * by the line keys has run out before the next press.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using TrumpParodyEmotes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on, one class for each part.</summary>
    public class ClipsTests
    {
        /// <summary>
        /// Builds one chunk: a four-byte ASCII id, the body length as BitConverter's 4-byte int,
        /// the body, then one zero pad byte when the length is odd. A 3-byte LIST body comes to 4 +
        /// 4 + 3 + 1 = 12 bytes.
        /// </summary>
        private static byte[] Chunk(string id, byte[] body) =>
            Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body)
                .Concat(new byte[body.Length & 1]).ToArray();

        /// <summary>
        /// The 16-byte fmt body holds the format tag, channels, 8000 Hz, byte rate 16000 × channels
        /// and block align 2 × channels. Those last two suit 16-bit samples, so the 8-bit case
        /// differs only in its bits field.
        /// </summary>
        private static byte[] Fmt(short format, short channels, short bits) =>
            Chunk("fmt ", BitConverter.GetBytes(format).Concat(BitConverter.GetBytes(channels))
                .Concat(BitConverter.GetBytes(8000)).Concat(BitConverter.GetBytes(16000 * channels))
                .Concat(BitConverter.GetBytes((short)(2 * channels))).Concat(BitConverter.GetBytes(bits)).ToArray());

        /// <summary>Writes lineN.wav files into a folder of their own as the plug-in's folder.</summary>
        private static void Beside(params (int line, byte[] bytes)[] files)
        {
            World.Start();
            // A new temporary subdirectory per call keeps one test's files out of another's
            // folder.
            Plugin.Folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var (line, bytes) in files) File.WriteAllBytes(Path.Combine(Plugin.Folder, "line" + line + ".wav"), bytes);
        }

        /// <summary>
        /// The RIFF length counts the WAVE tag plus every inner chunk, pad bytes included.
        /// </summary>
        private static byte[] Wave(params byte[][] chunks) =>
            Chunk("RIFF", Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(c => c)).ToArray());

        [Fact]
        public void ReadsMono16BitPcm_SkipsOddChunks_CountsStereoInFrames_FileBesideWins()
        {
            Beside((1, Wave(Chunk("LIST", new byte[3]), Fmt(1, 1, 16), Chunk("data", new byte[16]))),
                (2, Wave(Fmt(1, 2, 16), Chunk("data", new byte[16]))));
            Assert.Equal((8, 1, 8000), (Clips.For(1).samples, Clips.For(1).channels, Clips.For(1).frequency));
            Assert.Equal((4, 2), (Clips.For(2).samples, Clips.For(2).channels));
            // No file beside: the embedded line3.wav, 0.8 s long.
            Assert.Equal(0.8f, Clips.For(3).length, 3);
            Assert.Null(Clips.For(8));
        }

        [Fact]
        public void RejectsWhatIsNoRiffWave_OtherFormats_AndDataBeforeFmt()
        {
            // The four rejects are bytes that are no RIFF WAVE, 8-bit PCM, format tag 3 (IEEE
            // float) instead of 1, and a data chunk before any fmt chunk.
            Beside((1, Encoding.ASCII.GetBytes("not a wave at all")),
                (2, Wave(Fmt(1, 1, 8), Chunk("data", new byte[16]))),
                (3, Wave(Fmt(3, 1, 16), Chunk("data", new byte[16]))),
                (4, Wave(Chunk("data", new byte[16]), Fmt(1, 1, 16))));
            for (int line = 1; line <= 4; line++)
            {
                Assert.Null(Clips.For(line));
                Assert.Contains("Could not load line" + line + ".wav", World.Log.ToString());
            }
        }
    }

    public class ControlsTests
    {
        /// <summary>
        /// Null when no voice source exists yet, through the null-conditional.
        /// </summary>
        private static string Heard(PlayerControllerB me) => World.Voice(me)?.clip.name;

        [Fact]
        public void LastBarSplits_OnlyEmotes1And2Play_AnEntryWithoutTextSendsNothing()
        {
            var me = World.Start();
            var other = new Peer(false);
            // Only the last bar splits text from emote: "a|b|2" shows "a|b" with emote 2. "Hi|x"
            // has no usable emote. "  |1" has blank text. "end|0" names emote 0, which does not
            // play.
            Plugin.Quotes[0].Value = "a|b|2";
            Plugin.Quotes[1].Value = "Hi|x";
            Plugin.Quotes[2].Value = "  |1";
            Plugin.Quotes[3].Value = "end|0";
            World.Press(Key.F1);
            Assert.Equal("a|b", GUI.Drawn.Last().text);
            Assert.Equal(2, me.playerBodyAnimator.GetInteger("emoteNumber"));
            // The emote is reset so the later check shows that neither F2 nor F3 set one.
            me.playerBodyAnimator.SetInteger("emoteNumber", 0);
            Engine.Step(2.1f);
            World.Press(Key.F2);
            Assert.Equal(("Hi", "line2"), (GUI.Drawn.Last().text, Heard(me)));
            Engine.Step(2.1f);
            World.Press(Key.F3);
            // The clip heard is still line2, because the blank entry started no voice of its own.
            Assert.Equal("line2", Heard(me));
            Assert.Equal(0, me.playerBodyAnimator.GetInteger("emoteNumber"));
            Engine.Step(2.1f);
            World.Press(Key.F4);
            // The blank entry sent nothing, so three messages arrive from four presses.
            World.Until(() => other.Got.Count == 3);
            Assert.Equal(new[] { "a|b", "Hi", "end" }, other.Got.Select(m => m.Text));
        }

        [Fact]
        public void OneCooldownForAllLines_ButNotForToggleOrView()
        {
            var me = World.Start();
            World.Press(Key.F1);
            Engine.Step(1f);
            // F2 one second after F1 falls inside the shared cooldown, so line1 is still the clip
            // heard.
            World.Press(Key.F2);
            Assert.Equal("line1", Heard(me));
            // F10 still works during that cooldown.
            World.Press(Key.F10);
            Assert.False(Look.For(me).Wearing);
            Engine.Step(1f);
            // Two seconds after F1, F2 plays, so the cooldown lies between one and two seconds.
            World.Press(Key.F2);
            Assert.Equal("line2", Heard(me));
        }

        [Fact]
        public void NoKeysWhileDead_TypingChat_InTheTerminal_OrWithTheQuickMenuOpen()
        {
            var me = World.Start();
            // Each state is set alone and cleared before the next, so any single one must block
            // both the line key and the toggle key.
            foreach (Action<bool> state in new Action<bool>[]
                     {
                         v => me.isPlayerDead = v, v => me.isTypingChat = v, v => me.inTerminalMenu = v,
                         v => me.quickMenuManager.isMenuOpen = v
                     })
            {
                state(true);
                World.Press(Key.F1);
                World.Press(Key.F10);
                Assert.Null(Heard(me));
                Assert.True(Look.For(me).Wearing);
                state(false);
            }
        }

        [Fact]
        public void NoEmoteWhereTheGameRefusesOne_OrSoonAfterTheLast()
        {
            var me = World.Start();
            // On a ladder the voice still plays, but no emote starts.
            me.isClimbingLadder = true;
            World.Press(Key.F1);
            Assert.Equal("line1", Heard(me));
            Assert.Equal(0, me.playerBodyAnimator.GetInteger("emoteNumber"));
            me.isClimbingLadder = false;
            Engine.Step(2.1f);
            // A value of 0 here counts as an emote just started. The line plays, but a new emote
            // does not.
            me.timeSinceStartingEmote = 0;
            World.Press(Key.F2);
            Assert.Equal("line2", Heard(me));
            Assert.Equal(0, me.playerBodyAnimator.GetInteger("emoteNumber"));
        }
    }

    public class NetTests
    {
        [Fact]
        public void TextIsCleaned_LineBreaksToSpaces_CutAt160()
        {
            World.Start();
            var other = new Peer(false);
            // The text is "two", CRLF, "lines " and 200 x's. Each break character becomes a space,
            // so CRLF turns into two spaces, and the result is cut to 160 characters.
            string text = "two\r\nlines " + new string('x', 200);
            Plugin.Quotes[0].Value = text + "|0";
            World.Press(Key.F1);
            World.Until(() => other.Got.Count == 1);
            Assert.Equal(text.Replace('\r', ' ').Replace('\n', ' ').Substring(0, 160), other.Got[0].Text);
        }

        [Fact]
        public void HostTakesOnlyTheSendersSlot_RelaysToAllButTheOwner_AnswersARequestToItsSender()
        {
            World.Start();
            var a = new Peer(false);
            var b = new Peer(false);
            // Peer a sends, in order, a quote claiming slot 2, a state for slot 1 naming owner 9,
            // a request, and a quote for slot 1.
            a.Send(World.KindQuote, 2, 2, text: "forged", line: 1);
            a.Send(World.KindState, 1, 9, true);
            a.Send(World.KindRequest, 0, 0);
            a.Send(World.KindQuote, 1, 1, text: "mark", line: 1);
            World.Until(() => b.Got.Count == 2 && a.Got.Count == 2);
            Engine.Step();
            // The host puts the sender in place of the owner it was told.
            Assert.Equal(new[] { new Message(0, World.KindState, 1, 1, true, "", 0), new Message(0, World.KindQuote, 1, 1, false, "mark", 1) }, b.Got);
            // Only a receives the answer to its request: the host's own slot 0 state and a's
            // corrected slot 1 state. Peer a never receives its own relayed messages.
            Assert.Equal(new[] { (0, 0UL), (1, 1UL) }, a.Got.Select(m => (m.Slot, m.Owner)));
            Assert.All(a.Got, m => Assert.Equal((World.KindState, true), (m.Kind, m.Flag)));
            // The true argument also finds inactive children, so the forged slot 2 quote left no
            // bubble at all.
            Assert.Empty(World.Lobby.allPlayerScripts[2].GetComponentsInChildren<TextMeshPro>(true));
        }

        [Fact]
        public void ABadMessageIsLoggedAndIgnored()
        {
            World.Start();
            var other = new Peer(false);
            // A single byte is not a full message. After it is logged, the next valid state from
            // the same peer still applies.
            other.Send(w => w.WriteValueSafe((byte)1));
            other.Send(World.KindState, 1, 1, true);
            var them = World.Lobby.allPlayerScripts[1];
            World.Until(() => World.Shows(them));
            Assert.Contains("Ignored a bad message", World.Log.ToString());
        }
    }

    public class LookTests
    {
        [Fact]
        public void HeadSitsAtHeadUpForwardAndSize_SuitIsSuitGirthThick()
        {
            // The config values are set in World.Start's before callback, so the look is built
            // with them.
            var me = World.Start(before: p =>
            {
                Plugin.HeadHeight.Value = 0.3f;
                Plugin.HeadForward.Value = 0.1f;
                Plugin.HeadScale.Value = 0.8f;
                Plugin.SuitGirth.Value = 2f;
            });
            var neck = me.thisPlayerModel.bones.Single(b => b.name == "spine.004");
            var head = World.Part(me, "TrumpParodyHead").transform;
            // The head sits at the neck plus (0, 0.3, 0.1) from HeadUp and HeadForward, at world
            // scale 0.8, facing world forward.
            World.Near(neck.position + new Vector3(0, 0.3f, 0.1f), head.position);
            World.Near(Vector3.one * 0.8f, head.lossyScale);
            World.Near(Vector3.forward, head.forward);
            var suit = ((SkinnedMeshRenderer)World.Part(me, "TrumpParodySuit")).sharedMesh;
            // The spine's box is 0.1 deep each way in the suit, which is 1.05 times this body's size.
            float depth = suit.vertices.Where((v, i) => suit.boneWeights[i].boneIndex0 == 0).Max(v => Math.Abs(v.z));
            // 0.1 / 1.05 × 2 is about 0.1905: the box depth scaled back to this body, then widened
            // by a SuitGirth of 2.
            Assert.Equal(0.1f / 1.05f * 2f, depth, 4);
        }

        [Fact]
        public void ABodyWithoutASuitBoneStaysVisibleAndNavy()
        {
            // Renaming thigh.L removes a bone the suit needs. The suit is skipped and logged, the
            // head still shows, and the body stays visible but painted navy.
            var me = World.Start(before: p => p.thisPlayerModel.bones.Single(b => b.name == "thigh.L").name = "thigh");
            Assert.Null(World.Part(me, "TrumpParodySuit"));
            Assert.True(World.Part(me, "TrumpParodyHead").enabled);
            Assert.Contains("Could not add the suit", World.Log.ToString());
            Assert.False(me.thisPlayerModel.forceRenderingOff);
            Assert.Equal(World.Navy, World.Paint(me.thisPlayerModel));
        }

        [Fact]
        public void DyingHidesTheLookAndGivesTheBodyBack()
        {
            var me = World.Start();
            me.isPlayerDead = true;
            // Death takes effect on the next step, not at the assignment.
            Engine.Step();
            Assert.False(World.Part(me, "TrumpParodyHead").enabled || World.Part(me, "TrumpParodySuit").enabled);
            Assert.False(me.thisPlayerModel.forceRenderingOff);
            Assert.Null(World.Paint(me.thisPlayerModel));
            me.isPlayerDead = false;
            Engine.Step();
            // Revival on the next step brings the look back and hides the body again.
            Assert.True(World.Shows(me) && me.thisPlayerModel.forceRenderingOff);
        }
    }

    public class ThirdPersonTests
    {
        [Fact]
        public void PulledIn0Point1BeforeAWall_NeverUnderHalfAMetre_NotMovedWhileTheLookIsOff()
        {
            var me = World.Start();
            var camera = me.gameplayCamera.transform;
            var eyes = camera.position;
            var seen = new List<Vector3>();
            RenderPipelineManager.beginContextRendering += (c, cameras) => seen.Add(camera.position);
            // The wall is a 4 × 4 m box 0.2 m thick, so its near face is 0.1 m in front of its
            // centre.
            var wall = new GameObject("Wall") { layer = 8 };
            var box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(4, 4, 0.2f);
            // The 0.15 m sphere meets its near face, 1.35 m behind the eyes, after 1.2 m.
            wall.transform.position = eyes - Vector3.forward * 1.45f;
            World.Press(Key.F11);
            // The sphere stops after 1.2 m and is pulled in 0.1 m more, which gives 1.1 m behind
            // the eyes.
            World.Near(eyes - Vector3.forward * 1.1f, seen.Last());
            // With the near face at 0.5 m, the sphere stops after 0.35 m, and pulling in gives
            // 0.25 m. That is clamped up to the half-metre floor.
            wall.transform.position = eyes - Vector3.forward * 0.6f;
            Engine.Step();
            World.Near(eyes - Vector3.forward * 0.5f, seen.Last());
            // On layer 0 the wall no longer stops the camera, so the full 2.4 m returns.
            wall.layer = 0;
            Engine.Step();
            World.Near(eyes - Vector3.forward * 2.4f, seen.Last());
            // With the look off, the camera stays at the eyes even while rendering, though third
            // person is still selected.
            World.Press(Key.F10);
            World.Near(eyes, seen.Last());
        }
    }
}
