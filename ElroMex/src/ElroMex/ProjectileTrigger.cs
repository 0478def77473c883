/*
 * After the base hit credit, a hit also fires the owner's cutscene trigger event.
 */
using ElroMex.Components;
using Unity.Mathematics;

namespace ElroMex
{
    public class ProjectileTrigger : Projectile
    {
        protected override void OnHit( Character target, HitboxManager.HitboxType hitboxType )
        {
            base.OnHit(target, hitboxType);

            if (Owner)
                Owner.GetComponent<CutsceneTriggers>()?.OnHit?.Invoke( );
        }
    }
}
