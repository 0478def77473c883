// Stand-in for UnityEngine.InputSystem.InputSystem (working): the device list and Update, which latches the devices' state once per frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static bool s_DefaultsAdded;
        static int s_LastFrame = -1;

        // A keyboard and a mouse exist from the start; a gamepad only once the host adds one.
        internal static void EnsureDefaults()
        {
            if (s_DefaultsAdded) return;
            s_DefaultsAdded = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        // Host API: adds a device and makes it the current one of its kind.
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            EnsureDefaults();
            var device = new T();
            s_Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            EnsureDefaults();
            if (s_Devices.Remove(device)) device.OnRemoved();
        }

        // The first call in a frame (Time.frameCount) clears the this-frame flags; every call takes in new presses.
        public static void Update()
        {
            EnsureDefaults();
            bool newFrame = Time.frameCount != s_LastFrame;
            s_LastFrame = Time.frameCount;
            foreach (var device in s_Devices) device.Latch(newFrame);
        }
    }
}
