// Stand-in for the game Big Walk's Corpse, Prop and PeckEffectPropXRay (the item finder's x-ray effect):
// a plain replacement so the mod can run off the game; not the game's code.
using UnityEngine;

public class Prop : MonoBehaviour
{
    public Rigidbody rb;
}

public class Corpse : MonoBehaviour
{
    public Prop prop;

    // A copy of the body template where the player stands, a prop with a body and a box around its meshes.
    public static Corpse CreateAndSpawn(PlayerCharacter player, GameObject prefab)
    {
        if (player == null || prefab == null) return null;
        var go = Object.Instantiate(prefab);
        go.name = "Corpse";
        go.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
        go.SetActive(true);
        var corpse = go.AddComponent<Corpse>();
        corpse.prop = go.AddComponent<Prop>();
        corpse.prop.rb = go.AddComponent<Rigidbody>();
        var box = go.AddComponent<BoxCollider>();
        bool any = false;
        Bounds local = default;
        foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            var toRoot = go.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var mb = filter.sharedMesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                var corner = toRoot.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                if (!any) { local = new Bounds(corner, Vector3.zero); any = true; }
                else local.Encapsulate(corner);
            }
        }
        if (any) { box.center = local.center; box.size = local.size; }
        return corpse;
    }

    public void ExpireDueToRevival(PlayerCharacter reviver) => Destroy(gameObject);
}

public class PeckEffectPropXRay : MonoBehaviour
{
    public static PeckEffectPropXRay activeEffect;
    public bool isInDeadZone;
}
