// Stand-in for the game's effect lists (EffectList: prefabs spawned together at a point) and the
// network transform sync component ZSyncTransform (present on networked objects, no behaviour here).
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = System.Array.Empty<GameObject>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null) continue;
            GameObject go = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            go.SetActive(true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class ZSyncTransform : MonoBehaviour
{
}
