/*
 * Lets a GameObject supply LoSRenderData shared component data to its entity.
 */
using ElroMex;
using Unity.Entities;

public class LoSTargetMeshComponent : SharedComponentDataWrapper<LoSRenderData>
{

}
