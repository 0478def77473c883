// Stand-in for FMODUnity.RuntimeManager and RuntimeUtils (plain, no sound): instances, buses per path, one-shots recorded.
using System;
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        private static readonly Dictionary<string, BusState> buses = new Dictionary<string, BusState>();
        private static readonly Dictionary<Guid, string> paths = new Dictionary<Guid, string>();

        // Every PlayOneShot call, in order: the event path and the position.
        public static readonly List<(string Path, Vector3 Position)> PlayedOneShots = new List<(string, Vector3)>();

        // A stable GUID per path (no banks are loaded, so every path is taken as an event).
        public static Guid PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path)) return Guid.Empty;
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var id = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path)));
                paths[id] = path;
                return id;
            }
        }

        public static EventInstance CreateInstance(Guid guid)
        {
            paths.TryGetValue(guid, out var path);
            var state = new EventState { Id = guid, Path = path ?? guid.ToString() };
            return new EventInstance(state);
        }

        public static EventInstance CreateInstance(string path)
        {
            return CreateInstance(PathToGUID(path));
        }

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            PlayedOneShots.Add((path, position));
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody2D rigidBody)
        {
            if (!instance.isValid()) return;
            instance.state.AttachedTo = transform;
        }

        public static Bus GetBus(string path)
        {
            if (!buses.TryGetValue(path, out var bus)) buses[path] = bus = new BusState { Path = path };
            return new Bus(bus);
        }

        // For the host and tests: forget buses, GUIDs and recorded one-shots.
        internal static void Reset()
        {
            buses.Clear();
            paths.Clear();
            PlayedOneShots.Clear();
        }
    }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 v)
        {
            return new VECTOR { x = v.x, y = v.y, z = v.z };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 position)
        {
            return new ATTRIBUTES_3D
            {
                position = position.ToFMODVector(),
                forward = new VECTOR { z = 1f },
                up = new VECTOR { y = 1f },
            };
        }
    }
}
