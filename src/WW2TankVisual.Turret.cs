/*
 * Builds the procedural turret that replaces the unit's stock look, and holds the helpers the tank
 * visual uses for primitives, hiding stock renderers, ground sampling and tilt choice.
 * CreateTurret makes a pivot under the model and stores it in the turret field. KV1, BT7, Sherman,
 * T34/T34L11 and PanzerIV each get a hand-placed layout and return early; every other kind falls
 * through to a lofted ring mesh, with extra IS2 shaping. Every path ends by adding an empty
 * "VisualMuzzlePoint" child just past the barrel tip. All parts go through Primitive, which strips
 * colliders, so the raycasts in SampleTerrain are not blocked by the visual.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// Turret parts are placed in the pivot's local space, so rotating the pivot later turns
        /// the whole turret, gun and muzzle point together.
        /// </summary>
        private void CreateTurret(float roof)
        {
            GameObject pivot = new GameObject("RotatingTurret");
            pivot.transform.SetParent(model.transform, false);
            // The pivot sits 0.035 above the hull roof height passed in; it is moved back to z =
            // -0.05 for the Sherman and forward to 0.17 for every other kind.
            pivot.transform.localPosition = new Vector3(0, roof + 0.035f, Kind == WW2TankKind.Sherman ? -0.05f : 0.17f);
            // Every helper call below parents to this field, so it must be assigned before any
            // part is built.
            turret = pivot.transform;

            if (Kind == WW2TankKind.KV1)
            {
                // Flattened cylinder used as the turret race under the welded shell; it is drawn
                // before the shell so the shell sits over it.
                Primitive("KV1TurretRace", PrimitiveType.Cylinder, turret, new Vector3(0, 0.04f, -0.05f),
                    Quaternion.identity, new Vector3(0.81f, 0.065f, 0.83f), darkPaint);
                // The four HullRing rows go to CreateRingMesh, so the shell's real shape depends
                // on how that helper reads each entry.
                CreateRingMesh("KV1AngularWeldedTurret", turret, new[]
                {
                    new HullRing(0.08f, 1.72f, 1.84f, -0.09f, 0.17f),
                    new HullRing(0.39f, 1.94f, 2.00f, -0.12f, 0.22f),
                    new HullRing(0.80f, 1.84f, 1.92f, -0.15f, 0.24f),
                    new HullRing(0.94f, 1.72f, 1.78f, -0.15f, 0.18f)
                }, basePaint);
                SolidBox("KV1TurretRearPlate", turret, new Vector3(0, 0.51f, -1.12f), new Vector3(1.38f, 0.58f, 0.24f), basePaint);
                SolidBox("KV1HeavyMantlet", turret, new Vector3(0, 0.49f, 0.91f), new Vector3(1.09f, 0.63f, 0.28f), darkPaint);
                Cylinder("KV1RecoilCollar", turret, new Vector3(0, 0.49f, 1.13f), 0.21f, 0.35f, wheelMetal, true);
                // Cylinder length is the full length, so this barrel spans z 1.10 to 3.04; the
                // muzzle ring at 3.065 spans about 3.02 to 3.11, overlapping the tip.
                Cylinder("KV1ZiS5_76mmGameBarrel", turret, new Vector3(0, 0.49f, 2.070f), 0.120f, 1.94f, metal, true);
                Cylinder("KV1PlainMuzzleRing", turret, new Vector3(0, 0.49f, 3.065f), 0.132f, 0.085f, darkPaint, true);
                Primitive("KV1CommanderRoofHatch", PrimitiveType.Cylinder, turret, new Vector3(-0.40f, 1.01f, -0.32f),
                    Quaternion.identity, new Vector3(0.6f, 0.07f, 0.6f), darkPaint);
                Primitive("KV1LoaderRoofHatch", PrimitiveType.Cylinder, turret, new Vector3(0.41f, 1.01f, -0.25f),
                    Quaternion.identity, new Vector3(0.52f, 0.07f, 0.52f), lightPaint);
                SolidBox("KV1TurretRoofSight", turret, new Vector3(.1f, 1.04f, 0.39f), new Vector3(0.17f, 0.15f, 0.22f), darkPaint);
                // Runs only for side = -1 and side = 1, mirroring each part across X; the side
                // value is also appended to the name, giving "...-1" and "...1".
                for (int side = -1; side <= 1; side += 2)
                {
                    SolidBox("KV1TurretSidePort" + side, turret, new Vector3(side * 0.969f, 0.55f, 0.05f), new Vector3(0.04f, 0.12f, 0.30f), black);
                    SolidBox("KV1TurretSideGrab" + side, turret, new Vector3(side * 1.000f, 0.49f, -0.52f), new Vector3(0.045f, 0.05f, 0.55f), metal);
                }
                SolidBox("KV1RearTurretMGArmoredPort", turret, new Vector3(0f, 0.51f, -1.27f), new Vector3(0.31f, 0.19f, 0.09f), darkPaint);
                // Empty marker placed at z 3.140, just beyond the front face of the muzzle ring.
                GameObject kv1Muzzle = new GameObject("VisualMuzzlePoint");
                kv1Muzzle.transform.SetParent(turret, false);
                kv1Muzzle.transform.localPosition = new Vector3(0, 0.49f, 3.140f);
                return;
            }
            if (Kind == WW2TankKind.BT7)
            {
                Primitive("BT7TurretRace", PrimitiveType.Cylinder, turret, new Vector3(0, 0.045f, -0.035f),
                    Quaternion.identity, new Vector3(0.56f, 0.065f, 0.56f), darkPaint);
                // Same ring-mesh approach as the KV1 with smaller rows, giving a lower and
                // narrower turret shell.
                CreateRingMesh("BT7OriginalAngularTurret", turret, new[]
                {
                    new HullRing(0.055f, 1.27f, 1.46f, -0.075f, 0.18f),
                    new HullRing(0.28f, 1.46f, 1.66f, -0.10f, 0.21f),
                    new HullRing(0.67f, 1.32f, 1.52f, -0.13f, 0.22f),
                    new HullRing(0.78f, 1.18f, 1.34f, -0.15f, .2f)
                }, basePaint);
                SolidBox("BT7AngularGunShield", turret, new Vector3(0, 0.410f, 0.78f), new Vector3(0.62f, 0.37f, 0.24f), darkPaint);
                Cylinder("BT7RecoilCollar", turret, new Vector3(0, 0.43f, 0.99f), 0.127f, 0.31f, basePaint, true);
                // Centre 1.77 with length 1.73 spans z 0.905 to 2.635; the muzzle lip centred at
                // 2.655 spans about 2.618 to 2.693.
                Cylinder("BT7Original45mmBarrel", turret, new Vector3(0, 0.43f, 1.77f), 0.074f, 1.73f, metal, true);
                Cylinder("BT7ThinMuzzleLip", turret, new Vector3(0, 0.43f, 2.655f), 0.082f, 0.075f, darkPaint, true);

                Primitive("BT7CommanderRoofHatch", PrimitiveType.Cylinder, turret, new Vector3(-0.34f, 0.807f, -0.33f),
                    Quaternion.identity, new Vector3(0.28f, 0.035f, 0.28f), darkPaint);
                Primitive("BT7LoaderRoofHatch", PrimitiveType.Cylinder, turret, new Vector3(0.35f, 0.807f, -0.23f),
                    Quaternion.identity, new Vector3(0.225f, 0.025f, 0.225f), lightPaint);
                // Sits on top of the commander hatch at the same X and Z, raised to 0.851 so it
                // clears the hatch disc.
                SolidBox("BT7HatchHandle", turret, new Vector3(-0.34f, 0.851f, -0.33f), new Vector3(0.22f, 0.045f, 0.045f), metal);
                SolidBox("BT7LeftOptic", turret, new Vector3(-0.51f, 0.43f, 0.51f), new Vector3(0.17f, .1f, 0.065f), black);
                SolidBox("BT7RightOptic", turret, new Vector3(0.49f, 0.43f, 0.50f), new Vector3(0.17f, .1f, 0.065f), black);
                SolidBox("BT7RoofVent", turret, new Vector3(0, 0.848f, 0.13f), new Vector3(0.25f, 0.090f, 0.15f), darkPaint);

                SolidBox("BT7TurretRearLocker", turret, new Vector3(0, 0.370f, -0.84f), new Vector3(0.84f, 0.27f, 0.22f), basePaint);
                // Mirrors the rear rail posts and side rails; the crossbar after the loop is 1.36
                // wide, twice the 0.66 post offset plus some overlap.
                for (int side = -1; side <= 1; side += 2)
                {
                    SolidBox("BT7RearGrabRailPost" + side, turret, new Vector3(side * 0.66f, 0.73f, -0.63f), new Vector3(0.035f, 0.31f, 0.035f), metal);
                    SolidBox("BT7SideGrabRail" + side, turret, new Vector3(side * 0.66f, 0.875f, -0.33f), new Vector3(0.035f, 0.035f, 0.65f), metal);
                }
                SolidBox("BT7RearGrabRailCrossbar", turret, new Vector3(0, 0.885f, -0.66f), new Vector3(1.36f, 0.035f, 0.035f), metal);
                SolidBox("BT7AntennaMount", turret, new Vector3(-0.55f, 0.70f, -0.54f), new Vector3(0.08f, .2f, 0.08f), metal);
                SolidBox("BT7Antenna", turret, new Vector3(-0.55f, 1.19f, -0.54f), new Vector3(0.021f, 0.82f, 0.021f), darkPaint);

                GameObject bt7Muzzle = new GameObject("VisualMuzzlePoint");
                bt7Muzzle.transform.SetParent(turret, false);
                // Muzzle marker at 2.705, slightly in front of the lip's front face at about
                // 2.693.
                bt7Muzzle.transform.localPosition = new Vector3(0, 0.43f, 2.705f);
                return;
            }
            if (Kind == WW2TankKind.Sherman)
            {
                // The Sherman turret is built from scaled spheres rather than a ring mesh, so its
                // outline stays rounded.
                Primitive("ShermanCastTurret", PrimitiveType.Sphere, turret, new Vector3(0, 0.43f, -0.055f),
                    Quaternion.identity, new Vector3(1.84f, 0.83f, 1.82f), basePaint);
                Primitive("ShermanRearCastBustle", PrimitiveType.Sphere, turret, new Vector3(0, 0.42f, -0.69f),
                    Quaternion.identity, new Vector3(1.30f, 0.54f, 0.78f), basePaint);
                Primitive("ShermanRoundedGunShield", PrimitiveType.Sphere, turret, new Vector3(0, 0.39f, 0.84f),
                    Quaternion.identity, new Vector3(0.95f, 0.49f, 0.30f), darkPaint);
                Cylinder("ShermanGunSleeve", turret, new Vector3(0, 0.37f, 0.98f), 0.155f, 0.37f, metal, true);
                // Barrel centred at 1.920 with length 1.82 covers z 1.01 to 2.83, meeting the
                // muzzle cylinder centred at 2.840.
                Cylinder("Sherman75mmBarrel", turret, new Vector3(0, 0.37f, 1.920f), 0.105f, 1.82f, metal, true);
                Cylinder("ShermanPlainMuzzle", turret, new Vector3(0, 0.37f, 2.840f), 0.120f, 0.075f, darkPaint, true);
                // With alongZ false the cylinder is rolled 90° about Z, so its long axis lies
                // along the turret's local X.
                Cylinder("ShermanCommanderCupola", turret, new Vector3(0.38f, 0.89f, -0.21f), 0.235f, 0.12f, darkPaint, false);
                Cylinder("ShermanCupolaCap", turret, new Vector3(0.38f, 0.98f, -0.21f), 0.230f, 0.045f, lightPaint, false);
                SolidBox("ShermanLoaderHatch", turret, new Vector3(-0.37f, 0.83f, -0.08f), new Vector3(0.34f, 0.04f, 0.31f), darkPaint);
                SolidBox("ShermanAntennaBase", turret, new Vector3(-0.57f, 0.81f, -0.49f), new Vector3(0.06f, 0.16f, 0.06f), black);
                GameObject sherMuzzle = new GameObject("VisualMuzzlePoint");
                sherMuzzle.transform.SetParent(turret, false);
                // Marker at 2.890, past the muzzle cylinder's front face at about 2.878.
                sherMuzzle.transform.localPosition = new Vector3(0, 0.37f, 2.890f);
                return;
            }

            // T34 and T34L11 share one layout, so a change here affects both kinds.
            if (Kind == WW2TankKind.T34 || Kind == WW2TankKind.T34L11)
            {
                CreateRingMesh("T34_85FacetedTurret", turret, new[]
                {
                    new HullRing(0.06f, 1.54f, 1.65f, -0.08f, .2f),
                    new HullRing(0.31f, 2.04f, 2.17f, -0.15f, 0.38f),
                    new HullRing(0.62f, 1.86f, 1.99f, -0.14f, 0.32f),
                    new HullRing(0.77f, 1.44f, 1.59f, -0.17f, 0.27f)
                }, basePaint);
                SolidBox("T34_85RearBustle", turret, new Vector3(0, 0.39f, -0.99f), new Vector3(1.19f, 0.30f, 0.38f), basePaint);
                SolidBox("T34_85AngularMantlet", turret, new Vector3(0, 0.39f, 0.95f), new Vector3(0.78f, 0.44f, 0.28f), darkPaint);
                Cylinder("T34_85GunCollar", turret, new Vector3(0, 0.38f, 1.13f), 0.150f, 0.33f, metal, true);
                // The longest gun among the fixed layouts: 2.57 long centred at 2.400, spanning z
                // 1.115 to 3.685.
                Cylinder("T34_85LongGun", turret, new Vector3(0, 0.38f, 2.400f), 0.097f, 2.57f, metal, true);
                Cylinder("T34_85PlainMuzzle", turret, new Vector3(0, 0.38f, 3.700f), 0.105f, 0.065f, darkPaint, true);
                Cylinder("T34_85LeftRoofHatch", turret, new Vector3(-0.43f, 0.83f, -0.12f), 0.235f, 0.062f, darkPaint, false);
                Cylinder("T34_85RightRoofHatch", turret, new Vector3(0.42f, 0.83f, -0.12f), 0.235f, 0.062f, darkPaint, false);
                SolidBox("T34_85RoofPeriscope", turret, new Vector3(0.16f, 0.85f, 0.43f), new Vector3(0.12f, 0.12f, 0.17f), metal);

                GameObject t34Muzzle = new GameObject("VisualMuzzlePoint");
                t34Muzzle.transform.SetParent(turret, false);
                // Marker at 3.750, just ahead of the muzzle cylinder, which reaches about 3.733.
                t34Muzzle.transform.localPosition = new Vector3(0f, 0.38f, 3.750f);
                return;
            }

            if (Kind == WW2TankKind.PanzerIV)
            {
                SolidBox("PanzerTurretLower", turret, new Vector3(0, 0.29f, 0.03f), new Vector3(1.36f, 0.30f, 1.18f), basePaint);
                SolidBox("PanzerTurretUpper", turret, new Vector3(0, 0.57f, -0.02f), new Vector3(1.18f, 0.22f, 1.02f), lightPaint);
                SolidBox("PanzerTurretRearBustle", turret, new Vector3(0, 0.42f, -0.66f), new Vector3(0.96f, 0.28f, 0.28f), basePaint);
                // The two cheek plates are yawed by -22° and +22° so they angle inward toward the
                // mantlet; the optional rotation argument of SolidBox carries this.
                SolidBox("PanzerTurretFrontCheekL", turret, new Vector3(-0.53f, 0.34f, 0.42f), new Vector3(0.18f, 0.26f, 0.28f), lightPaint, Quaternion.Euler(0, -22, 0));
                SolidBox("PanzerTurretFrontCheekR", turret, new Vector3(0.53f, 0.34f, 0.42f), new Vector3(0.18f, 0.26f, 0.28f), lightPaint, Quaternion.Euler(0, 22, 0));
                SolidBox("PanzerTurretRoof", turret, new Vector3(0, 0.72f, -0.02f), new Vector3(1.05f, 0.05f, 0.86f), darkPaint);

                SolidBox("PanzerMantletBase", turret, new Vector3(0, 0.34f, 0.62f), new Vector3(0.86f, 0.46f, 0.22f), darkPaint);
                SolidBox("PanzerMantletInner", turret, new Vector3(0, 0.34f, 0.76f), new Vector3(0.48f, 0.28f, 0.18f), metal);
                Cylinder("PanzerRecoilSleeve", turret, new Vector3(0, 0.34f, 0.96f), 0.140f, 0.42f, darkPaint, true);
                // Barrel centre 2.130 with length 2.34 spans z 0.96 to 3.30; the two brake
                // sections at 3.34 and 3.56 cover 3.25–3.43 and 3.47–3.65, leaving a gap between
                // them.
                Cylinder("PanzerBarrel", turret, new Vector3(0, 0.34f, 2.130f), .1f, 2.34f, metal, true);
                Cylinder("PanzerMuzzleBrakeRear", turret, new Vector3(0, 0.34f, 3.340f), 0.130f, 0.18f, darkPaint, true);
                Cylinder("PanzerMuzzleBrakeFront", turret, new Vector3(0, 0.34f, 3.560f), 0.130f, 0.18f, darkPaint, true);

                Cylinder("PanzerCommanderCupola", turret, new Vector3(0.14f, 0.82f, -0.12f), 0.190f, 0.12f, darkPaint, false);
                SolidBox("PanzerCupolaVision", turret, new Vector3(0.14f, 0.88f, -0.12f), new Vector3(0.22f, 0.02f, 0.22f), lightPaint);
                SolidBox("PanzerLoaderHatch", turret, new Vector3(-0.33f, 0.79f, 0.02f), new Vector3(0.28f, 0.04f, 0.24f), darkPaint);
                SolidBox("PanzerSideVisionPortL", turret, new Vector3(-0.70f, 0.37f, -0.02f), new Vector3(0.05f, 0.14f, 0.22f), black);
                SolidBox("PanzerSideVisionPortR", turret, new Vector3(0.70f, 0.37f, -0.02f), new Vector3(0.05f, 0.14f, 0.22f), black);
                SolidBox("PanzerTurretSchurzenRailL", turret, new Vector3(-0.88f, 0.39f, -0.03f), new Vector3(0.03f, 0.04f, 1.06f), darkPaint);
                SolidBox("PanzerTurretSchurzenRailR", turret, new Vector3(0.88f, 0.39f, -0.03f), new Vector3(0.03f, 0.04f, 1.06f), darkPaint);

                GameObject wc = new GameObject("VisualMuzzlePoint");
                wc.transform.SetParent(turret, false);
                // Marker at 3.66, just past the front brake's face at 3.65.
                wc.transform.localPosition = new Vector3(0, 0.34f, 3.66f);
                return;
            }

            // Segments per ring of the lofted shell; any kind that reaches this point gets 14.
            int firstBurst = Kind == WW2TankKind.PanzerIV ? 8 :
                             Kind == WW2TankKind.T34 ? 10 : 14;
            float[] y = { 0.04f, 0.30f, 0.69f, 0.79f };
            // Radius rows are read by ring index r, so each array needs at least y.Length entries;
            // the five-entry rows pair with the five heights set just below.
            float[] radiusX = Kind == WW2TankKind.PanzerIV ? new[] { 0.76f, 0.80f, 0.69f, 0.63f } :
                              Kind == WW2TankKind.Sherman ? new[] { 0.76f, 0.91f, 0.70f, 0.47f } :
                              Kind == WW2TankKind.T34 ? new[] { 0.77f, 0.85f, 0.68f, 0.49f } :
                              new[] { 0.84f, 1.03f, 1.10f, 0.91f, 0.67f };
            float[] radiusZ = Kind == WW2TankKind.PanzerIV ? new[] { 0.71f, 0.77f, 0.66f, 0.60f } :
                              Kind == WW2TankKind.Sherman ? new[] { 0.78f, 0.90f, 0.71f, 0.53f } :
                              Kind == WW2TankKind.T34 ? new[] { 0.76f, 0.83f, 0.70f, 0.53f } :
                              new[] { 1.04f, 1.16f, 1.19f, 1.01f, 0.82f };
            if (!(Kind == WW2TankKind.PanzerIV || Kind == WW2TankKind.Sherman || Kind == WW2TankKind.T34))
            {
                // Kinds that reach here get five ring heights, matching their five radius entries.
                y = new[] { 0.035f, 0.24f, 0.51f, 0.70f, .75f };
            }
            // One vertex per segment per ring plus two cap centres: with 5 rings of 14 that is 72
            // vertices, the last two being bottom and top centres.
            Vector3[] rings = new Vector3[y.Length * firstBurst + 2];
            for (int r = 0; r < y.Length; r++)
            {
                for (int i = 0; i < firstBurst; i++)
                {
                    // Angle 0 gives sin 0 and cos 1, so segment 0 lies on +Z at the front; angles
                    // then step by 2π/14, about 25.7°.
                    float angle = i * Mathf.PI * 2f / firstBurst;
                    float c = Mathf.Cos(angle);
                    // For IS2 the front half (cos ≥ 0) is narrowed by 0.88 and the rear half
                    // widened by 1.13, and the whole ring shifts back 0.15; ring 1's X radius of
                    // 1.03 becomes about 0.906 in front and 1.164 behind.
                    float front = Kind == WW2TankKind.IS2 ? (c >= 0 ? 0.88f : 1.13f) : 1f;
                    float rearOffset = Kind == WW2TankKind.IS2 ? -0.15f : 0f;
                    rings[r * firstBurst + i] = new Vector3(Mathf.Sin(angle) * radiusX[r] * front,
                        y[r], Mathf.Cos(angle) * radiusZ[r] + rearOffset);
                }
            }
            // Cap centres use the first and last heights so the bottom and top fans close the
            // shell.
            rings[rings.Length - 2] = new Vector3(0, y[0], 0);
            rings[rings.Length - 1] = new Vector3(0, y[y.Length - 1], 0);

            List<int> tris = new List<int>();
            for (int ring = 0; ring < y.Length - 1; ring++)
                for (int i = 0; i < firstBurst; i++)
                {
                    // Wraps the last segment back to 0, so segment 13 joins segment 0 and the side
                    // wall has no seam gap.
                    int next = (i + 1) % firstBurst;
                    // Joins segment i of this ring to the same and next segment of the ring above;
                    // 4 ring gaps × 14 segments give 56 quads.
                    Quad(tris, ring * firstBurst + i, ring * firstBurst + next,
                        (ring + 1) * firstBurst + next, (ring + 1) * firstBurst + i);
                }
            for (int i = 0; i < firstBurst; i++)
            {
                // The bottom fan lists (i+1, i) and the top fan lists (i, i+1), so the two caps
                // are wound in opposite directions.
                Triangle(tris, rings.Length - 2, (i + 1) % firstBurst, i);
                Triangle(tris, rings.Length - 1, (y.Length - 1) * firstBurst + i,
                    (y.Length - 1) * firstBurst + (i + 1) % firstBurst);
            }
            CreateMeshObject("ShapedTurretArmor", turret, rings, tris.ToArray(), basePaint);

            // IS2 moves the mantlet lower (0.30) and further forward (1.02) than the default 0.36
            // and 0.80; the gun parts and muzzle marker all follow these two values.
            float mantletY = Kind == WW2TankKind.IS2 ? 0.30f : 0.36f;
            float mantletZ = Kind == WW2TankKind.IS2 ? 1.02f : 0.80f;
            // Kinds that reach here get 1.86 for Sherman76 and Firefly and 2.92 otherwise.
            float barrelLength = Kind == WW2TankKind.PanzerIV ? 2.03f :
                                 (Kind == WW2TankKind.Sherman || Kind == WW2TankKind.Sherman76 || Kind == WW2TankKind.Firefly) ? 1.86f :
                                 Kind == WW2TankKind.T34 ? 2.18f : 2.92f;
            float gunRadius = Kind == WW2TankKind.IS2 ? 0.132f : 0.105f;
            if (Kind == WW2TankKind.IS2)
            {
                // The sphere mantlet is pulled back 0.2 from mantletZ so its front surface sits
                // around the gun collar.
                Primitive("IS2CurvedGunMantlet", PrimitiveType.Sphere, turret, new Vector3(0, mantletY, mantletZ - .2f),
                    Quaternion.identity, new Vector3(0.76f, 0.42f, 0.36f), darkPaint);
                Cylinder("IS2GunCollar", turret, new Vector3(0, mantletY, mantletZ + 0.06f), 0.23f, 0.26f, metal, true);
                Primitive("IS2LoaderHatch", PrimitiveType.Cylinder, turret, new Vector3(-0.48f, 0.77f, -0.03f),
                    Quaternion.identity, new Vector3(.2f, 0.024f, .2f), darkPaint);
                SolidBox("IS2TurretRearVent", turret, new Vector3(0, 0.59f, -1.12f), new Vector3(0.50f, 0.13f, 0.13f), darkPaint);
            }
            else
            {
                SolidBox("GunMantlet", turret, new Vector3(0, mantletY, mantletZ - 0.14f),
                    new Vector3(0.66f, 0.49f, 0.37f), darkPaint);
            }
            // Part radii are scaled from gunRadius, so the sleeve is 1.34× and the muzzle ring
            // 1.35× the barrel size for either gun radius.
            Cylinder("RecoilSleeve", turret, new Vector3(0, mantletY, mantletZ + 0.22f), gunRadius * 1.34f, 0.61f, darkPaint, true);
            // Centring at 0.53 of the length starts the barrel 0.03·L ahead of the mantlet; for
            // IS2, L = 2.92 and mantletZ = 1.02 give a span of about 1.11 to 4.03.
            Cylinder("Barrel", turret, new Vector3(0, mantletY, mantletZ + barrelLength * 0.53f), gunRadius, barrelLength, metal, true);
            Cylinder("MuzzleRing", turret, new Vector3(0, mantletY, mantletZ + barrelLength + 0.07f), gunRadius * 1.35f, 0.18f, darkPaint, true);
            // Thin black disc at mantletZ + L + 0.168, just inside the front of the muzzle ring
            // (which reaches L + 0.16), giving the bore a dark face.
            Cylinder("MuzzleDarkHole", turret, new Vector3(0, mantletY, mantletZ + barrelLength + 0.168f), gunRadius * 0.82f, 0.014f, black, true);

            float cupolaX = Kind == WW2TankKind.PanzerIV ? 0f : 0.43f;
            // Tied to the last ring height, so changing y moves the cupola and periscope too; with
            // the top height 0.75 this is 0.81.
            float roofY = y[y.Length - 1] + 0.06f;
            if (Kind == WW2TankKind.IS2)
            {
                Primitive("IS2CommanderCupola", PrimitiveType.Cylinder, turret, new Vector3(cupolaX, roofY, -0.25f),
                    Quaternion.identity, new Vector3(0.235f, 0.075f, 0.235f), darkPaint);
                Primitive("IS2CupolaRoof", PrimitiveType.Cylinder, turret, new Vector3(cupolaX, roofY + 0.095f, -0.25f),
                    Quaternion.identity, new Vector3(0.225f, 0.026f, 0.225f), lightPaint);
            }
            else
            {
                Cylinder("CommanderCupola", turret, new Vector3(cupolaX, roofY, -0.25f), 0.235f, 0.16f, darkPaint, false);
                Cylinder("CupolaRoof", turret, new Vector3(cupolaX, roofY + 0.13f, -0.25f), 0.235f, 0.045f, lightPaint, false);
            }
            SolidBox("TurretPeriscope", turret, new Vector3(-0.32f, roofY + 0.08f, 0.17f),
                new Vector3(.1f, 0.17f, 0.14f), metal);

            GameObject muzzle = new GameObject("VisualMuzzlePoint");
            muzzle.transform.SetParent(turret, false);
            // Marker at L + 0.17 past the mantlet, in front of the dark bore disc; for IS2 that is
            // z 4.11.
            muzzle.transform.localPosition = new Vector3(0, mantletY, mantletZ + barrelLength + 0.17f);
        }

        /// <summary>
        /// Unity's cube is one unit on each side, so scale gives the box's full size; a null
        /// rotation means no rotation.
        /// </summary>
        private GameObject SolidBox(string name, Transform parent, Vector3 position, Vector3 scale,
            Material material, Quaternion? rotation = null)
        {
            return Primitive(name, PrimitiveType.Cube, parent, position, rotation ?? Quaternion.identity,
                scale, material);
        }

        /// <summary>
        /// Unity's cylinder is two units tall and one unit across, so length × 0.5 as Y scale gives
        /// the full length, and the value passed as radius becomes the rendered diameter.
        /// </summary>
        private GameObject Cylinder(string name, Transform parent, Vector3 position, float radius,
            float length, Material material, bool alongZ = false)
        {
            return Primitive(name, PrimitiveType.Cylinder, parent, position,
                alongZ ? Quaternion.Euler(90, 0, 0) : Quaternion.Euler(0, 0, 90),
                new Vector3(radius, length * 0.5f, radius), material);
        }

        /// <summary>
        /// Every visual part is built here, so every part shares the passed material through
        /// sharedMaterial rather than getting its own instance.
        /// </summary>
        private GameObject Primitive(string name, PrimitiveType type, Transform parent, Vector3 position,
            Quaternion rotation, Vector3 scale, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            Collider collider = go.GetComponent<Collider>();
            // Destroy only takes effect later in the frame, so the collider is disabled first to
            // keep it out of physics queries in the meantime.
            if (collider != null) { collider.enabled = false; Destroy(collider); }
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Searches inactive children too; particle renderers stay visible, and the component's own
        /// transform is searched when sourceRoot is null.
        /// </summary>
        private void HideStockMeshes()
        {
            foreach (var renderer in (sourceRoot != null ? sourceRoot : transform).GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && !(renderer is ParticleSystemRenderer)) renderer.enabled = false;
            }
        }

        /// <summary>
        /// Returns the height of the accepted hit nearest the current ground, or fallback when none
        /// passes the filters.
        /// </summary>
        private float SampleTerrain(Vector3 worldPosition, float fallback)
        {
            // Before smoothing has started, the query point's own height serves as the current
            // ground.
            float currentGround = heightInitialized ? smoothedGroundY : worldPosition.y;
            // The ray starts 9 above the current ground and runs 24 down, covering 9 above to 15
            // below it; layer 2 (Unity's Ignore Raycast layer) and triggers are skipped, and
            // groundHits caps how many hits are seen.
            int count = Physics.RaycastNonAlloc(new Vector3(worldPosition.x, currentGround + 9f, worldPosition.z),
                Vector3.down, groundHits, 24f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // Terrain is the nearest valid ground impact, not the highest roof or ridge.
            float nearest = Mathf.Infinity;
            float fallbackGround = fallback;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                // A normal.y below 0.47 means a slope steeper than about 62°, which is rejected as
                // wall rather than ground.
                if (hit.collider == null || hit.normal.y < 0.47f) continue;
                Transform candidate = hit.collider.transform;
                // Hits on the unit's own stock hierarchy or on this visual model are skipped so
                // the tank never stands on itself.
                if (sourceRoot != null && candidate.IsChildOf(sourceRoot)) continue;
                if (model != null && candidate.IsChildOf(model.transform)) continue;
                // In this mode, any collider under a Unit and any sphere collider named "Sphere"
                // on layer 18 are also skipped.
                if (sharedTestModel380)
                {
                    if (hit.collider.GetComponentInParent<Unit>() != null) continue;
                    if (hit.collider is SphereCollider && hit.collider.name == "Sphere" &&
                        hit.collider.gameObject.layer == 18) continue;
                }
                Rigidbody body = hit.collider.attachedRigidbody;
                // Moving, non-kinematic bodies are skipped; static and kinematic colliders still
                // count as ground.
                if (body != null && !body.isKinematic) continue;

                float distance = Mathf.Abs(hit.point.y - currentGround);
                // Hits more than 3 (in the sharedTestModel380 mode) or 7 away are skipped; with
                // ground at 10 and hits at 12.5 and 9.8, distances 2.5 and 0.2 make 9.8 the
                // result.
                if (distance > (sharedTestModel380 ? 3f : 7f) || distance >= nearest) continue;
                nearest = distance;
                fallbackGround = hit.point.y;
            }
            return fallbackGround;
        }

        /// <summary>
        /// Maps any angle into (-180, 180], so 350 becomes -10 and 190 becomes -170.
        /// </summary>
        private static float SignedAngle(float degrees)
        {
            return Mathf.DeltaAngle(0, degrees);
        }

        /// <summary>
        /// Readings above 85° in magnitude are treated as level; terrain wins only when its
        /// magnitude exceeds the native one by more than 2°: native 3 and terrain 6 give 6, while
        /// native 4 and terrain 5.5 keep 4, and the result is then clamped to ±maxTilt.
        /// </summary>
        private static float ChooseTilt(float nativeTilt, float terrainTilt, float maxTilt)
        {
            if (Mathf.Abs(nativeTilt) > 85f) nativeTilt = 0f;
            float chosen = Mathf.Abs(terrainTilt) > Mathf.Abs(nativeTilt) + 2f ? terrainTilt : nativeTilt;
            return Mathf.Clamp(chosen, -maxTilt, maxTilt);
        }
    }
}
