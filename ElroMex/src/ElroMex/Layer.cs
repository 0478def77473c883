namespace ElroMex
{
    // Physics layer indices of the project's layer table.
    public enum Layer
    {
        Monster = 8,
        Hunter = 9,
        Neutral = 12,
        Path = 26,
        BuildingApex = 27,
    }
}
