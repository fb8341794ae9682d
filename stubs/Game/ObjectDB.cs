// Stand-in for the game: the item prefabs and status effects, looked up by name or by hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    // The prefabs are assets of this world; they go with it.
    private void OnDestroy()
    {
        foreach (GameObject p in m_items) Destroy(p);
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject p in m_items) if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject p in m_items) if (p != null && Hash(p.name) == hash) return p;
        return null;
    }

    // The same number for the same name in every run.
    public static int Hash(string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}
