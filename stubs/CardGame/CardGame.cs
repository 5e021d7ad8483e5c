/*
 * Stand-in for the card game that 001 is a mod of, not the game itself: the screen, world and
 * sprite singletons and the UI pieces that the mod touches. Each call only changes state that the
 * host can read back; the host builds the screen and clicks buttons through CustomButton.Click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

// What the game's mod loader starts: it adds the mod as a component and calls Ready.
public class Mod : MonoBehaviour
{
    public virtual void Ready() { }
}

public class GameScreen : MonoBehaviour
{
    public static GameScreen instance;
    public CustomButton MinimizeButton;
    public Image GameSpeedIcon;

    // Stops or restarts game time.
    public void TimePause()
    {
        WorldManager.instance.SpeedUp = WorldManager.instance.SpeedUp == 0f ? 1f : 0f;
    }
}

public class WorldManager : MonoBehaviour
{
    public static WorldManager instance;
    public float SpeedUp = 1f;
    public bool IsPlaying = true;
    public bool Paused;
    public int Snaps;

    public void TogglePause() { Paused = !Paused; }
    public void SnapCardsToGrid() { Snaps++; }
}

public class SpriteManager : MonoBehaviour
{
    public static SpriteManager instance;
    public Sprite Speed0;
    public Sprite Speed1;
}

public class CustomButton : MonoBehaviour
{
    public Navigation navigation;
    public event Action Clicked;

    // The host's click.
    public void Click()
    {
        Clicked?.Invoke();
    }
}

// The game's tooltip on hover.
public class ShowInfoBox : MonoBehaviour { }

// The game's palette tint on an image.
public class Colorizer : MonoBehaviour { }
