/*
 * On each sorted update, renders this camera once more with the given replacement shader. A
 * serialized number sets where this render is placed among the other sorted updates.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class OutputNormals : MonoBehaviour, SortedUpdateInterface
{
    public Shader Shader;
    private Camera m_Camera;

    [SerializeField]
    private int m_UpdateSortOrder = 0;

    public int SortedUpdatePriority { get { return m_UpdateSortOrder; } }

    private void Awake()
    {
        m_Camera = GetComponent<Camera>();
    }

    private void OnEnable()
    {
        UpdateManager.AddItem(this);
    }

    private void OnDisable()
    {
        UpdateManager.RemoveItem(this);
    }

    public void SortedUpdate()
    {
        // Any exception from the render is logged instead of thrown, so it does not leave the
        // update loop.
        try
        {
            m_Camera.RenderWithShader(Shader, null);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}
