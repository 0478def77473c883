/*
 * Provides an empty ECS system group that adds nothing beyond the base class.
 */
using Unity.Entities;

namespace ElroMex
{
    public class LightingSystemGroup : ComponentSystemGroup
    {
    }
}
