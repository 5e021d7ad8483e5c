/*
 * Checks Android gamepad registration against the input system's static registry. Register must do
 * nothing off Android and, on Android, add two layouts and one find-layout hook however often it
 * is called. Sample descriptions then go through device discovery to see which layout each gets.
 * Finally each registered layout's JSON is parsed to check child control offsets against their
 * parents' sizes.
 */
using System.Linq;
using NorteDor.AndroidInput;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using Xunit;

namespace NorteDor.Tests
{
    public class AndroidInputTests
    {
        /// <summary>
        /// Returns the layout name the input system picks for a description with these fields and a
        /// fixed product, or null when none matches.
        /// </summary>
        static string Discover(string interfaceName, string deviceClass, string capabilities) =>
            InputSystem.DiscoverDevice(new InputDeviceDescription { interfaceName = interfaceName, deviceClass = deviceClass, product = "pad", capabilities = capabilities });

        // Registration is once per process, so its order-dependent cases share one test.
        [Fact]
        public void RegisterOnAndroidOnlyOnceThenControllersGetTheirLayout()
        {
            Application.platform = RuntimePlatform.WindowsPlayer;
            AndroidGamepad.Register();
            Assert.Empty(InputSystem.layouts);
            Assert.Equal(0, InputSystem.findLayoutHookCount);

            Application.platform = RuntimePlatform.Android;
            AndroidGamepad.Register();
            // The repeated call must add neither layouts nor a second hook, which the next two
            // asserts count.
            AndroidGamepad.Register();
            Assert.Equal(new[] { "NorteDorAndroidGamepadHat", "NorteDorAndroidGamepad" }, InputSystem.layouts.Keys);
            Assert.Equal(1, InputSystem.findLayoutHookCount);

            // Spacing in the JSON does not matter. 115 in place of 15 must not match, and 15
            // without 16 falls back to the plain layout, as do missing capabilities.
            Assert.Equal("NorteDorAndroidGamepadHat", Discover("Android", "AndroidGameController", "{\"motionAxes\": [0, 1, 15, 16]}"));
            Assert.Equal("NorteDorAndroidGamepad", Discover("Android", "AndroidGameController", "{\"motionAxes\":[0,1,115,16]}"));
            Assert.Equal("NorteDorAndroidGamepad", Discover("Android", "AndroidGameController", "{\"motionAxes\":[15,150]}"));
            Assert.Equal("NorteDorAndroidGamepad", Discover("Android", "AndroidGameController", null));
            Assert.Null(Discover("Keyboard", "Keyboard", "{\"motionAxes\":[15,16]}"));
            // Another class of the same interface keeps what was matched, here nothing.
            Assert.Null(Discover("Android", "AndroidJoystick", "{\"motionAxes\":[15,16]}"));

            // Each child placed at an offset lies inside its parent's declared state block, as
            // the input package requires when it builds the layout for a controller.
            foreach (string json in InputSystem.layouts.Values)
            {
                // ToDictionary throws on a repeated control name, so duplicate names also fail the
                // test.
                var controls = System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("controls").EnumerateArray()
                    .ToDictionary(c => c.GetProperty("name").GetString());
                foreach (var (name, c) in controls)
                    if (name.Contains('/') && c.TryGetProperty("offset", out var offset) && controls[name.Split('/')[0]].TryGetProperty("sizeInBits", out var size))
                        Assert.True(offset.GetInt32() * 8 + (c.TryGetProperty("sizeInBits", out var bits) ? bits.GetInt32() : 32) <= size.GetInt32(), name);
            }
        }
    }
}
