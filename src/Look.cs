/*
 * A per-player component that, while the player is marked as wearing the look, adds a textured
 * head on a spine bone and a skinned suit, then paints or hides the body. It also shows spoken
 * lines as a floating text bubble with positional audio. Net sets the wearing flag and owner and
 * calls Say. LateUpdate builds the parts lazily on first need, keeps their visibility, shadows and
 * layers in step with the body each frame, and repaints the body only when the shown state
 * changes. Every object, mesh and material created here goes into one list that OnDestroy clears.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace TrumpParodyEmotes
{
    /// <summary>Puts the look on one player and keeps it there.</summary>
    internal class Look : MonoBehaviour
    {
        private PlayerControllerB player;
        /// <summary>
        /// Renderers whose enabled state, shadows and layer are copied from the body every frame.
        /// </summary>
        private readonly List<Renderer> parts = new List<Renderer>();
        /// <summary>
        /// Everything this component created, so it can all be destroyed together.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// built is set once the first build is attempted, hasSuit only if the suit succeeded, and
        /// dressed holds the last state passed to Dress.
        /// </summary>
        private bool built, hasSuit, dressed;
        private AudioSource voice;
        private TextMeshPro bubble;
        private float bubbleUntil;
        private bool firstPersonHidden;

        internal bool Wearing { get; private set; }
        /// <summary>
        /// The client id that announced the state. A remote player shows the look only while this
        /// matches their current client id, so a state left behind by another client in the same
        /// slot stays hidden.
        /// </summary>
        internal ulong Owner { get; private set; }

        internal static Look For(PlayerControllerB p)
        {
            // The existing component is reused, so each player gets at most one Look.
            var look = p.GetComponent<Look>();
            if (look == null)
            {
                look = p.gameObject.AddComponent<Look>();
                look.player = p;
            }
            return look;
        }

        internal void Set(bool wearing, ulong owner)
        {
            Wearing = wearing;
            Owner = owner;
        }

        internal void Say(string text, int line)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (bubble == null) BuildBubble();
            bubble.text = text;
            var clip = Clips.For(line);
            // The bubble stays for at least 4 seconds, or for the clip's length if that is longer;
            // a 6.5-second clip keeps it up for 6.5 seconds.
            bubbleUntil = Time.time + (clip != null ? Mathf.Max(4f, clip.length) : 4f);
            // The text still shows when no clip loaded. Audio is skipped then, and also for a dead
            // player.
            if (clip == null || player.isPlayerDead) return;
            if (voice == null)
            {
                // Parented to the head so the sound moves with the player. It uses full 3D
                // blending with linear falloff from 2 to 25 metres and no Doppler. It is routed
                // through the item audio's mixer group when there is one.
                voice = new GameObject("TrumpParodyVoice").AddComponent<AudioSource>();
                voice.transform.SetParent(player.playerGlobalHead, false);
                voice.spatialBlend = 1f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.minDistance = 2f;
                voice.maxDistance = 25f;
                voice.dopplerLevel = 0f;
                if (player.itemAudio != null) voice.outputAudioMixerGroup = player.itemAudio.outputAudioMixerGroup;
                owned.Add(voice.gameObject);
            }
            // Stopping first restarts the source, so a new line cuts off one still playing.
            voice.Stop();
            voice.clip = clip;
            voice.volume = Mathf.Clamp01(Plugin.Volume.Value);
            voice.Play();
        }

        private void LateUpdate()
        {
            if (player == null) return;
            bool local = GameNetworkManager.Instance != null
                && player == GameNetworkManager.Instance.localPlayerController;
            // The local player needs no owner check. A remote player needs Owner to match their
            // client id.
            bool show = Wearing && !player.isPlayerDead && (local || player.actualClientId == Owner);

            // Build sets built before making any parts, so a failed head or suit is logged once
            // and not retried every frame.
            if (show && !built) Build();
            if (built)
            {
                var model = player.thisPlayerModel;
                bool thirdPerson = show && local && ThirdPerson.Active;
                if (local) HideFirstPerson(thirdPerson);
                foreach (var part in parts)
                {
                    if (part == null) continue;
                    // Follows the body renderer, so the parts vanish whenever the body is
                    // disabled.
                    part.enabled = show && model.enabled;
                    part.shadowCastingMode = thirdPerson
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : model.shadowCastingMode;
                    // In third person the parts go to layer 0 with shadows on, so the local camera
                    // draws them. Otherwise they copy the body's layer and shadow mode and are
                    // seen or culled exactly like it.
                    part.gameObject.layer = thirdPerson ? 0 : model.gameObject.layer;
                }
                if (show != dressed) Dress(show);
            }
            if (bubble != null) UpdateBubble();
        }

        /// <summary>Hides or shows your own arms and visor.</summary>
        private void HideFirstPerson(bool hide)
        {
            // Only acts on a change, so forceRenderingOff is not rewritten every frame.
            if (hide == firstPersonHidden) return;
            firstPersonHidden = hide;
            if (player.thisPlayerModelArms != null)
                player.thisPlayerModelArms.forceRenderingOff = hide;
            if (player.localVisor != null)
                foreach (var r in player.localVisor.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = hide;
        }

        private void UpdateBubble()
        {
            // The bubble never shows over the local player's own head. It is placed 0.95 m above
            // the head.
            bool show = Time.time < bubbleUntil && !player.isPlayerDead
                        && player != GameNetworkManager.Instance.localPlayerController;
            bubble.gameObject.SetActive(show);
            if (!show) return;
            bubble.transform.position = player.playerGlobalHead.position + Vector3.up * 0.95f;
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam != null)
                bubble.transform.rotation =
                    Quaternion.LookRotation(bubble.transform.position - cam.transform.position);
        }

        private void BuildBubble()
        {
            var go = new GameObject("TrumpParodyBubble");
            go.transform.SetParent(transform, false);
            bubble = go.AddComponent<TextMeshPro>();
            if (player.usernameBillboardText != null)
                bubble.font = player.usernameBillboardText.font;
            // Rich text is off, so tags inside received lines show as plain characters.
            bubble.richText = false;
            bubble.fontSize = 2.2f;
            bubble.alignment = TextAlignmentOptions.Center;
            bubble.color = new Color(1f, 0.85f, 0.3f);
            bubble.rectTransform.sizeDelta = new Vector2(3f, 1f);
        }

        private void Build()
        {
            built = true;
            try { AddHead(); } catch (System.Exception e) { Plugin.Log.LogError("Could not add the head: " + e); }
            try { AddSuit(); hasSuit = true; } catch (System.Exception e) { Plugin.Log.LogError("Could not add the suit: " + e); }
        }

        /// <summary>The head, held on the spine.004 bone.</summary>
        private void AddHead()
        {
            var holder = new GameObject("TrumpParodyHead");
            owned.Add(holder);
            // Hangs on an anchor on spine.004, or on the head transform when that bone is missing.
            // The anchor cancels the bone's scale, so the offsets here are in metres along the
            // anchor's axes.
            holder.transform.SetParent(Anchor("spine.004", player.playerGlobalHead), false);
            holder.transform.localPosition = new Vector3(0f, Plugin.HeadHeight.Value, Plugin.HeadForward.Value);
            holder.transform.localScale = Vector3.one * Plugin.HeadScale.Value;

            holder.AddComponent<MeshFilter>().sharedMesh = HeadModel.Mesh;
            var r = holder.AddComponent<MeshRenderer>();
            r.sharedMaterial = NewMaterial(Color.white, HeadModel.Texture);
            parts.Add(r);
        }

        /// <summary>The suit, skinned from the body over the real bones.</summary>
        private void AddSuit()
        {
            var skin = SuitModel.Instance;
            // The mesh and object made by SuitModel are recorded below so OnDestroy removes them.
            SkinnedMeshRenderer r = skin.Create(player.thisPlayerModel, Plugin.SuitGirth.Value);
            owned.Add(r.sharedMesh);
            owned.Add(r.gameObject);
            var mats = new Material[skin.Colors.Length];
            // Makes one material per entry in Colors, in the same order.
            for (int i = 0; i < mats.Length; i++) mats[i] = NewMaterial(skin.Colors[i], null);
            r.sharedMaterials = mats;
            parts.Add(r);
        }

        private Material NewMaterial(Color color, Texture texture)
        {
            // A copy of the body's material, so the head and suit use the same shader as the body.
            var mat = new Material(player.thisPlayerModel.sharedMaterial);
            owned.Add(mat);
            // The body shader with the given texture and colour, without its normal and mask maps.
            mat.SetTexture("_BaseColorMap", texture);
            mat.SetTexture("_NormalMap", null);
            mat.SetTexture("_MaskMap", null);
            mat.DisableKeyword("_NORMALMAP");
            mat.DisableKeyword("_MASKMAP");
            mat.SetColor("_BaseColor", color);
            mat.SetFloat("_Smoothness", 0.2f);
            mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        /// <summary>A holder whose rotation is the named bone's rest rotation.</summary>
        /// <remarks>
        /// The rest rotation is read from the mesh bind poses: up runs from the spine to
        /// the middle of the upper arms, and ahead is across the arms and up. If the bones
        /// or bind poses are missing, the bone's current turn relative to the body is used.
        /// </remarks>
        private Transform Anchor(string boneName, Transform fallback)
        {
            var model = player.thisPlayerModel;
            Transform[] bones = model.bones;
            Matrix4x4[] binds;
            // Returns -1 when no bone has that name.
            int Find(string target) => System.Array.FindIndex(bones, b => b != null && b.name == target);
            // A bind pose maps mesh space into bone space, so its inverse applied to the origin
            // gives the bone's rest position in mesh space. Rest reads binds, which is assigned
            // only below, so it must not be called before that.
            Vector3 Rest(int b) => binds[b].inverse.MultiplyPoint3x4(Vector3.zero);

            int bone = Find(boneName);
            int spine = Find("spine");
            int left = Find("arm.L_upper");
            int right = Find("arm.R_upper");
            Transform parent = bone >= 0 ? bones[bone] : fallback;
            // The bone's own turn taken out and the body's put back.
            Quaternion rotation = Quaternion.Inverse(parent.rotation) * player.transform.rotation;

            binds = model.sharedMesh != null ? model.sharedMesh.bindposes : null;
            // The fallback: with this local rotation, the anchor's world rotation equals the
            // player root's rotation.
            if (bone >= 0 && spine >= 0 && left >= 0 && right >= 0
                && binds != null && binds.Length == bones.Length)
            {
                // Up runs from the spine's rest position to the midpoint of the upper arms. Ahead
                // is the cross product of the left-to-right arm line with up. A near-zero result,
                // meaning arms lined up with up, keeps the fallback.
                Vector3 up = ((Rest(left) + Rest(right)) * 0.5f - Rest(spine)).normalized;
                Vector3 ahead = Vector3.Cross(Rest(right) - Rest(left), up).normalized;
                if (ahead.sqrMagnitude > 0.1f)
                    rotation = Quaternion.LookRotation(binds[bone].MultiplyVector(ahead),
                                                       binds[bone].MultiplyVector(up));
            }
            else
            {
                Plugin.Log.LogWarning("Bone '" + boneName + "' setup not found; the head may sit crooked.");
            }

            var anchor = new GameObject("TrumpParody_" + boneName).transform;
            owned.Add(anchor.gameObject);
            anchor.SetParent(parent, false);
            anchor.localRotation = rotation;
            Vector3 scale = parent.lossyScale;
            // Cancels the parent's world scale per axis. A lossy scale of 0.01 gives 100, while an
            // axis below 0.0001 uses 1 to avoid dividing by zero. Because the absolute value is
            // taken, any sign in the scale is ignored.
            anchor.localScale = new Vector3(Inverse(scale.x), Inverse(scale.y), Inverse(scale.z));
            return anchor;
        }

        private static float Inverse(float v) =>
            Mathf.Abs(v) < 0.0001f ? 1f : 1f / Mathf.Abs(v);

        private static readonly Color Navy = new Color(0.1f, 0.14f, 0.28f);

        /// <summary>Paints the body, for everyone's view of it and your own.</summary>
        private void Dress(bool on)
        {
            dressed = on;
            // Passing a null block clears the overrides, restoring the body's own texture and
            // colour.
            MaterialPropertyBlock block = null;
            if (on)
            {
                block = new MaterialPropertyBlock();
                block.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
                block.SetColor("_BaseColor", Navy);
            }
            if (player.thisPlayerModelArms != null)
                player.thisPlayerModelArms.SetPropertyBlock(block);
            foreach (var model in new Renderer[]
                { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 })
            {
                if (model == null) continue;
                model.SetPropertyBlock(block);
                // With a suit, the body and badges are hidden because the suit takes their place.
                // If the suit failed, the body is only painted navy.
                model.forceRenderingOff = on && hasSuit;
            }
            var badge = player.playerBadgeMesh != null ? player.playerBadgeMesh.GetComponent<Renderer>() : null;
            if (badge != null) badge.forceRenderingOff = on && hasSuit;
            if (player.playerBetaBadgeMesh != null)
                player.playerBetaBadgeMesh.forceRenderingOff = on && hasSuit;
        }

        private void OnDestroy()
        {
            // Removing the component therefore removes every object, mesh and material it made.
            foreach (var o in owned) if (o != null) Destroy(o);
        }
    }
}
