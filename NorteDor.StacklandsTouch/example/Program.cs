/*
 * Does the card game's part for the touch buttons mod: builds a game screen with its minimize
 * button, a world and the speed sprites, loads the mod as the mod loader does, runs frames as the
 * engine does, clicks each new button and prints what happened.
 */
using System;
using NorteDor.StacklandsTouch;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static void Main()
    {
        // The screen gets a RectTransform, which in this engine stub makes it a UI object, and is
        // stored as the GameScreen singleton. The buttons looked up later must be its direct
        // children, because Transform.Find searches only one level.
        var screen = new GameObject("GameScreen", typeof(RectTransform), typeof(GameScreen));
        GameScreen gs = GameScreen.instance = screen.GetComponent<GameScreen>();
        // The minimize button carries a tooltip, a layout element and an Icon child with an Image
        // and a Colorizer. The loop below prints the same component counts for each new button, so
        // they can be compared with this one.
        var minimize = new GameObject("MinimizeButton", typeof(RectTransform), typeof(CustomButton), typeof(ShowInfoBox), typeof(LayoutElement));
        minimize.transform.SetParent(screen.transform, false);
        new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(Colorizer)).transform.SetParent(minimize.transform, false);
        gs.MinimizeButton = minimize.GetComponent<CustomButton>();
        gs.GameSpeedIcon = new GameObject("GameSpeedIcon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        gs.GameSpeedIcon.color = new Color(0.9f, 0.8f, 0.2f, 1f);
        WorldManager world = WorldManager.instance = new GameObject("WorldManager").AddComponent<WorldManager>();
        SpriteManager sprites = SpriteManager.instance = new GameObject("SpriteManager").AddComponent<SpriteManager>();
        // These sprites have no texture, so Describe prints just their names. An icon that is
        // drawn shows up as a texture with a count of opaque pixels instead.
        sprites.Speed0 = new Sprite { name = "Speed0" };
        sprites.Speed1 = new Sprite { name = "Speed1" };

        // The mod loader adds the mod to a GameObject and calls Ready.
        new GameObject("NorteDor.StacklandsTouch").AddComponent<TouchButtons>().Ready();
        // One frame runs Update and then LateUpdate on every enabled behaviour of every active
        // object. Anything set up in those messages is therefore in place before the buttons are
        // looked up.
        EngineHost.Frame();

        foreach (string name in new[] { "NorteDorMenuButton", "NorteDorPauseButton", "NorteDorSnapButton" })
        {
            // Find returns null for a missing name, and the cast throws for a button without a
            // RectTransform, so either case ends the run here.
            Transform button = screen.transform.Find(name);
            var rt = (RectTransform)button;
            Image icon = button.Find("Icon").GetComponent<Image>();
            Console.WriteLine(name + ": position " + rt.anchoredPosition + ", size " + rt.sizeDelta
                + ", tooltips " + button.GetComponents<ShowInfoBox>().Length + ", colorizers " + icon.GetComponents<Colorizer>().Length
                + ", ignores layout " + button.GetComponent<LayoutElement>().ignoreLayout + ", icon " + Describe(icon.sprite) + ", colour " + icon.color);
        }

        // Click only invokes the subscribers of Clicked. A button copied with Instantiate starts
        // with none, because the engine stub clears delegate fields in copies, so any response
        // must come from handlers attached to that button itself.
        Click(screen, "NorteDorMenuButton");
        Console.WriteLine("menu clicked: paused " + world.Paused);
        Click(screen, "NorteDorPauseButton");
        // A frame runs between the click and the read-back, so an icon swap done in Update or
        // LateUpdate shows in the printed sprite.
        EngineHost.Frame();
        Console.WriteLine("pause clicked: SpeedUp " + world.SpeedUp + ", pause icon " + Describe(screen.transform.Find("NorteDorPauseButton").Find("Icon")));
        Click(screen, "NorteDorSnapButton");
        Console.WriteLine("snap clicked: snaps " + world.Snaps);
        // With the game marked as not playing, the same two clicks are repeated, and the output
        // shows whether SpeedUp and Snaps still change.
        world.IsPlaying = false;
        Click(screen, "NorteDorPauseButton");
        Click(screen, "NorteDorSnapButton");
        Console.WriteLine("not playing, pause and snap clicked: SpeedUp " + world.SpeedUp + ", snaps " + world.Snaps);
        // The speed icon is recoloured and a frame is run, so the printed menu icon colour shows
        // whether it follows that colour on the next frame.
        gs.GameSpeedIcon.color = new Color(0.2f, 0.4f, 1f, 1f);
        EngineHost.Frame();
        Console.WriteLine("speed icon recoloured: menu icon colour " + screen.transform.Find("NorteDorMenuButton").Find("Icon").GetComponent<Image>().color);
    }

    static void Click(GameObject screen, string name)
    {
        screen.transform.Find(name).GetComponent<CustomButton>().Click();
    }

    static string Describe(Transform icon) => Describe(icon.GetComponent<Image>().sprite);

    // A drawn icon is described by how many of its pixels are opaque.
    static string Describe(Sprite sprite)
    {
        // Example: a sprite named Speed1 with no texture gives "Speed1", while a 16x16 texture
        // with 40 pixels of alpha 255 gives "drawn 16x16 (40 opaque pixels)".
        if (sprite == null) return "none";
        if (sprite.texture == null) return sprite.name;
        int opaque = 0;
        foreach (Color32 p in sprite.texture.GetPixels32()) if (p.a == 255) opaque++;
        return "drawn " + sprite.texture.width + "x" + sprite.texture.height + " (" + opaque + " opaque pixels)";
    }
}
