// Stand-in for Valheim's vanilla building prefabs and the Hammer piece table (the game's assets);
// not part of the plugin. They sit under an inactive holder so they never wake.
using System;
using TMPro;
using UnityEngine;

namespace StandIn;

internal static class VanillaPrefabs
{
    private static GameObject holder;
    private static Material material;

    internal static void Create()
    {
        holder = new GameObject("VanillaPrefabs");
        holder.SetActive(false);
        new Shader("Custom/Piece", "_Color", "_MainTex", "_RippleDistance", "_ValueNoise");
        material = new Material(Shader.Find("Custom/Piece")) { name = "wood" };
        PieceTable hammer = Child(holder, "_HammerPieceTable").AddComponent<PieceTable>();

        GameObject floor = Piece("wood_floor", "$piece_woodfloor", new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f));
        for (int i = 0; i < 4; i++)
        {
            GameObject snap = Child(floor, "_snappoint");
            snap.tag = "snappoint";
            snap.transform.localPosition = new Vector3(i % 2 == 0 ? -1f : 1f, 0f, i < 2 ? -1f : 1f);
        }

        GameObject sign = Piece("sign", "$piece_sign", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.1f), typeof(Sign));
        GameObject text = Child(sign, "Text");
        text.transform.localPosition = new Vector3(0f, 0.5f, -0.06f);
        sign.GetComponent<Sign>().m_textWidget = text.AddComponent<TextMeshPro>();

        GameObject chest = Piece("piece_chest_wood", "$piece_chest_wood", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f), typeof(Container));
        GameObject portal = Piece("portal_wood", "$piece_portal", new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 0.5f), typeof(TeleportWorld));
        GameObject ward = Piece("guard_stone", "$piece_guardstone", new Vector3(0f, 0.75f, 0f), new Vector3(0.6f, 1.5f, 0.6f), typeof(PrivateArea));
        // These are added straight to ZNetScene's prefab list and the Hammer table, whereas the
        // game loads them from its assets.
        foreach (GameObject prefab in new[] { floor, sign, chest, portal, ward })
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            hammer.m_pieces.Add(prefab);
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A piece root (ZNetView first, Piece, WearNTear, extras) with a child "new" holding one box mesh and collider.
    private static GameObject Piece(string name, string token, Vector3 center, Vector3 size, params Type[] extra)
    {
        GameObject root = Child(holder, name);
        root.AddComponent<ZNetView>();
        root.AddComponent<Piece>().m_name = token;
        root.AddComponent<WearNTear>();
        foreach (Type type in extra) root.AddComponent(type);
        GameObject mesh = Child(root, "new");
        // The mesh carries only bounds and no vertices, unlike the game's modelled pieces.
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        mesh.AddComponent<MeshRenderer>().sharedMaterial = material;
        BoxCollider box = mesh.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return root;
    }
}
