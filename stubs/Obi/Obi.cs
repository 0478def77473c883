// Stand-in for Obi's ObiUtils.Swap and MoveAndRotate (working: swaps list items; rotates its transform each frame).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obi
{
    public static class ObiUtils
    {
        public static void Swap<T>(IList<T> list, int a, int b)
        {
            T item = list[a];
            list[a] = list[b];
            list[b] = item;
        }
    }

    public class MoveAndRotate : MonoBehaviour
    {
        [Serializable]
        public class Vector3andSpace
        {
            public Vector3 value;
            public Space space = Space.Self;
        }

        public Vector3andSpace rotateDegreesPerSecond = new Vector3andSpace();

        private void Update()
        {
            Quaternion step = Quaternion.Euler(rotateDegreesPerSecond.value * Time.deltaTime);
            if (rotateDegreesPerSecond.space == Space.Self) transform.localRotation = transform.localRotation * step;
            else transform.rotation = step * transform.rotation;
        }
    }
}
