// Stand-in for Unity's audio, animator, immediate GUI, Input System keyboard and TextMeshPro
// (parts of the engine that can't be had here). Nothing is heard or drawn: each keeps the state
// that is set on it, and the GUI keeps the labels of the last OnGUI pass, so they can be read back.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency
            };

        // Nothing is heard here, so the samples are not kept.
        public bool SetData(float[] values, int offsetSamples) => true;
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float started;

        public AudioClip clip;
        public float volume = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        /// <summary>True from Play until the clip's length has passed or Stop.</summary>
        public bool isPlaying => playing && clip != null && Time.time < started + clip.length && isActiveAndEnabled;

        public void Play()
        {
            playing = true;
            started = Time.time;
        }

        public void Stop() => playing = false;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> integers = new Dictionary<string, int>();

        public void SetInteger(string name, int value) => integers[name] = value;
        public int GetInteger(string name) => integers.TryGetValue(name, out var v) ? v : 0;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool richText = true, wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The labels drawn in the last OnGUI pass, with the colour they had.</summary>
        public static readonly List<(Rect position, string text, Color color)> Drawn = new List<(Rect, string, Color)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, color));
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Only what the plug-in's look needs of the real RectTransform.</summary>
    public sealed class RectTransform
    {
        public Vector2 sizeDelta;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> queued = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        /// <summary>The host presses a key for the next frame.</summary>
        public void Press(Key key) => queued.Add(key);

        internal void NextFrame()
        {
            foreach (var kv in keys) kv.Value.wasPressedThisFrame = false;
            foreach (var key in queued) this[key].wasPressedThisFrame = true;
            queued.Clear();
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public bool richText = true;
        public float fontSize = 36;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public Color color = Color.white;
        public RectTransform rectTransform { get; } = new RectTransform();
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
