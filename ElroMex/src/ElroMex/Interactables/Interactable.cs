/*
 * Base interactable component that puts an Interactable component carrying its range and an unset
 * Location on its ECS entity while enabled, and takes both off when disabled. It registers with
 * UpdateManager in the same span and refreshes Position on each fixed update. Awake caches the
 * GameObjectEntity that OnEnable and OnDisable use. Interact fires the inspector event and, when
 * the configured amounts are non-zero, reports suspicious activity for the character. Subclasses
 * extend Interact and OnDisable and rely on m_Range and m_Entity.
 */
using System;
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	/// <summary>
	/// Generic interactable with direct access to manipulate entity data
	/// </summary>

	[RequireComponent(typeof(GameObjectEntity))]
	public class Interactable : MonoBehaviour, IInteractable, UpdaterInterface
	{
		[SerializeField] protected float m_Range = 3.0f;
		[SerializeField] protected string m_Label;
		[SerializeField] protected Sprite m_Icon;
		[SerializeField] protected UnityEvent m_OnInteraction;
		/// <summary>
		/// Amount and Alert both zero turn off the suspicious-activity report.
		/// </summary>
		[SerializeField] protected SuspiciousData m_Suspicious;

		[Serializable]
		public struct SuspiciousData
		{
			public SuspiciousActivity.TEAMFILTER Filter;
			public TEAM Team;
			[Range(0, 1)]
			public float Amount;
			[Range(0, 1)]
			public float Alert;
		}

		protected GameObjectEntity m_Entity;

		public string Label { get => m_Label; set => m_Label = value; }
        public Sprite Icon { get => m_Icon; set => m_Icon = value; }
        public float2 Position { get; protected set; }

		/// <summary>
		/// Only the fixed-update flag is true, matching FixedUpdateMe as the one callback with a
		/// body.
		/// </summary>
		public bool m_UseUpdate {
			get
			{
				return false;
			}
		}
		public bool m_UseFixedUpdate
		{
			get
			{
				return true;
			}
		}
		public bool m_UseLateUpdate
		{
			get
			{
				return false;
			}
		}

		protected void Awake()
		{
            m_Entity = GetComponent<GameObjectEntity>();
        }

        protected virtual void OnEnable()
		{
            m_Entity.EntityManager.AddComponentData(m_Entity.Entity, new Components.Interactable()
			{
				Range = m_Range
			});
            m_Entity.EntityManager.AddComponentData(m_Entity.Entity, new Location()
            {
                platformId = -1,
                tileId = -1,
            });
			// Sets Position immediately so it is valid before the first fixed update.
			Position = (Vector2)transform.position;

            UpdateManager.AddItem(this);
		}

		protected virtual void OnDisable()
		{
            // While the scene is unloading, the method returns before touching the entity or
            // calling UpdateManager.RemoveItem.
            if (!gameObject.scene.isLoaded) { return; }
            // Entity errors are logged and swallowed so the UpdateManager entry is still removed.
            try
			{
                if (m_Entity != null)
				{
                    if (m_Entity.EntityManager.HasComponent<Components.Interactable>(m_Entity.Entity))
                    {
                        m_Entity.EntityManager.RemoveComponent<Components.Interactable>(m_Entity.Entity);
                    }
                    if (m_Entity.EntityManager.HasComponent<Location>(m_Entity.Entity))
                    {
                        m_Entity.EntityManager.RemoveComponent<Location>(m_Entity.Entity);
                    }
                }
            }
			catch(Exception e)
			{
				Debug.LogException(e);
			}
            UpdateManager.RemoveItem(this);
        }

		public virtual void Interact(Character character)
		{
			m_OnInteraction?.Invoke();
            // Unity null check; a missing or destroyed character still triggers the event but
            // creates no suspicious activity.
            if (character)
            {
                if (m_Suspicious.Amount != 0 || m_Suspicious.Alert != 0)
                {
                    character.CreateSuspiciousActivity(m_Suspicious.Filter, m_Suspicious.Team, m_Suspicious.Amount, m_Suspicious.Alert);
                }
            }
        }

        public void UpdateMe()
        {
        }

        public void FixedUpdateMe()
        {
			Position = (Vector2)transform.position;
        }

        public void LateUpdateMe()
        {
        }
    }
}
