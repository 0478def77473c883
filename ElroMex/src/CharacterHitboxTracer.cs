/*
 * Draws debug outlines around the HitboxFeeder colliders under this object. Each physics step,
 * FixedUpdate scans the child feeders and creates one looping four-point LineRenderer per feeder
 * the first time it sees it, keyed by instance ID. It then refreshes the outline's corners and
 * colour from the collider, and hides the outline while the collider is inactive. The renderers
 * live on their own root GameObjects, so OnDisable destroys them and clears the map; after
 * re-enabling they are created again on demand.
 */
using ElroMex;
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class CharacterHitboxTracer : MonoBehaviour
{
	/// <summary>
	/// Record per feeder: the renderer that draws it, plus the collider's last world position,
	/// offset, size and type.
	/// </summary>
	public class HitboxData
    {
		public LineRenderer Renderer;
		public Vector2 Position;
		public Vector2 Offset;
		public Vector2 Size;
		public HitboxManager.HitboxType Type;
    }

	private HitboxManager m_Manager;
	/// <summary>
	/// Keyed by HitboxFeeder instance ID; entries are added the first time a feeder is seen and
	/// removed only in OnDisable.
	/// </summary>
	private Dictionary<int, HitboxData> m_TrackedHitboxes = new Dictionary<int, HitboxData>(8);

	/// <summary>
	/// Serialized but hidden from the Inspector; every created line renderer uses it as its shared
	/// material.
	/// </summary>
	[SerializeField, HideInInspector] private Material m_LineMaterial;

	private void Awake()
	{
		m_Manager = GetComponent<HitboxManager>();
		if (m_Manager == null)
			Debug.LogError($"CharacterHitboxTracer cannot find HitboxManager component on game object: \"{name}\"");
	}

	private void OnDisable()
	{
		// Renderers are unparented scene objects, so they would outlive this component unless
		// destroyed here.
		foreach (var pair in m_TrackedHitboxes)
		{
			if (pair.Value.Renderer != null)
				Destroy(pair.Value.Renderer.gameObject);
		}
		m_TrackedHitboxes.Clear();
	}

	private void FixedUpdate()
	{
		// Includes inactive children, so feeders whose collider is off still reach the hide branch
		// below.
		HitboxFeeder[] hitboxes = GetComponentsInChildren<HitboxFeeder>(true);

		foreach (var hitbox in hitboxes)
		{
			int hitboxId = hitbox.GetInstanceID();
			if (hitbox.Collider.isActiveAndEnabled)
			{
				LineRenderer renderer;
				// Reuses the renderer already tracked for this feeder; otherwise creates one and
				// registers it.
				if (m_TrackedHitboxes.TryGetValue(hitboxId, out HitboxData data))
                {
					renderer = data.Renderer;
				}
				else
                {
					renderer = CreateDebugLineBox(hitbox);
					data = new HitboxData {
						Renderer = renderer,
					};
					m_TrackedHitboxes[hitboxId] = data;
				}

				data.Position = hitbox.transform.position;
				data.Offset = hitbox.Collider.offset;
				data.Size = hitbox.Collider.size;
				data.Type = hitbox.Type;

				AssignHitboxToLineRenderer(renderer, hitbox);
				// Shows the outline again if an earlier step hid it.
				data.Renderer.gameObject.SetActive(true);
			}
			else
			{
				if (m_TrackedHitboxes.TryGetValue(hitboxId, out HitboxData data))
                {
					// Hidden rather than destroyed, so the same renderer is reused when the
					// collider comes back.
					data.Renderer.gameObject.SetActive(false);
				}
			}
        }
	}

	private LineRenderer CreateDebugLineBox(HitboxFeeder hitbox)
    {
		LineRenderer renderer = new GameObject("TracedDebugHitbox").AddComponent<LineRenderer>();
		renderer.startWidth = renderer.endWidth = 0.1f;
		renderer.positionCount = 4;
		renderer.loop = true;
		renderer.useWorldSpace = true;
		renderer.sortingOrder = 99;
		renderer.sharedMaterial = m_LineMaterial;
		return renderer;
    }

	private void AssignHitboxToLineRenderer(LineRenderer renderer, HitboxFeeder hitbox)
    {
		// Vector2 multiplication is per axis and rotation is ignored. For example, offset (0.5,
		// 0), size (1, 2) and scale (2, 2) give offset (1, 0) and size (2, 4).
		Vector2 offset = hitbox.Collider.offset * hitbox.transform.lossyScale;
		Vector2 size = hitbox.Collider.size * hitbox.transform.lossyScale;

		// Bottom-left corner is centre plus offset minus half the size; with the numbers above
		// this is position + (0, -2).
		Vector3 position = hitbox.transform.position + (Vector3)(offset - (size / 2f));
		position.z = -1f;

		// HitboxColor is indexed by the enum's integer value, so it needs an entry for every type.
		renderer.startColor = renderer.endColor = HitboxManager.HitboxColor[(int)hitbox.Type];

		// Corners run counter-clockwise from bottom-left, and loop joins the fourth point back to
		// the first.
		renderer.SetPosition(0, position);
		renderer.SetPosition(1, position + (Vector3)(size * new Vector2(1f, 0f)));
		renderer.SetPosition(2, position + (Vector3)(size * new Vector2(1f, 1f)));
		renderer.SetPosition(3, position + (Vector3)(size * new Vector2(0f, 1f)));
	}

	private Rect GetRectFromHitbox(HitboxData data)
    {
		var camera = Camera.main;
		var pos = camera.WorldToScreenPoint(data.Position + data.Offset);

		float modifier = Screen.height / 800f;
		var size = camera.orthographicSize * m_Manager.PixelsPerUnit * modifier * data.Size;

		// Correct for orientation
		pos.y = Screen.height - pos.y;

		return new Rect(pos, size);
	}
}
