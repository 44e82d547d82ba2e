// Stand-in for the looks of the game's stock content (Landfall.TABS): the Gatling Gun cart's wheels and barrel, and the projectiles' meshes.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Mesh renderers that the stock prefabs carry besides their scripts.</summary>
    internal static class StockLooks
    {
        /// <summary>The Gatling Gun's body look gets two wheels on one axle and the barrel in front.</summary>
        internal static void GatlingCart(GameObject look)
        {
            Part("Wheel_Left", look.transform, new Vector3(-0.55f, -0.55f, 0f), new Vector3(0.9f, 0.05f, 0.9f), new Vector3(0f, 0f, 90f));
            Part("Wheel_Right", look.transform, new Vector3(0.55f, -0.55f, 0f), new Vector3(0.9f, 0.05f, 0.9f), new Vector3(0f, 0f, 90f));
            Part("GatlingGunBarrel", look.transform, new Vector3(0f, 0.1f, 0.7f), new Vector3(0.15f, 0.45f, 0.15f), new Vector3(90f, 0f, 0f));
        }

        /// <summary>A projectile prefab gets a small mesh, stretched along its flight.</summary>
        internal static void Projectile(GameObject projectile)
        {
            Part("Mesh", projectile.transform, Vector3.zero, new Vector3(0.04f, 0.04f, 0.12f), Vector3.zero);
        }

        static void Part(string name, Transform parent, Vector3 position, Vector3 scale, Vector3 euler)
        {
            GameObject part = GameObject.CreatePrimitive(name == "Mesh" ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            part.name = name;
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.transform.localRotation = Quaternion.Euler(euler);
        }
    }
}
