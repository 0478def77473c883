/*
 * Keeps an array of atlas mimics and a material set in the Inspector; each time it is enabled it
 * starts a coroutine that waits one frame and then ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AtlasMimicComponent : MonoBehaviour
{
    public SpriteAtlasMimic[] m_MimicsToBake;
    public Material m_Material;
    private WaitForSeconds m_Wait;

    private void OnEnable()
    {
        m_Wait = new WaitForSeconds(1.0f);
        StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        yield return null;
    }
}
