// The host's part: loads the plugin as BepInEx does, builds the sample level, starts the round,
// then runs the verbs: press P, head P, drone P, wait S, status.
using System;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

var verbs = args.ToList();
var players = verbs.IndexOf("--players");
if (players >= 0)
{
    PhotonNetwork.CurrentRoom = new Room { PlayerCount = int.Parse(verbs[players + 1]) };
    verbs.RemoveRange(players, 2);
}
if (verbs.Count == 0)
    verbs = "press 0 wait 8 status press 0 wait 3 status".Split(' ').ToList();

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<ZeroGravityExtraction.ZeroGravityExtraction>();

var level = SampleLevel.Build();
Engine.Run(1f);

for (var i = 0; i < verbs.Count; i++)
{
    var verb = verbs[i];
    var arg = verb == "status" || i + 1 == verbs.Count ? "" : verbs[++i];
    Console.WriteLine($"> {verb} {arg}".TrimEnd());
    switch (verb)
    {
        case "status": level.Status(); break;
        case "press": level.Press(int.Parse(arg)); break;
        case "head": level.DropHead(int.Parse(arg)); break;
        case "drone": level.SwitchOnDrone(int.Parse(arg)); break;
        case "wait": Engine.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
        default: Console.WriteLine($"unknown verb '{verb}'"); return 1;
    }
}
return 0;
