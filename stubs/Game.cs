// Stand-in for the game the plug-in runs in (a host program that can't be had here): its player
// controller and managers with the fields the plug-in reads, and a lobby of player slots, each
// built like the game's player. Nothing of the game is played; the example and tests set the
// players' state by hand.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

public class GameNetworkManager
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public Camera activeCamera;
    /// <summary>The room's layer, 8, as the layer of walls.</summary>
    public int collidersAndRoomMask = 1 << 8;

    /// <summary>A new lobby of empty slots, none of them local yet.</summary>
    public static StartOfRound CreateLobby(int slots = 4)
    {
        GameNetworkManager.Instance = new GameNetworkManager();
        Instance = new StartOfRound();
        Instance.allPlayerScripts = Enumerable.Range(0, slots).Select(PlayerControllerB.Create).ToArray();
        return Instance;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerDead, isTypingChat, inTerminalMenu, isClimbingLadder, performingEmote;
        public float timeSinceStartingEmote = 1f;
        public QuickMenuManager quickMenuManager;
        public Animator playerBodyAnimator;
        public Transform playerGlobalHead, localVisor;
        public AudioSource itemAudio;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public MeshFilter playerBadgeMesh;
        public MeshRenderer playerBetaBadgeMesh;
        public TextMeshProUGUI usernameBillboardText;
        public Camera gameplayCamera;

        private void Update() => timeSinceStartingEmote += Time.deltaTime;

        // The game refuses an emote while something else holds the player, such as a ladder.
        private bool CheckConditionsForEmote() => !isClimbingLadder && !isPlayerDead;

        // The game's server plays the emote for the others; nothing here shows other clients' bodies.
        public void StartPerformingEmoteServerRpc() { }

        /// <summary>Makes this player the local one, as the game does when you join.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
            StartOfRound.Instance.activeCamera = gameplayCamera;
            gameplayCamera.enabled = true;
            // Your own body casts only its shadow, on a layer your camera leaves out.
            thisPlayerModel.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            thisPlayerModel.gameObject.layer = 23;
        }

        /// <summary>Slot i stands at x = 3i facing +z, its bones turned as an imported rig's are.</summary>
        internal static PlayerControllerB Create(int slot)
        {
            var root = new GameObject("Player" + slot).transform;
            root.position = new Vector3(slot * 3f, 0, 0);
            var p = root.gameObject.AddComponent<PlayerControllerB>();
            p.playerClientId = p.actualClientId = (ulong)slot;
            p.playerBodyAnimator = root.gameObject.AddComponent<Animator>();
            p.quickMenuManager = root.gameObject.AddComponent<QuickMenuManager>();

            var bones = new List<Transform>();
            Transform Bone(string name, Transform parent, float x, float y, float z)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.position = root.position + new Vector3(x, y, z);
                bone.rotation = Quaternion.AngleAxis(-90, Vector3.right);
                bones.Add(bone);
                return bone;
            }
            var rig = new GameObject("metarig").transform;
            rig.SetParent(root, false);
            var spine = Bone("spine", rig, 0, 0.95f, 0);
            var chest = Bone("spine.003", Bone("spine.002", Bone("spine.001", spine, 0, 1.1f, 0), 0, 1.25f, 0), 0, 1.4f, 0);
            var neck = Bone("spine.004", chest, 0, 1.55f, 0);
            foreach (var side in new[] { "L", "R" })
            {
                // Right-side bones at +x.
                float x = side == "R" ? 1 : -1;
                var upper = Bone("arm." + side + "_upper", Bone("shoulder." + side, chest, 0.05f * x, 1.45f, 0), 0.2f * x, 1.45f, 0);
                Bone("hand." + side, Bone("arm." + side + "_lower", upper, 0.22f * x, 1.17f, 0), 0.24f * x, 0.9f, 0);
                var foot = Bone("foot." + side, Bone("shin." + side, Bone("thigh." + side, spine, 0.1f * x, 0.92f, 0), 0.1f * x, 0.5f, 0), 0.1f * x, 0.08f, 0);
                Bone("toe." + side, foot, 0.1f * x, 0.02f, 0.12f);
            }

            var material = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
            material.SetTexture("_BaseColorMap", new Texture2D(2, 2));
            material.SetTexture("_NormalMap", new Texture2D(2, 2));
            material.EnableKeyword("_NORMALMAP");
            SkinnedMeshRenderer Model(string name, Transform parent)
            {
                var r = Part<SkinnedMeshRenderer>(name, parent, parent.position);
                r.sharedMaterial = material;
                return r;
            }
            p.thisPlayerModel = Model("ScavengerModel", root);
            p.thisPlayerModel.bones = bones.ToArray();
            p.thisPlayerModel.rootBone = spine;
            p.thisPlayerModel.localBounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.8f, 1.9f, 0.5f));
            // Bind poses from the bones' rest places, in the body renderer's space.
            var toWorld = p.thisPlayerModel.transform.localToWorldMatrix;
            p.thisPlayerModel.sharedMesh = new Mesh
            {
                name = "ScavengerModel",
                bindposes = bones.Select(b => b.worldToLocalMatrix * toWorld).ToArray()
            };
            p.thisPlayerModelLOD1 = Model("LOD1", root);
            p.thisPlayerModelLOD2 = Model("LOD2", root);

            p.playerGlobalHead = new GameObject("PlayerHead").transform;
            p.playerGlobalHead.SetParent(neck, false);
            p.playerGlobalHead.position = root.position + new Vector3(0, 1.7f, 0);
            p.gameplayCamera = Part<Camera>("MainCamera", root, root.position + new Vector3(0, 1.6f, 0.1f));
            p.gameplayCamera.enabled = false;
            p.thisPlayerModelArms = Model("ScavengerModelArms", p.gameplayCamera.transform);
            p.localVisor = Part<MeshRenderer>("ScavengerHelmet", p.gameplayCamera.transform, p.gameplayCamera.transform.position).transform;
            Part<MeshRenderer>("Visor", p.localVisor, p.localVisor.position);
            p.playerBadgeMesh = Part<MeshFilter>("LevelSticker", chest, chest.position);
            p.playerBadgeMesh.gameObject.AddComponent<MeshRenderer>();
            p.playerBetaBadgeMesh = Part<MeshRenderer>("BetaBadge", chest, chest.position);
            p.itemAudio = Part<AudioSource>("ItemAudio", root, root.position);
            p.itemAudio.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            p.usernameBillboardText = Part<TextMeshProUGUI>("PlayerUsername", root, root.position + new Vector3(0, 2.1f, 0));
            p.usernameBillboardText.font = new TMP_FontAsset { name = "3270-Regular" };
            return p;
        }

        private static T Part<T>(string name, Transform parent, Vector3 position) where T : Component, new()
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go.AddComponent<T>();
        }
    }
}
