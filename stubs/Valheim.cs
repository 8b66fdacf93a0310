// Stand-in for Valheim's own classes that the plug-in reaches: the game and its scene of network prefabs.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public void Awake() => instance = this;

    private void OnDestroy() => instance = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}
