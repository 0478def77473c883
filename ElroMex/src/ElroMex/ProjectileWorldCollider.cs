/*
 * A child collider forwards its first physical collision to the parent Projectile and passes on
 * surface types.
 */
namespace ElroMex
{
    public class ProjectileWorldCollider : UnityEngine.MonoBehaviour
    {
        private Projectile m_Projectile;
        private void OnEnable()
        {
            m_Projectile = GetComponentInParent<Projectile>();
        }

        private void OnCollisionEnter2D(UnityEngine.Collision2D collision)
        {
            // Deactivating itself first means only one collision is ever reported.
            gameObject.SetActive(false);
            m_Projectile.ReportPhysicalCollision( collision.GetContact(0) );
        }

        public void SetSurfaceType(FootstepTypeZone.GROUNDTYPE type)
        {
            m_Projectile.SetSurfaceType(type);
        }
    }
}
