/*
 * Adds three buttons to each new GameScreen that Update finds, by cloning the stock minimize
 * button. Build draws the two custom icon sprites once, from signed distance shapes rendered into
 * textures, and reuses them when a later screen is rebuilt. Add places each clone, wires its click
 * handler and collects its icon image in the shared list. LateUpdate copies the stock speed icon's
 * tint onto those images every frame. Update switches the middle button between the game's Speed1
 * and Speed0 sprites according to SpeedUp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NorteDor.StacklandsTouch
{
  // Three round touch buttons on the game screen: pause toggle, time pause and
  // snap-cards-to-grid.
  public class TouchButtons : Mod
  {
    private const float Size = 64f;
    private const float Gap = 6f;
    private const float Margin = 5f;
    /// <summary>
    /// The row's vertical offset from the top edge is TopBar + Gap + Margin, so 60 + 6 + 5 = 71
    /// units.
    /// </summary>
    private const float TopBar = 60f;
    private GameScreen screen;
    private Image pauseIcon;
    private Sprite menuSprite;
    private Sprite snapSprite;
    private readonly List<Image> icons = new List<Image>();

    public override void Ready()
    {
      Debug.Log("[NorteDor] touch buttons ready");
    }

    private void Update()
    {
      GameScreen gs = GameScreen.instance;
      if (gs == null || gs.MinimizeButton == null)
      {
        return;
      }
      if (screen != gs)
      {
        // A new GameScreen gets its own set of buttons.
        screen = gs;
        // screen is assigned before Build runs, so a build that throws is logged once and is not
        // retried for that same GameScreen.
        try
        {
          Build(gs);
        }
        catch (Exception e)
        {
          Debug.LogError("[NorteDor] touch buttons: " + e);
        }
      }
      if (pauseIcon != null && WorldManager.instance != null && SpriteManager.instance != null)
      {
        // A SpeedUp of exactly zero shows Speed1 and any other value shows Speed0, and the sprite
        // is only assigned when it differs.
        Sprite wanted = WorldManager.instance.SpeedUp == 0f ? SpriteManager.instance.Speed1 : SpriteManager.instance.Speed0;
        if (pauseIcon.sprite != wanted)
        {
          pauseIcon.sprite = wanted;
        }
      }
    }

    // The custom icons follow the tint of the stock game speed icon.
    private void LateUpdate()
    {
      if (screen == null || screen.GameSpeedIcon == null)
      {
        return;
      }
      Color c = screen.GameSpeedIcon.color;
      foreach (Image icon in icons)
      {
        if (icon != null)
        {
          icon.color = c;
        }
      }
    }

    private void Build(GameScreen gs)
    {
      // The list is emptied so that LateUpdate tints only the images of the newest build.
      icons.Clear();
      if (menuSprite == null)
      {
        menuSprite = MakeSprite(MenuShape);
      }
      if (snapSprite == null)
      {
        snapSprite = MakeSprite(SnapShape);
      }
      Add(gs, 0, "NorteDorMenuButton", menuSprite, 20f, delegate
      {
        WorldManager wm = WorldManager.instance;
        if (wm != null)
        {
          wm.TogglePause();
        }
      });
      // Slot 1's icon image becomes pauseIcon. It starts as Speed0, or with no sprite if
      // SpriteManager is missing.
      pauseIcon = Add(gs, 1, "NorteDorPauseButton", SpriteManager.instance != null ? SpriteManager.instance.Speed0 : null, 30f, delegate
      {
        WorldManager wm = WorldManager.instance;
        // Clicks do nothing unless the WorldManager reports IsPlaying.
        if (wm != null && wm.IsPlaying)
        {
          GameScreen.instance.TimePause();
        }
      });
      Add(gs, 2, "NorteDorSnapButton", snapSprite, 20f, delegate
      {
        WorldManager wm = WorldManager.instance;
        if (wm != null && wm.IsPlaying)
        {
          wm.SnapCardsToGrid();
        }
      });
      Debug.Log("[NorteDor] touch buttons added");
    }

    // Each button is a clone of the stock MinimizeButton with its tooltips and
    // colorizers removed and its own icon and click handler.
    private Image Add(GameScreen gs, int slot, string name, Sprite icon, float inset,
      Action clicked)
    {
      GameObject go = UnityEngine.Object.Instantiate(gs.MinimizeButton.gameObject, gs.transform, false);
      go.name = name;
      // The clone shows no tooltip.
      foreach (ShowInfoBox box in go.GetComponents<ShowInfoBox>())
      {
        UnityEngine.Object.Destroy(box);
      }
      LayoutElement layout = go.GetComponent<LayoutElement>();
      if (layout != null)
      {
        // Keep the clone out of the parent's layout.
        layout.ignoreLayout = true;
      }
      RectTransform rt = (RectTransform)go.transform;
      Vector2 corner = new Vector2(1, 1); // top-right corner
      rt.pivot = corner;
      rt.anchorMin = corner;
      rt.anchorMax = corner;
      rt.sizeDelta = new Vector2(Size, Size);
      // Buttons sit in a row leftwards from the top-right corner.
      rt.anchoredPosition = new Vector2(-Margin - slot * (Size + Gap), -TopBar - Gap - Margin);
      rt.localRotation = Quaternion.identity;
      rt.localScale = Vector3.one;

      CustomButton button = go.GetComponent<CustomButton>();
      // No keyboard or gamepad navigation to the button.
      button.navigation = new Navigation { mode = Navigation.Mode.None };
      button.Clicked += clicked;

      Image plate = null;
      Transform circle = go.transform.Find("Icon");
      if (circle != null)
      {
        circle.localRotation = Quaternion.identity;
        circle.localScale = Vector3.one;
        RectTransform plateRt = (RectTransform)circle;
        // sizeDelta is measured against the anchors, so -inset makes the icon inset units smaller
        // in each dimension than its anchor rectangle.
        plateRt.sizeDelta = new Vector2(-inset, -inset);
        plate = circle.GetComponent<Image>();
        foreach (Colorizer colorizer in circle.GetComponents<Colorizer>())
        {
          UnityEngine.Object.Destroy(colorizer);
        }
        if (plate != null)
        {
          plate.sprite = icon;
          plate.preserveAspect = true;
          icons.Add(plate);
        }
      }
      go.SetActive(true);
      // The result is null when the clone has no Icon child or that child has no Image. Such a
      // button still works but gets no custom icon or tint.
      return plate;
    }

    // Signed distance shapes for the icons: three bars for the menu and a grid of
    // four squares for the snap.
    private delegate float Shape(float x, float y);

    /// <summary>
    /// The result is the signed distance to a rounded rectangle centred on (cx, cy) with half
    /// extents hw and hh. It is negative inside, zero on the edge and positive outside. At the
    /// centre of a snap square (hw 0.17, r 0.05), dx = dy = -0.12, which gives -0.12 - 0.05 =
    /// -0.17.
    /// </summary>
    private static float Box(float x, float y, float cx, float cy, float hw, float hh,
      float r)
    {
      float dx = Math.Abs(x - cx) - hw + r;
      float dy = Math.Abs(y - cy) - hh + r;
      float xx = Math.Max(dx, 0);
      float yy = Math.Max(dy, 0);
      return (float)Math.Sqrt(xx * xx + yy * yy) + Math.Min(Math.Max(dx, dy), 0) - r;
    }

    private static float MenuShape(float x, float y)
    {
      float d = float.MaxValue;
      for (int i = 0; i < 3; i++)
      {
        // The bars are centred at y 0.24, 0.50 and 0.76. Each is 0.72 wide and 0.15 tall, and a
        // radius equal to the half height rounds its ends fully.
        d = Math.Min(d, Box(x, y, 0.5f, 0.24f + i * 0.26f, 0.36f, 0.075f, 0.075f));
      }
      return d;
    }

    private static float SnapShape(float x, float y)
    {
      float d = float.MaxValue;
      for (int i = 0; i < 2; i++)
      {
        for (int j = 0; j < 2; j++)
        {
          // The squares are centred at 0.29 and 0.71 on each axis and are 0.34 wide, which leaves
          // a 0.08 gap between them.
          d = Math.Min(d, Box(x, y, 0.29f + i * 0.42f, 0.29f + j * 0.42f, 0.17f, 0.17f, 0.05f));
        }
      }
      return d;
    }

    private static Sprite MakeSprite(Shape shape)
    {
      const int res = 96;
      Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
      Color32[] pixels = new Color32[res * res];
      for (int py = 0; py < res; py++)
      {
        for (int px = 0; px < res; px++)
        {
          // The shape is sampled at pixel centres in 0 to 1 space, and the result is multiplied by
          // res to turn the distance into pixels.
          float d = shape((px + 0.5f) / res, (py + 0.5f) / res) * res;
          // One pixel of antialiased edge; outside it the alpha is nothing at all.
          byte alpha = (byte)(Math.Max(0f, Math.Min(1f, 0.5f - d)) * 255f);
          pixels[py * res + px] = new Color32(255, 255, 255, alpha);
        }
      }
      tex.SetPixels32(pixels);
      // No mipmaps are built, and the true argument makes the texture unreadable from script after
      // the upload.
      tex.Apply(false, true);
      // The pivot is at the centre, with 100 pixels per unit.
      return Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f);
    }
  }
}
