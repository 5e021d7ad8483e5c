/*
 * Tests the touch buttons that the mod adds to each game screen. The constructor installs fresh
 * WorldManager and SpriteManager singletons with two speed sprites and readies a TouchButtons
 * component before any screen exists. Each test then builds a screen with Screen, whose single
 * frame lets the mod add its three buttons. The tests click them and read back the world's pause,
 * speed and snap state. Dispose destroys every object made through Make, so the singletons and
 * screens of one test do not carry into the next.
 */
using System;
using System.Collections.Generic;
using NorteDor.StacklandsTouch;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorteDor.Tests
{
    public class StacklandsTouchTests : IDisposable
    {
        /// <summary>
        /// Button names in the order the tests index them: 0 is the menu button, 1 is pause and 2
        /// is snap.
        /// </summary>
        static readonly string[] Names = { "NorteDorMenuButton", "NorteDorPauseButton", "NorteDorSnapButton" };
        readonly List<GameObject> made = new List<GameObject>();
        readonly WorldManager world;
        readonly SpriteManager sprites;

        public StacklandsTouchTests()
        {
            world = WorldManager.instance = Make("WorldManager").AddComponent<WorldManager>();
            sprites = SpriteManager.instance = Make("SpriteManager").AddComponent<SpriteManager>();
            sprites.Speed0 = new Sprite { name = "Speed0" };
            sprites.Speed1 = new Sprite { name = "Speed1" };
            // Ready runs before any game screen exists, so the buttons can only appear through the
            // frames that Screen runs later.
            Make("Mod").AddComponent<TouchButtons>().Ready();
        }

        public void Dispose()
        {
            foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        }

        GameObject Make(string name, params Type[] types)
        {
            var go = new GameObject(name, types);
            made.Add(go);
            return go;
        }

        // A game screen as the game builds it, made current, then one frame.
        Transform Screen(bool withIcon = true)
        {
            GameObject screen = Make("GameScreen", typeof(RectTransform), typeof(GameScreen));
            // Setting the singleton makes this screen the current one the mod looks at.
            GameScreen gs = GameScreen.instance = screen.GetComponent<GameScreen>();
            // The minimize button carries ShowInfoBox, a Colorizer on its icon and a
            // LayoutElement. The first test expects the added buttons to have no ShowInfoBox or
            // Colorizer and to ignore layout.
            var minimize = new GameObject("MinimizeButton", typeof(RectTransform), typeof(CustomButton), typeof(ShowInfoBox), typeof(LayoutElement));
            minimize.transform.SetParent(screen.transform, false);
            if (withIcon) new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(Colorizer)).transform.SetParent(minimize.transform, false);
            gs.MinimizeButton = minimize.GetComponent<CustomButton>();
            gs.GameSpeedIcon = Make("GameSpeedIcon", typeof(Image)).GetComponent<Image>();
            // Without this frame the mod would not yet have added its buttons.
            EngineHost.Frame();
            return screen.transform;
        }

        /// <summary>
        /// Returns null when the button has no Icon child, but throws if the button itself is
        /// missing.
        /// </summary>
        static Image Icon(Transform screen, string name) => screen.Find(name).Find("Icon")?.GetComponent<Image>();

        static void Click(Transform screen, string name) => screen.Find(name).GetComponent<CustomButton>().Click();

        [Fact]
        public void EachScreenGetsThreeButtonsWithTheDrawnIconsReused()
        {
            Transform first = Screen();
            for (int i = 0; i < 3; i++)
            {
                var rt = (RectTransform)first.Find(Names[i]);
                // Anchored at the top right, each 64-wide button sits 70 further left: i = 0 gives
                // x -5, i = 1 gives -75 and i = 2 gives -145, leaving a 6-unit gap.
                Assert.Equal(new Vector2(-5 - 70 * i, -71), rt.anchoredPosition);
                Assert.Equal(new Vector2(64, 64), rt.sizeDelta);
                Assert.Equal(new Vector2(1, 1), rt.anchorMin);
                Assert.Empty(rt.GetComponents<ShowInfoBox>());
                Assert.Empty(rt.Find("Icon").GetComponents<Colorizer>());
                Assert.True(rt.GetComponent<LayoutElement>().ignoreLayout);
            }
            // A second screen must reuse the same sprite objects, so the menu and snap icons are
            // drawn only once. The pause icon is not compared because it follows the speed
            // sprites.
            Sprite menu = Icon(first, Names[0]).sprite, snap = Icon(first, Names[2]).sprite;
            Transform second = Screen();
            Assert.NotNull(second.Find(Names[1]));
            Assert.Same(menu, Icon(second, Names[0]).sprite);
            Assert.Same(snap, Icon(second, Names[2]).sprite);
        }

        [Fact]
        public void IconsAreOpaqueInsideTheShapesAndClearBetweenThem()
        {
            Transform screen = Screen();
            Color32[] menu = Icon(screen, Names[0]).sprite.texture.GetPixels32();
            Color32[] snap = Icon(screen, Names[2]).sprite.texture.GetPixels32();
            // 96x96 pixels: bars centred at y 0.24, 0.50, 0.76; squares at 0.29 and 0.71 with a gap at 0.5.
            Func<Color32[], float, float, byte> alpha = (p, x, y) => p[(int)(y * 96) * 96 + (int)(x * 96)].a;
            Assert.Equal(255, alpha(menu, 0.5f, 0.24f));
            Assert.Equal(255, alpha(menu, 0.2f, 0.76f));
            // 0.37 lies midway between the bars at 0.24 and 0.50, so it must be clear.
            Assert.Equal(0, alpha(menu, 0.5f, 0.37f));
            Assert.Equal(255, alpha(snap, 0.29f, 0.71f));
            Assert.Equal(0, alpha(snap, 0.5f, 0.29f));
            Assert.Equal(0, alpha(snap, 0.29f, 0.5f));
        }

        [Fact]
        public void MenuButtonTogglesPause()
        {
            Transform screen = Screen();
            Click(screen, Names[0]);
            Assert.True(world.Paused);
            Click(screen, Names[0]);
            Assert.False(world.Paused);
        }

        [Fact]
        public void PauseButtonPausesTimeWhilePlayingAndItsIconFollowsSpeedUp()
        {
            Transform screen = Screen();
            Assert.Same(sprites.Speed0, Icon(screen, Names[1]).sprite);
            Click(screen, Names[1]);
            // The icon follows SpeedUp on a frame, so one must pass before it shows Speed1.
            EngineHost.Frame();
            Assert.Equal(0f, world.SpeedUp);
            Assert.Same(sprites.Speed1, Icon(screen, Names[1]).sprite);
            // Once play stops, a click must not restart time, so SpeedUp stays 0.
            world.IsPlaying = false;
            Click(screen, Names[1]);
            Assert.Equal(0f, world.SpeedUp);
        }

        [Fact]
        public void SnapButtonSnapsWhilePlayingOnly()
        {
            Transform screen = Screen();
            Click(screen, Names[2]);
            world.IsPlaying = false;
            Click(screen, Names[2]);
            // Only the first click, made while playing, counts.
            Assert.Equal(1, world.Snaps);
        }

        [Fact]
        public void IconsTakeTheSpeedIconColourEveryFrame()
        {
            Transform screen = Screen();
            var c = new Color(0.1f, 0.2f, 0.3f, 1f);
            GameScreen.instance.GameSpeedIcon.color = c;
            // The colour reaches the icons on the next frame, not when it is set.
            EngineHost.Frame();
            foreach (string name in Names) Assert.Equal(c, Icon(screen, name).color);
        }

        [Fact]
        public void ButtonsWithoutAnIconChildStillClick()
        {
            Transform screen = Screen(withIcon: false);
            Assert.Null(screen.Find(Names[0]).Find("Icon"));
            Click(screen, Names[0]);
            Click(screen, Names[2]);
            Assert.True(world.Paused);
            Assert.Equal(1, world.Snaps);
        }
    }
}
