/*
 * Lets a GameObject supply RankData component data to its entity.
 */
using Unity.Entities;
using ElroMex;

public class RankComponent : ComponentDataWrapper<RankData> { }
