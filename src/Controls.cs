/*
 * Reads the local player's key presses each frame and turns them into actions. A toggle key flips
 * the wearing state through Net.SetLocalWearing, a view key advances ThirdPerson, and the quote
 * keys speak a configured line. Input is ignored while the player is dead, typing, in the terminal
 * or in the quick menu. Say parses a quote entry, may start one of the game's emotes, sends the
 * line through Net.SendQuote and keeps it in ownLine, which OnGUI draws as a caption until
 * ownLineUntil passes. All quotes share one two-second cooldown held in nextQuote.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrumpParodyEmotes
{
    internal class Controls : MonoBehaviour
    {
        /// <summary>
        /// Resolved once by reflection; if the game has no method by this name it stays null and
        /// Say skips the emote.
        /// </summary>
        private static readonly MethodInfo CanEmote = AccessTools.Method(typeof(PlayerControllerB), "CheckConditionsForEmote");
        
        
        private float nextQuote;
        private string ownLine;
        private float ownLineUntil;
        private GUIStyle style;
        
        private void Update()
        {
            var keyboard = Keyboard.current;
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (keyboard == null || player == null || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu)
                return;
            
            // No keys while the quick menu is open
            if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
                return;
            
            if (Pressed(keyboard, Plugin.ToggleKey.Value))
                Net.SetLocalWearing(!Look.For(player).Wearing);

            if (Pressed(keyboard, Plugin.ViewKey.Value))
                ThirdPerson.Next();
            
            // The cooldown gates only quotes; the toggle and view keys above still work while it
            // runs.
            if (Time.time < nextQuote) return;
            
            // Only the first pressed quote key in a frame counts.
            for (var i = 0; i < Plugin.QuoteCount; i++)
            {
                if (!Pressed(keyboard, Plugin.QuoteKeys[i].Value)) continue;
                
                // The cooldown is set before Say, so even an entry that turns out to be empty
                // still costs two seconds.
                nextQuote = Time.time + 2f;
                Say(player, Plugin.Quotes[i].Value, i + 1);
                
                return;
            }
        }
        
        private static bool Pressed(Keyboard keyboard, Key key)
        {
            // Key.None marks an unbound key, which never counts as pressed.
            return key != Key.None && keyboard[key].wasPressedThisFrame;
        }
        
        private void Say(PlayerControllerB player, string entry, int line)
        {
            var emote = 0;
            var text = entry;
            // An entry like "Hello there|2" splits at the last bar into the text "Hello there" and
            // emote 2; a missing or unparsable number leaves emote at 0, which starts no emote.
            var cut = entry.LastIndexOf('|');
            
            if (cut >= 0)
            {
                text = entry.Substring(0, cut);
                int.TryParse(entry.Substring(cut + 1).Trim(), out emote);
            }

            text = text.Trim();
            
            if (text.Length == 0) return;
            
            // Only the game's two emotes, and only when the game itself would allow one
            if ((emote == 1 || emote == 2) && player.timeSinceStartingEmote >= 0.5f && CanEmote != null && (bool)CanEmote.Invoke(player, null))
            {
                player.timeSinceStartingEmote = 0f;
                player.performingEmote = true;
                player.playerBodyAnimator.SetInteger("emoteNumber", emote);
                player.StartPerformingEmoteServerRpc();
            }

            ownLine = text;

            // Hold the line until the clip is over (four seconds while no clip is loaded)
            var clip = Clips.For(line);
            // A 2.5 s clip keeps the caption up for 4 s, and a 6 s clip keeps it up for 6 s.
            ownLineUntil = Time.time + (clip != null ? Mathf.Max(4, clip.length) : 4);
            
            Net.SendQuote(text, line);
        }
        
        private void OnGUI()
        {
            if (ownLine == null || Time.time > ownLineUntil) return;

            // Built lazily here because GUI.skin can only be read from inside OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 26,
                    richText = false,
                    wordWrap = true
                };
            }
            
            // The caption box spans the middle 60% of the screen width, starts 72% of the way down
            // and is 80 pixels tall.
            var area = new Rect(Screen.width * 0.2f, Screen.height * 0.72f, Screen.width * 0.6f, 80);
            // The text is drawn twice: a black copy offset by two pixels acts as a shadow under
            // the coloured text, and the colour is reset to white afterwards so later GUI drawing
            // is unaffected.
            GUI.color = Color.black;
            GUI.Label(new Rect(area.x + 2, area.y + 2, area.width, area.height), ownLine, style);
            GUI.color = new Color(1f, 0.85f, 0.30f);
            GUI.Label(area, ownLine, style);
            GUI.color = Color.white;
        }
    }
}
