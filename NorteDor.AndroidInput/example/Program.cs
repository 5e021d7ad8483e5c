/*
 * Does the engine's part for the gamepad layouts: runs as an Android player, lets the game call
 * Register at start-up (twice, as a game may), then has a few devices appear and prints the
 * registered layouts and the layout each device gets.
 */
using System;
using NorteDor.AndroidInput;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

static class Program
{
    static void Main()
    {
        Application.platform = RuntimePlatform.Android;
        AndroidGamepad.Register();
        AndroidGamepad.Register();
        Console.WriteLine("layouts: " + string.Join(", ", InputSystem.layouts.Keys) + "; discovery hooks: " + InputSystem.findLayoutHookCount);
        Discover("Android", "AndroidGameController", "Hat Pad", "{\"motionAxes\":[0,1,15,16]}");
        Discover("Android", "AndroidGameController", "Key Pad", "{\"motionAxes\":[0,1,115]}");
        Discover("Keyboard", "Keyboard", "Keyboard", null);
    }

    static void Discover(string interfaceName, string deviceClass, string product, string capabilities)
    {
        var d = new InputDeviceDescription { interfaceName = interfaceName, deviceClass = deviceClass, product = product, capabilities = capabilities };
        Console.WriteLine(product + " (" + capabilities + "): " + (InputSystem.DiscoverDevice(d) ?? "no layout"));
    }
}
