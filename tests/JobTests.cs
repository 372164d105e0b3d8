/*
 * Drives the whole plug-in through the World and Engine helpers, with one end-to-end check per
 * feature. Each test starts a fresh World and may add Peer objects that record what they receive
 * in Got. It then presses keys or sends messages and polls with World.Until before asserting on
 * what peers received. Config entries are read back by binding them again with a throwaway
 * default, so an asserted value only matches if the plug-in had already bound that key with its
 * own default.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using TrumpParodyEmotes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    /// <summary>One test for each job in JOBS.md.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_BindsEveryEntry_CarriesControls_PatchesConnect_LogsLoaded()
        {
            World.Start();
            var config = World.Plugin.Config;
            // Each expected value differs from the default passed here, so a key the plug-in never
            // bound, or bound under another section, fails.
            Assert.Equal(1f, config.Bind("Audio", "Volume", 0f, "").Value);
            Assert.True(config.Bind("Look", "WearOnJoin", false, "").Value);
            Assert.Equal(Key.F10, config.Bind("Hotkeys", "ToggleLook", Key.None, "").Value);
            Assert.Equal(Key.F11, config.Bind("Hotkeys", "ThirdPerson", Key.None, "").Value);
            Assert.Equal(0.17f, config.Bind("Look", "HeadUp", 0f, "").Value);
            Assert.Equal(0.02f, config.Bind("Look", "HeadOffsetForward", 0f, "").Value);
            Assert.Equal(0.55f, config.Bind("Look", "HeadSize", 0f, "").Value);
            Assert.Equal(1.15f, config.Bind("Look", "SuitGirth", 0f, "").Value);
            for (int i = 1; i <= 7; i++)
            {
                // The seven quote slots map to F1 to F7 in order: Line3 expects Key.F1 + 2, which
                // is F3. Each default quote must end in a bar and then 1 or 2, with at least one
                // character before the bar.
                Assert.Equal(Key.F1 + (i - 1), config.Bind("Hotkeys", "Line" + i, Key.None, "").Value);
                Assert.Matches(@"^.+\|[12]$", config.Bind("ParodyLines", "Line" + i, "", "").Value);
            }
            // Single() also fails if more than one live Controls object exists.
            var controls = Engine.Live<Controls>().Single();
            Assert.NotNull(controls.GetComponent<ThirdPerson>());
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            Assert.Equal(HideFlags.HideAndDontSave, controls.gameObject.hideFlags);
            // Exactly one postfix is expected on the game's connect method, and it must be
            // declared by ConnectPatch.
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject"));
            Assert.Equal(typeof(ConnectPatch), patches.Postfixes.Single().PatchMethod.DeclaringType);
            Assert.Contains("loaded", World.Log.ToString());
        }

        [Fact]
        public void Join_WearsTheLook_TellsTheHost_AsksForAndShowsTheLooksWorn()
        {
            // As a client, the host peer should see exactly two messages: a state saying the look
            // is worn, then a request for the looks of others.
            var me = World.Start(asClient: true);
            var host = World.HostPeer;
            World.Until(() => host.Got.Count == 2);
            Assert.True(World.Shows(me));
            // The first message is compared whole, so any change in how that state is filled in
            // breaks this equality.
            Assert.Equal(new Message(1, World.KindState, 1, 1, true, "", 0), host.Got[0]);
            Assert.Equal(World.KindRequest, host.Got[1].Kind);

            // A state for slot 0 sent to client 1 only must be enough to make the first player's
            // look appear there.
            host.Send(World.KindState, 0, 0, true, to: 1);
            var first = World.Lobby.allPlayerScripts[0];
            World.Until(() => World.Shows(first));
        }

        [Fact]
        public void Look_HeadOnTheNeck_SuitOverTheBones_BodyPaintedAndHidden_UndoneWhenOff()
        {
            var me = World.Start();
            var head = World.Part(me, "TrumpParodyHead");
            var suit = (SkinnedMeshRenderer)World.Part(me, "TrumpParodySuit");
            Assert.True(World.Shows(me));
            // The check goes up two parents, so the head sits one object below a child of
            // spine.004 rather than directly on the bone.
            Assert.Equal("spine.004", head.transform.parent.parent.name);
            Assert.Same(HeadModel.Texture, ((MeshRenderer)head).sharedMaterial.GetTexture("_BaseColorMap"));
            Assert.Equal(8, HeadModel.Texture.width);
            Assert.Contains(suit.bones, b => b.name == "hand.R");
            // Fitted from the feet to the neck of a 1.55 m body.
            Assert.InRange(suit.sharedMesh.bounds.size.y, 1.5f, 1.75f);
            // The three level-of-detail bodies and both badges are hidden with forceRenderingOff
            // rather than disabled. The bodies and the first-person arms also get the navy paint.
            var body = new Renderer[] { me.thisPlayerModel, me.thisPlayerModelLOD1, me.thisPlayerModelLOD2 };
            var badges = new Renderer[] { me.playerBetaBadgeMesh, me.playerBadgeMesh.GetComponent<Renderer>() };
            Assert.All(body.Concat(badges), r => Assert.True(r.forceRenderingOff));
            Assert.All(body.Append(me.thisPlayerModelArms), r => Assert.Equal(World.Navy, World.Paint(r)));
            // The suit's navy is stored as displayed and taken to linear space for the renderer.
            var navy = SuitModel.Instance.Colors[0];
            World.Near(new Vector3(0.01002f, 0.01739f, 0.06372f), new Vector3(navy.r, navy.g, navy.b));

            // The Engine.Step that follows must undo all of it: renderers are no longer forced off
            // and the paint is removed.
            Look.For(me).Set(false, 0);
            Engine.Step();
            Assert.False(head.enabled || suit.enabled);
            Assert.All(body.Concat(badges), r => Assert.False(r.forceRenderingOff));
            Assert.All(body.Append(me.thisPlayerModelArms), r => Assert.Null(World.Paint(r)));
        }

        [Fact]
        public void Toggle_TakesTheLookOffAndOn_ForYouAndTheLobby()
        {
            var me = World.Start();
            var other = new Peer(false);
            // After the first F10 the look is gone, and the body is no longer forced hidden.
            World.Press(Key.F10);
            Assert.False(World.Shows(me));
            Assert.False(me.thisPlayerModel.forceRenderingOff);
            World.Press(Key.F10);
            Assert.True(World.Shows(me));
            // Each press is sent to the lobby, so the other peer gets two state messages for slot
            // 0 in press order: off, then on.
            World.Until(() => other.Got.Count == 2);
            Assert.Equal(new[] { false, true }, other.Got.Select(m => m.Flag));
            Assert.All(other.Got, m => Assert.Equal((World.KindState, 0), (m.Kind, m.Slot)));
        }

        [Fact]
        public void Lines_Key_GivesSubtitleVoiceEmote_AndSendsTheLine()
        {
            var me = World.Start();
            var other = new Peer(false);
            // Volume is changed after startup, and the voice below must still play at 0.5.
            World.Plugin.Config.Bind("Audio", "Volume", 0f, "").Value = 0.5f;
            World.Press(Key.F1);
            string text = "We're gonna make Lethal Company great again!";
            Assert.Equal(new[] { text, text }, GUI.Drawn.Select(l => l.text));
            var voice = World.Voice(me);
            Assert.True(voice.isPlaying);
            Assert.Equal(("line1", 0.5f), (voice.clip.name, voice.volume));
            // The number after the last bar of the default first quote picks the emote, 1 here.
            Assert.Equal(1, me.playerBodyAnimator.GetInteger("emoteNumber"));
            Assert.True(me.performingEmote);
            World.Until(() => other.Got.Count == 1);
            Assert.Equal(new Message(0, World.KindQuote, 0, 0, false, text, 1), other.Got[0]);
        }

        [Fact]
        public void Lobby_AnotherPlayersLookBubbleAndVoiceShow_WhileTheSlotIsStillTheirs()
        {
            World.Start();
            var other = new Peer(false);
            var them = World.Lobby.allPlayerScripts[1];
            other.Send(World.KindState, 1, 1, true);
            other.Send(World.KindQuote, 1, 1, text: "Hello", line: 2);
            // The voice appears only once the quote has been played, so waiting for it also waits
            // for both messages.
            World.Until(() => World.Voice(them) != null);
            Assert.True(World.Shows(them));
            var bubble = them.GetComponentsInChildren<TextMeshPro>().Single();
            Assert.Equal("Hello", bubble.text);
            // The bubble floats 0.95 m above the head.
            World.Near(them.playerGlobalHead.position + Vector3.up * 0.95f, bubble.transform.position);
            var voice = World.Voice(them);
            Assert.True(voice.isPlaying);
            Assert.Equal("line2", voice.clip.name);
            // The voice follows the head, is fully 3D and goes through the same mixer group as the
            // player's item audio.
            Assert.Same(them.playerGlobalHead, voice.transform.parent);
            Assert.Equal(1f, voice.spatialBlend);
            Assert.Same(them.itemAudio.outputAudioMixerGroup, voice.outputAudioMixerGroup);

            // Once the slot's client id changes, the look must be gone after one step.
            them.actualClientId = 5;
            Engine.Step();
            Assert.False(World.Shows(them));
        }

        [Fact]
        public void ThirdPerson_CyclesBehindFrontAndBack_MovingTheCameraOnlyWhileRendering()
        {
            var me = World.Start();
            var camera = me.gameplayCamera.transform;
            var eyes = camera.position;
            var seen = new List<(Vector3, Quaternion)>();
            // The camera is sampled when rendering begins, because it is only moved then. Outside
            // rendering it must stay at the eyes.
            RenderPipelineManager.beginContextRendering += (c, cameras) => seen.Add((camera.position, camera.rotation));

            World.Press(Key.F11);
            // The first press puts the view 2.4 m behind the eyes and hides the arms and visor.
            World.Near(eyes - Vector3.forward * 2.4f, seen.Last().Item1);
            Assert.True(me.thisPlayerModelArms.forceRenderingOff);
            Assert.All(me.localVisor.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));
            // Outside rendering the camera has been put back at the eyes.
            World.Near(eyes, camera.position);
            World.Press(Key.F11);
            // The second press puts it 2.4 m in front.
            World.Near(eyes + Vector3.forward * 2.4f, seen.Last().Item1);
            // Turned back to face you.
            Assert.True((seen.Last().Item2 * Vector3.forward).z < -0.9f);
            // The third press returns to first person, and the arms show again.
            World.Press(Key.F11);
            World.Near(eyes, seen.Last().Item1);
            Assert.False(me.thisPlayerModelArms.forceRenderingOff);
        }
    }
}
