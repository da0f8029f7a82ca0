// The host's part: builds the stand-in game, loads EvnoFen through the stand-in BepInEx loader with
// the current directory as the game's folder, then spawns and activates upgrade boxes.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using TMPro;
using UnityEngine;

var boxes = args.Length > 0 ? int.Parse(args[0]) : 1;
GameHost.Build();
var plugin = Chainloader.Load(typeof(EvnoFen.Plugin));
if (plugin == null) return 1;
Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");

Item box = null;
for (var frame = 0; box == null && frame < 1000; frame++)
{
    Frames.Run();
    box = Items.AllItems.FirstOrDefault(item => item.name == "EvnoFen");
}
if (box == null)
{
    Console.WriteLine("The upgrade box was never registered.");
    return 1;
}
Console.WriteLine($"Box price range: {box.value.valueMin * EvnoFen.Plugin.VanillaShopValueMultiplier:0}-{box.value.valueMax * EvnoFen.Plugin.VanillaShopValueMultiplier:0}");

for (var index = 0; index < boxes; index++)
{
    GameHost.Spawn("EvnoFen").GetComponent<ItemToggle>().Activate(GameHost.LocalPlayer.photonView.ViewID);
}
Frames.Run(5);
var bar = InventoryUI.instance.transform;
for (var index = 0; index < bar.childCount; index++)
{
    var slot = bar.GetChild(index);
    Console.WriteLine($"{slot.name}: label {slot.Find("Numbers").GetComponent<TextMeshProUGUI>().text}, x {slot.localPosition.x:0}");
}
return 0;
