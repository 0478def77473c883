/*
 * Sets up a grid as a scene of five child tilemap layers, each created once and kept in a hidden
 * serialized field. Calling Initialize again only rebuilds layers whose field is null. Each layer
 * gets its physics layer and sorting order, and the terrain layers also get colliders merged into
 * a composite on a static body. The required components ensure a Grid and the refresh-on-awake
 * behaviour are always present.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System;

namespace ElroMex
{
    [RequireComponent(typeof(Grid))]
    [RequireComponent(typeof(RefreshTilemapsOnAwake))]
    public class TilemapSceneConfig : MonoBehaviour
    {
        [SerializeField]
        private Material m_TilemapRendererMaterial;

        /// <summary>
        /// The created layers are kept here; if a layer object is deleted, Unity's null check makes
        /// its field null and Initialize creates it again.
        /// </summary>
        [SerializeField, HideInInspector]
        private GameObject m_BackgroundLayer;

        [SerializeField, HideInInspector]
        private GameObject m_BackgroundPropLayer;

        [SerializeField, HideInInspector]
        private GameObject m_TerrainLayer;

        [SerializeField, HideInInspector]
        private GameObject m_PassableTerrainLayer;

        [SerializeField, HideInInspector]
        private GameObject m_ForegroundLayer;

        public void Initialize()
        {
            // The root goes to the origin with no rotation, because each layer is placed at local
            // zero under it.
            if (transform.position != Vector3.zero) transform.position = Vector3.zero;
            if (transform.rotation != Quaternion.identity) transform.rotation = Quaternion.identity;
            // NameToLayer returns -1 for an undefined name, so the "Passable_Terrain" and
            // "Foreground" layers must exist in the project. Sorting orders are 1 for background,
            // 5 for background props and 2 for the rest.
            if (m_BackgroundLayer == null) m_BackgroundLayer = CreateTilemapLayer("Background Layer", LayerMask.NameToLayer("Default"), 1, typeof(Tilemap), typeof(TilemapRenderer));
            if (m_BackgroundPropLayer == null) m_BackgroundPropLayer = CreateTilemapLayer("Background Prop Layer", LayerMask.NameToLayer("Default"), 5, typeof(Tilemap), typeof(TilemapRenderer));
            if (m_TerrainLayer == null) m_TerrainLayer = CreateTilemapLayer("Terrain Layer", LayerMask.NameToLayer("Default"), 2, typeof(Tilemap), typeof(TilemapRenderer), typeof(TilemapCollider2D), typeof(Rigidbody2D), typeof(CompositeCollider2D));
            if (m_PassableTerrainLayer == null) m_PassableTerrainLayer = CreateTilemapLayer("Passable Terrain Layer", LayerMask.NameToLayer("Passable_Terrain"), 2, typeof(Tilemap), typeof(TilemapRenderer), typeof(TilemapCollider2D), typeof(Rigidbody2D), typeof(CompositeCollider2D));
            if (m_ForegroundLayer == null) m_ForegroundLayer = CreateTilemapLayer("Foreground Layer", LayerMask.NameToLayer("Foreground"), 2, typeof(Tilemap), typeof(TilemapRenderer));
            gameObject.isStatic = true;
        }

        private GameObject CreateTilemapLayer(string name, int layer, int orderInLayer, params Type[] components)
        {
            var layerGameObject = new GameObject(name, components);
            layerGameObject.isStatic = true;

            var tilemapRenderer = layerGameObject.GetComponent<TilemapRenderer>();
            var tilemapCollider = layerGameObject.GetComponent<TilemapCollider2D>();

            // Parented without keeping world position, then also set to zero and identity locally.
            layerGameObject.transform.SetParent(transform, false);
            layerGameObject.transform.localPosition = Vector3.zero;
            layerGameObject.transform.localRotation = Quaternion.identity;
            layerGameObject.layer = layer;

            if (tilemapRenderer)
            {
                // Renderer settings apply only to layers given a TilemapRenderer.
                tilemapRenderer.sortOrder = TilemapRenderer.SortOrder.BottomRight;
                tilemapRenderer.sortingOrder = orderInLayer;
                tilemapRenderer.sharedMaterial = m_TilemapRendererMaterial;
            }

            if (tilemapCollider)
            {
                // The tile collider feeds a composite only on layers that have one, so a single
                // merged shape is built.
                tilemapCollider.usedByComposite = layerGameObject.GetComponent<CompositeCollider2D>() ? true : false;
            }

            var rigidbody = layerGameObject.GetComponent<Rigidbody2D>();

            if (rigidbody)
            {
                // A static body keeps the composite terrain from being moved by physics.
                rigidbody.bodyType = RigidbodyType2D.Static;
            }

            return layerGameObject;
        }
    }
}
