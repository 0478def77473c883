namespace Unity.Entities
{
    /// <summary>
    /// Adds Position, set in the Inspector, to this GameObject's entity.
    /// </summary>
    public class PositionComponent : ComponentDataWrapper<Position> { }
}
