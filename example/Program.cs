// Does the loader's and the game's part, which BepInEx and the game do for the plug-in: starts
// Netcode as host or client on 127.0.0.1, builds the lobby, loads Plugin, connects the local
// player, then runs frames in real time, presses the keys named on standard input and prints what
// a player would see or hear whenever it changes.
//   dotnet run --project example -- host [port]
//   dotnet run --project example -- client [port]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TMPro;
using TrumpParodyEmotes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

bool host = args.Length == 0 || args[0] != "client";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;

var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
if (host) net.StartHost(port);
else net.StartClient(port);
var lobby = StartOfRound.CreateLobby();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var me = lobby.allPlayerScripts[(int)net.LocalClientId];
Console.WriteLine((host ? "host" : "client " + net.LocalClientId) + " on port " + port + ", you are slot " + net.LocalClientId
    + ". Keys: F10 look on/off, F11 view, F1-F7 lines; quit ends.");
me.ConnectClientToPlayerObject();

// Where the camera sat while the frame rendered; the plug-in has moved it by then.
Vector3? rendered = null;
RenderPipelineManager.beginContextRendering += (context, cameras) =>
{
    if (cameras.Contains(me.gameplayCamera)) rendered = me.gameplayCamera.transform.position;
};

var input = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) input.Add(line.Trim());
    input.CompleteAdding();
}) { IsBackground = true }.Start();

var shown = new Dictionary<string, string>();
// Prints a line when a thing's state changes; idle is its state before anything happened.
void Show(string thing, string state, string idle)
{
    if ((shown.TryGetValue(thing, out var old) ? old : idle) == state) return;
    shown[thing] = state;
    Console.WriteLine(state);
}

var clock = Stopwatch.StartNew();
float last = 0;
while (!input.IsCompleted)
{
    if (input.TryTake(out var name, 16))
    {
        if (name == "quit") break;
        if (Enum.TryParse(name, true, out Key key) && Enum.IsDefined(key)) Keyboard.current.Press(key);
        else if (name.Length > 0) Console.WriteLine("'" + name + "' is no key");
    }
    float now = (float)clock.Elapsed.TotalSeconds;
    rendered = null;
    Engine.Step(now - last);
    last = now;

    foreach (var p in lobby.allPlayerScripts)
    {
        string slot = "slot " + p.playerClientId;
        bool Shows(string part) => p.GetComponentsInChildren<Renderer>().Any(r => r.name == part && r.enabled);
        Show(slot + " look", Shows("TrumpParodyHead") && Shows("TrumpParodySuit")
            ? slot + ": head and suit show, body " + (p.thisPlayerModel.forceRenderingOff ? "hidden" : "shows")
            : slot + ": no look", slot + ": no look");
        var bubble = p.GetComponentsInChildren<TextMeshPro>().FirstOrDefault();
        Show(slot + " bubble", bubble != null ? "bubble over " + slot + ": " + bubble.text : "no bubble over " + slot, "no bubble over " + slot);
        var voice = p.GetComponentsInChildren<AudioSource>().FirstOrDefault(a => a.name == "TrumpParodyVoice" && a.isPlaying);
        Show(slot + " voice", voice != null ? "voice " + voice.clip.name + " playing from " + slot + (voice.spatialBlend == 1 ? " in 3D" : "") : slot + " silent", slot + " silent");
    }
    Show("subtitle", GUI.Drawn.Count > 0 ? "your subtitle: " + GUI.Drawn.Last().text : "no subtitle", "no subtitle");
    Show("emote", "your emote: " + me.playerBodyAnimator.GetInteger("emoteNumber"), "your emote: 0");
    var offset = (rendered ?? me.gameplayCamera.transform.position) - me.gameplayCamera.transform.position;
    Show("view", offset.magnitude < 0.01f ? "first person"
        : "third person: camera " + offset.magnitude.ToString("F2") + " m "
          + (Vector3.Dot(offset, me.transform.forward) > 0 ? "in front" : "behind"), "first person");
}
net.Shutdown();
