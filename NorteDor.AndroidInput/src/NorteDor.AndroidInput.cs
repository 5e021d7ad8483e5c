/*
 * Assigns each attached Android game controller one of two Input System layouts. Register hooks
 * FindLayout into device discovery and registers both layouts. The hat layout extends the base
 * layout and replaces only the dpad controls. When a device appears, FindLayout reads its
 * capabilities text and returns the hat layout if the reported motion axes include both 15 and 16;
 * otherwise it returns the base layout. s_Registered is the only shared state, and it makes
 * repeated Register calls do nothing.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

namespace NorteDor.AndroidInput
{
    public static class AndroidGamepad
    {
        /// <summary>
        /// These names must match the "name" fields inside Json and HatJson, and HatJson's "extend"
        /// field refers to the Layout name.
        /// </summary>
        private const string Layout = "NorteDorAndroidGamepad";
        private const string HatLayout = "NorteDorAndroidGamepadHat";

        /// <summary>
        /// Buttons are single bits counted from byte offset 0 of the "AGC " state, while sticks and
        /// triggers are floats at byte offsets. The stick up and down halves invert and clamp so
        /// each half reads 0 to 1 in its own direction. nortedorStateEnd is marked noisy so that
        /// its changes are not taken as user activity.
        /// </summary>
        private const string Json = @"{
  ""name"": ""NorteDorAndroidGamepad"", ""extend"": ""Gamepad"", ""format"": ""AGC "",
  ""controls"": [
    { ""name"": ""dpad"", ""offset"": 0, ""bit"": 19, ""sizeInBits"": 4 },
    { ""name"": ""buttonSouth"", ""offset"": 0, ""bit"": 96 },
    { ""name"": ""buttonEast"", ""offset"": 0, ""bit"": 97 },
    { ""name"": ""buttonWest"", ""offset"": 0, ""bit"": 99 },
    { ""name"": ""buttonNorth"", ""offset"": 0, ""bit"": 100 },
    { ""name"": ""leftShoulder"", ""offset"": 0, ""bit"": 102 },
    { ""name"": ""rightShoulder"", ""offset"": 0, ""bit"": 103 },
    { ""name"": ""leftStickPress"", ""offset"": 0, ""bit"": 106 },
    { ""name"": ""rightStickPress"", ""offset"": 0, ""bit"": 107 },
    { ""name"": ""start"", ""offset"": 0, ""bit"": 108 },
    { ""name"": ""select"", ""offset"": 0, ""bit"": 109 },
    { ""name"": ""leftStick"", ""offset"": 28, ""format"": ""VEC2"" },
    { ""name"": ""leftStick/y"", ""parameters"": ""invert"" },
    { ""name"": ""leftStick/up"", ""parameters"": ""invert,clamp=1,clampMin=-1.0,clampMax=0.0"" },
    { ""name"": ""leftStick/down"", ""parameters"": ""invert=false,clamp=1,clampMin=0,clampMax=1.0"" },
    { ""name"": ""rightStick"", ""offset"": 72, ""format"": ""VEC2"", ""sizeInBits"": 128 },
    { ""name"": ""rightStick/y"", ""offset"": 12, ""parameters"": ""invert"" },
    { ""name"": ""rightStick/up"", ""parameters"": ""invert,clamp=1,clampMin=-1.0,clampMax=0.0"" },
    { ""name"": ""rightStick/down"", ""parameters"": ""invert=false,clamp=1,clampMin=0,clampMax=1.0"" },
    { ""name"": ""leftTrigger"", ""offset"": 96, ""format"": ""FLT"", ""parameters"": ""clamp=1,clampMin=0,clampMax=1.0"" },
    { ""name"": ""rightTrigger"", ""offset"": 100, ""format"": ""FLT"", ""parameters"": ""clamp=1,clampMin=0,clampMax=1.0"" },
    { ""name"": ""nortedorStateEnd"", ""layout"": ""Axis"", ""offset"": 216, ""format"": ""FLT"", ""noisy"": true }
  ]
}";

        // Controllers which deliver the D-pad as hat motion axes are
        // remapped as a clamped left/right/up/down dpad pair.
        private const string HatJson = @"{
  ""name"": ""NorteDorAndroidGamepadHat"", ""extend"": ""NorteDorAndroidGamepad"",
  ""controls"": [
    { ""name"": ""dpad"", ""offset"": 88, ""bit"": 0, ""format"": ""VEC2"", ""sizeInBits"": 64 },
    { ""name"": ""dpad/right"", ""offset"": 0, ""bit"": 0, ""sizeInBits"": 32, ""format"": ""FLT"", ""parameters"": ""clamp=3,clampConstant=0,clampMin=0,clampMax=1"" },
    { ""name"": ""dpad/left"", ""offset"": 0, ""bit"": 0, ""sizeInBits"": 32, ""format"": ""FLT"", ""parameters"": ""clamp=3,clampConstant=0,clampMin=-1,clampMax=0,invert"" },
    { ""name"": ""dpad/up"", ""offset"": 4, ""bit"": 0, ""sizeInBits"": 32, ""format"": ""FLT"", ""parameters"": ""clamp=3,clampConstant=0,clampMin=-1,clampMax=0,invert"" },
    { ""name"": ""dpad/down"", ""offset"": 4, ""bit"": 0, ""sizeInBits"": 32, ""format"": ""FLT"", ""parameters"": ""clamp=3,clampConstant=0,clampMin=0,clampMax=1"" }
  ]
}";

        /// <summary>
        /// The flag is set before any registration step, so a second call returns early.
        /// </summary>
        private static bool s_Registered;

        public static void Register()
        {
            // On other platforms nothing is registered, and no discovery callback is installed.
            if (s_Registered || Application.platform != RuntimePlatform.Android) return;
            s_Registered = true;
            InputSystem.onFindLayoutForDevice += FindLayout;
            InputSystem.RegisterLayout(HatJson, HatLayout);
            // Only the base layout has a device matcher, so the hat layout is reached only through
            // FindLayout's return value.
            InputSystem.RegisterLayout(Json, Layout,
                matches: new InputDeviceMatcher().WithInterface("Android").WithDeviceClass("AndroidGameController"));
        }

        /// <summary>
        /// Returning null leaves the layout the Input System already matched, and returning a name
        /// overrides it.
        /// </summary>
        private static string FindLayout(ref InputDeviceDescription description, string matchedLayout,
            UnityEngine.InputSystem.LowLevel.InputDeviceExecuteCommandDelegate executeDeviceCommand)
        {
            if (description.interfaceName != "Android" || description.deviceClass != "AndroidGameController")
                return null;
            // Detect hat delivery from the motion axes metadata.
            var axes = Regex.Match(description.capabilities ?? "", "\"motionAxes\"\\s*:\\s*\\[([^\\]]*)\\]").Groups[1].Value;
            // For example, "motionAxes":[0, 1, 15, 16] yields "0, 1, 15, 16", so both checks pass
            // and HatLayout is chosen. [0,1,15], or a missing list that leaves an empty string,
            // yields Layout. The boundary groups keep entries like 115 or 150 from counting.
            var hat = Regex.IsMatch(axes, "(^|[,\\s])15([,\\s]|$)") && Regex.IsMatch(axes, "(^|[,\\s])16([,\\s]|$)");
            // Logs every decision with the product name.
            Debug.Log("[NorteDor] Android controller '" + description.product + "': " + (hat ? "hat d-pad" : "key d-pad"));
            return hat ? HatLayout : Layout;
        }
    }
}
