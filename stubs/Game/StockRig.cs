// Stand-in for the game's stock humanoid rig and clothing (Landfall.TABS): the bones of a stock unit's body and the props it wears.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Gives a stock unit's body the humanoid bones (M_Waist … M_Head, shoulders, arms, wrists) and the props it wears.</summary>
    internal static class StockRig
    {
        /// <summary>The bones under the body look (its capsule runs from y -1 to 1), and a hat worn on M_Head.</summary>
        internal static void Dress(UnitBlueprint blueprint)
        {
            Transform body = blueprint.UnitBase.transform;
            Transform Bone(string name, Transform parent, Vector3 local)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.transform.position = body.TransformPoint(local);
                return go.transform;
            }
            Transform waist = Bone("M_Waist", body, new Vector3(0f, 0.05f, 0f));
            Transform torso = Bone("M_Torso", waist, new Vector3(0f, 0.4f, 0f));
            Transform neck = Bone("M_Neck", torso, new Vector3(0f, 0.65f, 0f));
            Bone("M_Head", neck, new Vector3(0f, 0.8f, 0f));
            foreach ((string side, float x) in new[] { ("Right", 1f), ("Left", -1f) })
            {
                Transform shoulder = Bone("M_Shoulder_" + side, torso, new Vector3(0.22f * x, 0.55f, 0f));
                Transform arm = Bone("M_Arm_" + side, shoulder, new Vector3(0.3f * x, 0.3f, 0.05f));
                Bone("M_Wrist_" + side, arm, new Vector3(0.32f * x, 0f, 0.1f));
            }

            var hat = new GameObject(blueprint.Entity.Name + " Hat");
            hat.transform.SetParent(body.parent, false);
            hat.AddComponent<PropItem>().GearT = UnitRig.GearType.Head;
            GameObject crown = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.DestroyImmediate(crown.GetComponent<Collider>());
            crown.transform.SetParent(hat.transform, false);
            crown.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            crown.transform.localScale = new Vector3(0.5f, 0.06f, 0.5f);
            blueprint.m_props = new[] { hat };
        }
    }
}
