/*
 * Stand-in for the game engine's input package (UnityEngine.InputSystem), not the package
 * itself: it keeps the layouts that are registered and the discovery hooks that are installed,
 * and runs discovery when the host says a device appeared. It decides nothing of its own.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDeviceFindControlLayoutDelegate> finders = new List<InputDeviceFindControlLayoutDelegate>();
        // Registered layouts, name to JSON, in registration order of their names.
        public static readonly Dictionary<string, string> layouts = new Dictionary<string, string>();
        private static readonly Dictionary<string, InputDeviceMatcher> matchers = new Dictionary<string, InputDeviceMatcher>();

        public static event InputDeviceFindControlLayoutDelegate onFindLayoutForDevice
        {
            add { finders.Add(value); }
            remove { finders.Remove(value); }
        }

        public static int findLayoutHookCount => finders.Count;

        public static void RegisterLayout(string json, string name = null, InputDeviceMatcher? matches = null)
        {
            layouts[name] = json;
            if (matches != null) matchers[name] = matches.Value;
        }

        // The host's side: a device appeared. The layout whose matcher fits is taken first, then
        // each hook may name another; null keeps it.
        public static string DiscoverDevice(InputDeviceDescription description)
        {
            string matched = null;
            foreach (var m in matchers)
                if (m.Value.Matches(description)) { matched = m.Key; break; }
            foreach (var find in finders.ToArray())
            {
                string layout = find(ref description, matched, () => -1);
                if (layout != null) return layout;
            }
            return matched;
        }
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public delegate string InputDeviceFindControlLayoutDelegate(ref InputDeviceDescription description, string matchedLayout,
        InputDeviceExecuteCommandDelegate executeDeviceCommand);

    public struct InputDeviceDescription
    {
        public string interfaceName;
        public string deviceClass;
        public string product;
        public string capabilities;
    }

    public struct InputDeviceMatcher
    {
        private string interfaceName, deviceClass;

        public InputDeviceMatcher WithInterface(string pattern)
        {
            InputDeviceMatcher m = this;
            m.interfaceName = pattern;
            return m;
        }

        public InputDeviceMatcher WithDeviceClass(string pattern)
        {
            InputDeviceMatcher m = this;
            m.deviceClass = pattern;
            return m;
        }

        internal bool Matches(InputDeviceDescription d)
        {
            return (interfaceName == null || interfaceName == d.interfaceName) && (deviceClass == null || deviceClass == d.deviceClass);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public delegate long InputDeviceExecuteCommandDelegate();
}
