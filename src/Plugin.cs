/*
 * BepInEx entry point. It binds config entries for volume, hotkeys, head placement, suit thickness
 * and the quote lines. It then creates a persistent hidden object carrying the Controls and
 * ThirdPerson components and applies the connect patch. The other classes read these static fields
 * directly, so Awake has to run before any of them is used.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace TrumpParodyEmotes
{
    /// <summary>
    /// Puts an embedded caricature head and a navy suit on a player and gives them
    /// keys for spoken lines. Cosmetic; the look and lines are shared with the lobby.
    /// </summary>
    [BepInPlugin("trumpparodyemotes", "Trump Parody Emotes", "0.7.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id below.
        /// </summary>
        public const string Guid = "trumpparodyemotes";

        /// <summary>The quotes, in the order the sounds are named.</summary>
        public const int QuoteCount = 7;
        /// <summary>
        /// Index i holds line i+1, which is also the number Clips uses for lineN.wav.
        /// </summary>
        internal static readonly ConfigEntry<UnityEngine.InputSystem.Key>[] QuoteKeys =
            new ConfigEntry<UnityEngine.InputSystem.Key>[QuoteCount];
        internal static readonly ConfigEntry<string>[] Quotes = new ConfigEntry<string>[QuoteCount];
        /// <summary>
        /// Each default is the line text, a bar, then an emote number as described in the config
        /// text.
        /// </summary>
        private static readonly string[] DefaultQuotes =
        {
            "We're gonna make Lethal Company great again!|1",
            "Many are saying I have the largest piece of scrap on the ship. That's true. No one has ever seen scrap this big.|2",
            "We're winning so much quota, you'll say, 'Please, sir, no more scrap.'|1",
            "We have the best crew, folks. Most of them are dead, but the best.|2",
            "I've been to every moon. Many people say I invented the moons.|1",
            "The Company's treating us very unfairly. Thirty percent? Terrible deal.|2",
            "I could say the stupidest things and you'd clap.|2",
        };

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string Folder;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> WearOnJoin;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> ToggleKey, ViewKey;
        internal static ConfigEntry<float> HeadHeight, HeadForward, HeadScale;
        internal static ConfigEntry<float> SuitGirth;

        private void Awake()
        {
            Log = Logger;
            // The directory of the plugin assembly, where Clips first looks for loose WAV files.
            Folder = Path.GetDirectoryName(Info.Location);

            Volume = Config.Bind("Audio", "Volume", 1f, "Loudness of line audio, 0 to 1.");
            WearOnJoin = Config.Bind("Look", "WearOnJoin", true, "Wear the parody look when you join a lobby.");
            ToggleKey = Config.Bind("Hotkeys", "ToggleLook", UnityEngine.InputSystem.Key.F10,
                "Turns the parody look on or off.");
            ViewKey = Config.Bind("Hotkeys", "ThirdPerson", UnityEngine.InputSystem.Key.F11,
                "Switches between first person, behind and front view.");
            HeadHeight = Config.Bind("Look", "HeadUp", 0.17f,
                "Height of the head above the head bone, in metres.");
            HeadForward = Config.Bind("Look", "HeadOffsetForward", 0.02f,
                "How far forward the head sits, in metres.");
            HeadScale = Config.Bind("Look", "HeadSize", 0.55f,
                "Size of the head model. 1 is about a metre tall, collar included.");
            SuitGirth = Config.Bind("Look", "SuitGirth", 1.15f, "How thick the suit is.");

            for (int i = 0; i < QuoteCount; i++)
            {
                QuoteKeys[i] = Config.Bind("Hotkeys", "Line" + (i + 1),
                    (UnityEngine.InputSystem.Key)((int)UnityEngine.InputSystem.Key.F1 + i),
                    "Key for line " + (i + 1) + ".");
                Quotes[i] = Config.Bind("ParodyLines", "Line" + (i + 1), DefaultQuotes[i],
                    "Text|emote. Emote: 0 none, 1 dance, 2 point.");
            }

            // Hidden, unsaved and kept across scene loads, so the key handling components outlive
            // any one level.
            var host = new GameObject("TrumpParodyEmotes") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            host.AddComponent<Controls>();
            host.AddComponent<ThirdPerson>();
            // Only the patches declared in ConnectPatch are applied.
            new Harmony(Guid).PatchAll(typeof(ConnectPatch));
            Log.LogInfo("Trump Parody Emotes loaded (parody; not affiliated with or endorsed by anyone).");
        }
    }
}
