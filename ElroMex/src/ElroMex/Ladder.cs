using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// A climbable ladder, centred on its transform and Height tall. A character whose body
    /// enters its trigger may climb it until the body leaves again.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public class Ladder : MonoBehaviour
    {
        public float Height = 4f;

        private void Awake()
        {
            var box = GetComponent<BoxCollider2D>();
            box.isTrigger = true;
            box.offset = Vector2.zero;
            box.size = new Vector2(box.size.x, Height);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            var character = BodyOf(other);
            if (character != null)
                character.LadderEnter(transform.position.x);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            var character = BodyOf(other);
            if (character != null)
                character.LadderExit();
        }

        /// <summary>
        /// The character whose body collider this is; null for its hitboxes and anything else.
        /// </summary>
        static Character BodyOf(Collider2D other)
        {
            var character = other.GetComponentInChildren<Character>();
            if (character == null)
                character = other.GetComponentInParent<Character>();

            return character != null && character.Collider == other ? character : null;
        }
    }
}
