/*
 * Builds a tank's running gear and hull dressing from primitive boxes, cylinders and one generated
 * track mesh, choosing sizes and positions by the tank kind in Kind. CreateTracks makes one track
 * object per side, has MakeTrackLoop build the rubber loop mesh under it, and places road wheels,
 * drive wheels and grouser bars with Wheel and the box and cylinder helpers. CreateDetails adds
 * parts shared by several kinds plus one kind-specific block, while CreateKV1HullDetails and
 * CreateBT7HullDetails place their parts at fixed coordinates. All methods read the shared model,
 * hullWidth, hullLength and material fields, so model must exist before any of them runs.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaTec
{
    // ════════════════════════════════════════════════════════════════════════════
    // REALISTIC PROCEDURAL TANK VISUALS
    // ════════════════════════════════════════════════════════════════════════════

    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// Runs its whole body once per side. Everything except the loop mesh is parented straight
        /// to model, so wheel and bar x values are computed in model space rather than relative to
        /// the track object.
        /// </summary>
        void CreateTracks()
        {
            // Road wheels per side for the non-Sherman branch. Any kind not named here, such as
            // T34 or T34L11, gets 5. The smallest count is 4, so the spacing divisor (wheels - 1)
            // is at least 3.
            int wheels = Kind == WW2TankKind.IS2 ? 7 : Kind == WW2TankKind.KV1 ? 6 : Kind == WW2TankKind.BT7 ? 4 : Kind == WW2TankKind.PanzerIII ? 8 : 5;

            // trackX is the lateral centre of each track and length is half the straight run. For
            // hullWidth 3 and hullLength 6 on a non-Panzer kind: trackX = 1.59 and length = 2.22.
            float trackX = Kind == WW2TankKind.PanzerIII ? hullWidth * 0.535f : hullWidth * 0.53f;
            float length = Kind == WW2TankKind.PanzerIII ? hullLength * 0.39f : hullLength * 0.37f;

            // wheelY is the height of the wheel axles and of the loop centre. railTop becomes the
            // loop's outer radius, so with 0.48 and 0.39 the track runs from 0.09 to 0.87 in
            // height.
            float wheelY = Kind == WW2TankKind.PanzerIII ? 0.46f : 0.48f;
            float railTop = Kind == WW2TankKind.PanzerIII ? 0.34f : 0.39f;

            // side takes only -1 and +1. Multiplying offsets by it mirrors every part, and it also
            // appears in part names as "-1" or "1".
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * trackX;

                GameObject t = new GameObject(side < 0 ? "LeftTrack" : "RightTrack");

                // Passing false keeps localPosition relative to model rather than preserving a
                // world position. The track object is shifted to x, so the loop mesh can be built
                // symmetric about its own origin.
                t.transform.SetParent(model.transform, false);
                t.transform.localPosition = new Vector3(x, 0f, 0f);

                // Passes wheelY as the centre height, length as the half straight run, railTop as
                // the outer radius and 0.13 as the band thickness.
                MakeTrackLoop(
                    t.transform,
                    wheelY,
                    length,
                    railTop,
                    0.13f
                );

                if (Kind == WW2TankKind.Sherman)
                {
                    // Sherman VVSS: three bogies, each with a frame, a spring
                    // housing and a pair of small road wheels.
                    for (int bogie = 0; bogie < 3; bogie++)
                    {
                        // Places the three bogies at -0.88, 0 and +0.88 times length. With length
                        // 2.22 they sit near -1.95, 0 and 1.95, inside the drive wheels at ±2.22.
                        float z = (bogie - 1) * length * 0.88f;

                        SolidBox("ShermanVVSSFrame"
                            + side + "_" + bogie,
                            model.transform,
                            new Vector3(x + side * 0.13f, 0.71f, z),
                            new Vector3(0.22f, 0.19f, 0.65f),
                            darkPaint);

                        SolidBox("ShermanVVSSSpring"
                            + side + "_" + bogie,
                            model.transform,
                            new Vector3(x + side * 0.19f, 0.89f, z),
                            new Vector3(0.13f, 0.14f, 0.22f),
                            wheelMetal);

                        // ring is -1 or +1, so each bogie gets two wheels 0.205 ahead of and
                        // behind its centre, 0.41 apart.
                        for (int ring = -1; ring <= 1; ring += 2)
                        {
                            Wheel(
                                "ShermanBogieWheel"
                                + side + "_"
                                + bogie + "_"
                                + ring,
                                model.transform,
                                new Vector3(
                                    x + side * 0.21f,
                                    0.43f,
                                    z + ring * 0.205f),
                                0.225f,
                                wheelMetal);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < wheels; i++)
                    {
                        // Spreads the wheels evenly from -length to +length, with the first and
                        // last at the ends. With 5 wheels and length 2.22 the step is 4.44 / 4 =
                        // 1.11, giving -2.22, -1.11, 0, 1.11, 2.22.
                        float z = -length + i * (length * 2f) / (wheels - 1);

                        // Wheel radius by kind. T34L11 is not listed, so it falls to the final
                        // 0.29 even though it shares the T34 disc centres below.
                        float radius = Kind == WW2TankKind.IS2 ? 0.345f
                            : Kind == WW2TankKind.KV1 ? 0.285f
                            : Kind == WW2TankKind.BT7 ? 0.38f
                            : Kind == WW2TankKind.PanzerIII ? 0.235f
                            : Kind == WW2TankKind.T34 ? 0.365f
                            : 0.29f;

                        // Pushes the wheels outward from the track centre by 0.17, or 0.145 on the
                        // Panzer III. The sign of side keeps the offset outward on both sides.
                        float wheelX = x + side * (Kind == WW2TankKind.PanzerIII ? 0.145f : 0.17f);

                        Wheel(
                            "RoadWheel_" + side + "_" + i,
                            model.transform,
                            new Vector3(wheelX, wheelY, z),
                            radius,
                            wheelMetal);

                        if (Kind == WW2TankKind.T34 || Kind == WW2TankKind.T34L11)
                        {
                            // T-34: a darker disc centre over each road wheel.
                            Cylinder(
                                "T34DiskCenter" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.068f, wheelY, z),
                                0.17f,
                                0.035f,
                                darkPaint,
                                false);
                        }

                        if (Kind == WW2TankKind.KV1)
                        {
                            // KV-1 wheels are cast steel disks with large dished
                            // faces and bolted outer rim rings, not the T-34's
                            // lightweight rubber wheel with a small central disc.
                            Cylinder(
                                "KV1SteelWheelDisk" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.064f, wheelY, z),
                                0.238f,
                                0.042f,
                                basePaint,
                                false);

                            // Each KV-1 layer sits further out (0.064, 0.091 and 0.113 past
                            // wheelX) with a smaller radius, so the dish, rim and hub stack
                            // outward without hiding one another.
                            Cylinder(
                                "KV1WheelRim" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.091f, wheelY, z),
                                0.172f,
                                0.037f,
                                darkPaint,
                                false);

                            Cylinder(
                                "KV1SteelHub" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.113f, wheelY, z),
                                0.090f,
                                0.05f,
                                wheelMetal,
                                false);
                        }

                        if (Kind == WW2TankKind.BT7)
                        {
                            // BT-7 external wheels are dished stamped-steel discs:
                            // an outer pressed face, a flat annular ring and a bright
                            // hub.
                            Cylinder(
                                "BT7PressedWheelFace" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.059f, wheelY, z),
                                0.285f,
                                0.032f,
                                basePaint,
                                false);

                            // Same outward stacking as the KV-1, at 0.059, 0.082 and 0.104 past
                            // wheelX with radii 0.285, 0.197 and 0.107.
                            Cylinder(
                                "BT7InnerWheelRing" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.082f, wheelY, z),
                                0.197f,
                                0.035f,
                                darkPaint,
                                false);

                            Cylinder(
                                "BT7WheelCap" + side + "_" + i,
                                model.transform,
                                new Vector3(wheelX + side * 0.104f, wheelY, z),
                                0.107f,
                                0.045f,
                                lightPaint,
                                false);
                        }
                    }
                }

                // Drive wheels sit at z = ±length, the same z as the first and last road wheels in
                // the even-spacing branch. They are centred at the ends of the loop's straight
                // run, where its rounded ends begin.
                float driveRadius = Kind == WW2TankKind.PanzerIII ? 0.31f : 0.34f;
                float driveX = x + side * (Kind == WW2TankKind.PanzerIII ? 0.14f : 0.15f);

                Wheel(
                    "FrontDriveWheel" + side,
                    model.transform,
                    new Vector3(driveX, wheelY, length),
                    driveRadius,
                    darkPaint);

                Wheel(
                    "RearDriveWheel" + side,
                    model.transform,
                    new Vector3(driveX, wheelY, -length),
                    driveRadius,
                    darkPaint);

                // Grouser bars along the top run of the track.
                for (int i = 0; i < 15; i++)
                {
                    // Fifteen bars from -length to +length inclusive, so the step is 2·length/14.
                    // With length 2.22 that is about 0.317.
                    float z = -length + i * (length * 2f) / 14f;

                    // The loop's top surface is at wheelY + railTop (its outer radius), so the
                    // bars sit 0.015 above it. Their 0.034 height makes them overlap the rubber
                    // rather than float above it.
                    SolidBox(
                        "TrackGroove" + side + "_" + i,
                        model.transform,
                        new Vector3(x, wheelY + railTop + 0.015f, z),
                        new Vector3(Kind == WW2TankKind.PanzerIII ? 0.22f : 0.30f, 0.034f, 0.047f),
                        wheelMetal);
                }
            }
        }

        /// <summary>
        /// Generates a closed band shaped like a stadium in the y–z plane: two half circles of
        /// radius outer, centred at z = ±straight, joined by flat runs. The band is 0.36 wide in x
        /// and thickness deep. The mesh is created under root, so its coordinates are local to the
        /// track object.
        /// </summary>
        void MakeTrackLoop(
            Transform root,
            float cy,
            float straight,
            float outer,
            float thickness)
        {
            // 36 samples give 10° per step around the loop. Four vertex rings are stored back to
            // back: outer left, outer right, inner left, inner right, at offsets 0, steps, 2·steps
            // and 3·steps.
            int steps = 36;

            Vector3[] v = new Vector3[steps * 4];

            for (int z = 0; z < steps; z++)
            {
                // a runs from 0 up to, but not including, 2π. The last sample is therefore one
                // step short of the first, and the wrap in the triangle loop closes the gap.
                float a = z * Mathf.PI * 2f / steps;

                // Capsule-like centreline: straight run plus round front/rear.
                float sign = Mathf.Cos(a) >= 0f ? straight : -straight;

                float cx = Mathf.Cos(a);
                float cyy = Mathf.Sin(a);

                // The cosine picks which end centre a sample belongs to: samples facing forward
                // use +straight and those facing back use -straight. The quad that bridges the
                // change of sign forms the straight top and bottom runs.
                float oz = sign + cx * outer;
                float oyy = cy + cyy * outer;

                // The inner ring uses the same angles with a radius smaller by thickness. With
                // outer 0.39 and thickness 0.13 the inner radius is 0.26.
                float iz = sign + cx * (outer - thickness);
                float iyy = cy + cyy * (outer - thickness);

                // x is fixed at ±0.18 for every sample, so the band width does not depend on the
                // arguments.
                v[z] = new Vector3(-0.18f, oyy, oz);
                v[steps + z] = new Vector3(0.18f, oyy, oz);
                v[2 * steps + z] = new Vector3(-0.18f, iyy, iz);
                v[3 * steps + z] = new Vector3(0.18f, iyy, iz);
            }

            List<int> tri = new List<int>();

            for (int z = 0; z < steps; z++)
            {
                // n wraps to 0 after the last sample, which closes the loop. Without the modulo
                // the last quads would index the next ring's first vertex.
                int n = (z + 1) % steps;

                // Outer running surface between the left and right outer rings.
                Quad(tri, z, steps + z, steps + n, n);
                // Inner surface. Its corners run in the opposite order from the outer surface so
                // it faces the other way.
                Quad(tri, 2 * steps + z, 2 * steps + n, 3 * steps + n, 3 * steps + z);

                // Left side wall joining the outer and inner left rings.
                Quad(tri, z, n, 2 * steps + n, 2 * steps + z);
                // Right side wall, with the corner order mirrored from the left wall.
                Quad(tri, steps + z, 3 * steps + z, 3 * steps + n, steps + n);
            }

            // One mesh object per call, so each track side is a single mesh with the trackRubber
            // material.
            CreateMeshObject(
                "ContinuousRubberTrack",
                root,
                v,
                tri.ToArray(),
                trackRubber);
        }

        /// <summary>
        /// Draws a wheel as a 0.075-thick disc plus a smaller, thicker hub in lightPaint. The hub
        /// radius is 0.31 of the wheel's: a 0.345 wheel gets a hub of about 0.107.
        /// </summary>
        void Wheel(
            string name,
            Transform root,
            Vector3 pos,
            float radius,
            Material material)
        {
            Cylinder(name, root, pos, radius, 0.075f, material, false);

            // The hub is pushed 0.065 outward, with the direction taken from the sign of pos.x.
            // The caller's pos is in model space, so a positive x is the right side. A wheel at
            // exactly x = 0 gets the left offset.
            Cylinder(
                name + "Hub",
                root,
                pos + new Vector3(pos.x > 0 ? 0.065f : -0.065f, 0f, 0f),
                radius * 0.31f,
                0.085f,
                lightPaint,
                false);
        }

        /// <summary>
        /// Adds the lamps, tail lights and tow hooks of every kind, then a block of parts that
        /// depends on Kind, then two exhaust pipes. roof is used only for parts that sit on the top
        /// deck; other heights are absolute.
        /// </summary>
        void CreateDetails(float roof)
        {
            // Headlamps are modelled but do not create actual light sources.
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * (hullWidth * 0.39f);

                Cylinder(
                    "Headlamp" + side,
                    model.transform,
                    new Vector3(x, roof - 0.27f, hullLength * 0.47f),
                    0.105f,
                    0.13f,
                    metal,
                    true);

                // Unlike the headlamps, tail lights use a fixed 1.10 height instead of a height
                // relative to roof.
                SolidBox(
                    "TailLight" + side,
                    model.transform,
                    new Vector3(x, 1.10f, -hullLength * 0.47f),
                    new Vector3(0.14f, 0.13f, 0.06f),
                    darkPaint);

                SolidBox(
                    "TowHook" + side,
                    model.transform,
                    new Vector3(side * 0.44f, 0.51f, hullLength * 0.50f),
                    new Vector3(0.15f, 0.18f, 0.17f),
                    metal);
            }

            if (Kind == WW2TankKind.PanzerIII)
            {
                // Panzer III side skirts follow the bogies.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Five panels centred at z = (i - 2)·0.69, from -1.38 to 1.38. Each is 0.58
                    // long, leaving 0.11 gaps between neighbours.
                    for (int i = 0; i < 5; i++)
                    {
                        SolidBox(
                            "PanzerSkirtPanel" + side + "_" + i,
                            model.transform,
                            new Vector3(side * (hullWidth * 0.57f), 1.00f, (i - 2f) * 0.69f),
                            new Vector3(0.032f, 0.44f, 0.58f),
                            basePaint);
                    }
                }

                for (int side = -1; side <= 1; side += 2)
                {
                    // The rail runs nearly the whole hull length, 1.02 shorter, just inside the
                    // skirt panels (0.52 against 0.57 of hullWidth).
                    SolidBox(
                        "PanzerSkirtRail" + side,
                        model.transform,
                        new Vector3(side * (hullWidth * 0.52f), 1.26f, -0.02f),
                        new Vector3(0.03f, 0.03f, hullLength - 1.02f),
                        darkPaint);
                }

                SolidBox(
                    "PanzerFrontDriverBox",
                    model.transform,
                    new Vector3(-0.33f, roof + 0.07f, hullLength * 0.22f),
                    new Vector3(0.46f, 0.18f, 0.43f),
                    lightPaint);

                SolidBox(
                    "PanzerFrontMGBox",
                    model.transform,
                    new Vector3(0.32f, roof + 0.04f, hullLength * .2f),
                    new Vector3(0.34f, 0.14f, 0.31f),
                    lightPaint);

                // Tilted 23° about the x axis. Each kind's glacis uses its own angle and sign, and
                // the sign sets which way the plate leans.
                SolidBox(
                    "PanzerFrontGlacis",
                    model.transform,
                    new Vector3(0f, 1.11f, hullLength * 0.39f),
                    new Vector3(hullWidth - 0.66f, .1f, 0.58f),
                    lightPaint,
                    Quaternion.Euler(23, 0, 0));

                SolidBox(
                    "PanzerRearDeckBox",
                    model.transform,
                    new Vector3(0f, roof + 0.08f, -hullLength * 0.26f),
                    new Vector3(hullWidth - 0.96f, 0.12f, 0.66f),
                    darkPaint);
            }
            else if (Kind == WW2TankKind.Sherman)
            {
                // A sphere primitive scaled unevenly becomes a flattened ellipsoid for the rounded
                // cast nose. Its width follows hullWidth minus 0.52.
                Primitive(
                    "ShermanCastTransmissionCover",
                    PrimitiveType.Sphere,
                    model.transform,
                    new Vector3(0f, 0.94f, hullLength * 0.43f),
                    Quaternion.identity,
                    new Vector3(hullWidth - 0.52f, 0.64f, 0.56f),
                    basePaint);

                SolidBox(
                    "ShermanGlacisPlate",
                    model.transform,
                    new Vector3(0f, 1.47f, hullLength * 0.32f),
                    new Vector3(hullWidth - 0.55f, 0.07f, 0.92f),
                    lightPaint,
                    Quaternion.Euler(-33, 0, 0));

                // Fenders run nearly the full hull length (0.2 shorter) at 0.54 of hullWidth on
                // each side.
                for (int side = -1; side <= 1; side += 2)
                {
                    SolidBox(
                        "ShermanFender" + side,
                        model.transform,
                        new Vector3(side * (hullWidth * 0.54f), 1.04f, -0.04f),
                        new Vector3(0.27f, 0.065f, hullLength - .2f),
                        basePaint);

                    SolidBox(
                        "ShermanDriverPeriscope" + side,
                        model.transform,
                        new Vector3(side * 0.44f, roof + 0.06f, hullLength * 0.205f),
                        new Vector3(0.14f, 0.16f, 0.15f),
                        darkPaint);

                    Cylinder(
                        "ShermanFuelCap" + side,
                        model.transform,
                        new Vector3(side * 0.55f, roof + 0.03f, -0.6f),
                        .1f,
                        0.06f,
                        darkPaint,
                        false);
                }

                SolidBox(
                    "ShermanRearEngineDeck",
                    model.transform,
                    new Vector3(0f, roof + 0.06f, -hullLength * 0.34f),
                    new Vector3(hullWidth - 0.83f, 0.08f, 0.62f),
                    basePaint);
            }
            else if (Kind == WW2TankKind.T34 || Kind == WW2TankKind.T34L11)
            {
                SolidBox(
                    "T34LargeSlopedGlacis",
                    model.transform,
                    new Vector3(0f, 1.09f, hullLength * 0.38f),
                    new Vector3(hullWidth - 0.43f, 0.07f, 1.1f),
                    lightPaint,
                    Quaternion.Euler(-48, 0, 0));

                for (int side = -1; side <= 1; side += 2)
                {
                    SolidBox(
                        "T34LongFender" + side,
                        model.transform,
                        new Vector3(side * (hullWidth * 0.51f), 0.99f, 0f),
                        new Vector3(0.22f, 0.055f, hullLength - 0.28f),
                        darkPaint);

                    for (int i = 0; i < 2; i++)
                    {
                        // Two drums per side, at z -0.78 and -0.05, laid along the rear hull
                        // sides.
                        Cylinder(
                            "T34ExternalFuelDrum" + side + "_" + i,
                            model.transform,
                            new Vector3(side * (hullWidth * 0.43f), 1.13f, -0.78f + i * 0.73f),
                            0.16f,
                            0.59f,
                            basePaint,
                            true);
                    }
                }

                SolidBox(
                    "T34RearLouvers",
                    model.transform,
                    new Vector3(0f, roof + 0.045f, -hullLength * 0.36f),
                    new Vector3(hullWidth - 0.77f, 0.08f, 0.5f),
                    darkPaint);

                // x = (i - 1.5)·0.29 gives -0.435, -0.145, 0.145 and 0.435, centring the four
                // slots on the louver plate.
                for (int i = 0; i < 4; i++)
                {
                    SolidBox(
                        "T34VentSlot" + i,
                        model.transform,
                        new Vector3((i - 1.5f) * 0.29f, roof + .1f, -hullLength * 0.36f),
                        new Vector3(0.065f, 0.025f, 0.37f),
                        black);
                }
            }
            else
            {
                // This branch runs for any kind not matched above, not only the IS-2.
                SolidBox(
                    "IS2SlopedGlacis",
                    model.transform,
                    new Vector3(0f, 1.12f, hullLength * 0.405f),
                    new Vector3(hullWidth - 0.52f, 0.095f, 0.94f),
                    lightPaint,
                    Quaternion.Euler(31, 0, 0));

                SolidBox(
                    "IS2UpperFrontSeam",
                    model.transform,
                    new Vector3(0f, roof - 0.11f, hullLength * 0.315f),
                    new Vector3(hullWidth - 0.7f, 0.045f, 0.08f),
                    darkPaint);

                for (int side = -1; side <= 1; side += 2)
                {
                    SolidBox(
                        "IS2LongFender" + side,
                        model.transform,
                        new Vector3(side * (hullWidth * 0.53f), 1f, -0.04f),
                        new Vector3(0.39f, 0.065f, hullLength - 0.4f),
                        darkPaint);

                    SolidBox(
                        "IS2SideStowage" + side,
                        model.transform,
                        new Vector3(side * (hullWidth * 0.43f), roof - 0.11f, -1.04f),
                        new Vector3(0.24f, .2f, 0.61f),
                        basePaint);

                    SolidBox(
                        "IS2ForwardTowMount" + side,
                        model.transform,
                        new Vector3(side * 0.53f, 0.61f, hullLength * 0.48f),
                        new Vector3(0.18f, .2f, 0.18f),
                        metal);
                }
            }

            // Added after the kind-specific block, so every kind that reaches CreateDetails gets
            // these two pipes at the rear.
            for (int side = -1; side <= 1; side += 2)
            {
                Cylinder(
                    "ExhaustPipe" + side,
                    model.transform,
                    new Vector3(side * 0.56f, 1.01f, -hullLength * 0.47f),
                    0.12f,
                    0.46f,
                    exhaust,
                    true);
            }
        }

        /// <summary>
        /// Places the KV-1 hull parts at fixed coordinates instead of fractions of hullWidth and
        /// hullLength. They only line up for one particular hull size, and only the deck parts
        /// follow roof.
        /// </summary>
        void CreateKV1HullDetails(float roof)
        {
            SolidBox(
                "KV1SlopedUpperGlacis",
                model.transform,
                new Vector3(0f, 1.17f, 2.18f),
                new Vector3(2.28f, 0.09f, 0.93f),
                lightPaint,
                Quaternion.Euler(-27, 0, 0));

            SolidBox(
                "KV1NoseArmorSeam",
                model.transform,
                new Vector3(0f, 0.87f, 2.69f),
                new Vector3(2.34f, 0.075f, 0.07f),
                darkPaint);

            SolidBox(
                "KV1DriverVisionBlock",
                model.transform,
                new Vector3(-0.43f, 1.565f, 1.42f),
                new Vector3(0.49f, 0.18f, 0.19f),
                basePaint);

            // The block's front face is at 1.42 + 0.095 = 1.515. The slit is centred at 1.525 with
            // depth 0.035, so it spans 1.5075 to 1.5425 and shows just proud of the block.
            SolidBox(
                "KV1DriverVisionSlit",
                model.transform,
                new Vector3(-0.43f, 1.588f, 1.525f),
                new Vector3(0.27f, 0.055f, 0.035f),
                black);

            SolidBox(
                "KV1BowMGHousing",
                model.transform,
                new Vector3(0.62f, 1.37f, 1.87f),
                new Vector3(0.3f, 0.26f, 0.27f),
                darkPaint);

            // The housing's front face is at 1.87 + 0.135 = 2.005. The barrel is centred at 2.105
            // on the same x and y, so it sticks out forward from the housing.
            Cylinder(
                "KV1BowMGBarrel",
                model.transform,
                new Vector3(0.62f, 1.37f, 2.105f),
                0.06f,
                0.34f,
                metal,
                true);

            for (int side = -1; side <= 1; side += 2)
            {
                SolidBox(
                    "KV1TrackFender" + side,
                    model.transform,
                    new Vector3(side * 1.42f, 1.145f, -0.04f),
                    new Vector3(0.36f, 0.095f, 5.42f),
                    basePaint);

                // The fender spans 1.42 ± 0.18, from 1.24 to 1.60. The edge strip at 1.6 therefore
                // runs along the fender's outer border.
                SolidBox(
                    "KV1FenderEdge" + side,
                    model.transform,
                    new Vector3(side * 1.6f, 1.203f, -0.04f),
                    new Vector3(0.042f, .1f, 5.28f),
                    darkPaint);

                // Brackets at z -1.42, -0.10 and 1.22, spaced 1.32 apart under each fender.
                for (int i = 0; i < 3; i++)
                {
                    SolidBox(
                        "KV1FenderBracket" + side + "_" + i,
                        model.transform,
                        new Vector3(side * 1.36f, 1.05f, -1.42f + i * 1.32f),
                        new Vector3(0.12f, 0.23f, 0.075f),
                        darkPaint);
                }

                SolidBox(
                    "KV1StorageBin" + side,
                    model.transform,
                    new Vector3(side * 1.17f, 1.37f, -1.74f),
                    new Vector3(0.43f, 0.29f, 0.65f),
                    basePaint);

                // The bin's top is at 1.37 + 0.145 = 1.515. The lid, centred at 1.535 and 0.055
                // thick, covers 1.5075 to 1.5625 and is slightly wider and longer than the bin, so
                // it reads as an overhanging lid.
                SolidBox(
                    "KV1StorageBinLid" + side,
                    model.transform,
                    new Vector3(side * 1.17f, 1.535f, -1.74f),
                    new Vector3(0.46f, 0.055f, 0.69f),
                    darkPaint);

                Cylinder(
                    "KV1FrontHeadlamp" + side,
                    model.transform,
                    new Vector3(side * 1.02f, 1.34f, 2.35f),
                    0.12f,
                    0.13f,
                    metal,
                    true);

                Cylinder(
                    "KV1RearExhaust" + side,
                    model.transform,
                    new Vector3(side * 0.92f, 1.57f, -2.26f),
                    0.13f,
                    0.42f,
                    exhaust,
                    true);

                SolidBox(
                    "KV1RearTowLug" + side,
                    model.transform,
                    new Vector3(side * 0.74f, 0.69f, -2.77f),
                    new Vector3(0.17f, 0.19f, 0.18f),
                    wheelMetal);
            }

            SolidBox(
                "KV1EngineDeckPlate",
                model.transform,
                new Vector3(0f, roof + 0.062f, -1.51f),
                new Vector3(1.85f, 0.09f, 1.48f),
                basePaint);

            // x = (i - 3.5)·0.206 gives eight slots from -0.721 to 0.721, symmetric about the
            // centreline and within the 1.85-wide deck plate.
            for (int i = 0; i < 8; i++)
            {
                SolidBox(
                    "KV1RearLouver" + i,
                    model.transform,
                    new Vector3((i - 3.5f) * 0.206f, roof + 0.127f, -1.49f),
                    new Vector3(0.076f, 0.028f, 1.15f),
                    black);
            }

            SolidBox(
                "KV1RearAccessHatch",
                model.transform,
                new Vector3(0f, roof + 0.13f, -2.21f),
                new Vector3(.75f, 0.065f, 0.34f),
                darkPaint);
        }

        /// <summary>
        /// Places the BT-7 hull parts at fixed coordinates, like the KV-1 method. roof only offsets
        /// the parts that sit on the top deck.
        /// </summary>
        void CreateBT7HullDetails(float roof)
        {
            SolidBox(
                "BT7SlopedNosePlate",
                model.transform,
                new Vector3(0f, 1.045f, 1.715f),
                new Vector3(1.47f, 0.075f, 0.9f),
                lightPaint,
                Quaternion.Euler(31, 0, 0));

            SolidBox(
                "BT7NoseWeldSeam",
                model.transform,
                new Vector3(0f, 0.82f, 2.135f),
                new Vector3(1.53f, 0.045f, 0.07f),
                darkPaint);

            SolidBox(
                "BT7DriverRoofPanel",
                model.transform,
                new Vector3(-0.33f, roof + 0.072f, 0.955f),
                new Vector3(0.5f, 0.068f, 0.58f),
                basePaint);

            // The panel's top is at roof + 0.072 + 0.034 = roof + 0.106. The rim covers roof +
            // 0.104 to roof + 0.134, so it rests on the panel with a slight overlap.
            SolidBox(
                "BT7DriverHatchRim",
                model.transform,
                new Vector3(-0.33f, roof + 0.119f, 0.955f),
                new Vector3(0.4f, 0.03f, 0.46f),
                darkPaint);

            SolidBox(
                "BT7DriverPeriscope",
                model.transform,
                new Vector3(-0.37f, roof + 0.195f, 1.105f),
                new Vector3(0.14f, 0.15f, 0.14f),
                metal);

            SolidBox(
                "BT7BowMGSight",
                model.transform,
                new Vector3(0.49f, roof + 0.075f, 1.24f),
                new Vector3(0.17f, 0.11f, 0.12f),
                darkPaint);

            for (int side = -1; side <= 1; side += 2)
            {
                // x is the fender centre on each side, and the other side parts use their own
                // fixed offsets multiplied by side.
                float x = side * 1.125f;

                SolidBox(
                    "BT7LongFender" + side,
                    model.transform,
                    new Vector3(x, 1.025f, -0.055f),
                    new Vector3(0.34f, 0.075f, 4.45f),
                    basePaint);

                // The fender spans 1.125 ± 0.17, from 0.955 to 1.295. The edge strip centred at
                // 1.295 sits on the fender's outer border.
                SolidBox(
                    "BT7FenderOuterEdge" + side,
                    model.transform,
                    new Vector3(side * 1.295f, 1.082f, -0.055f),
                    new Vector3(0.055f, 0.055f, 4.3f),
                    darkPaint);

                // At 0.99 the stiffener lies near the fender's inner edge, raised slightly above
                // its top.
                SolidBox(
                    "BT7FenderStiffener" + side,
                    model.transform,
                    new Vector3(side * 0.99f, 1.095f, -0.2f),
                    new Vector3(0.065f, 0.055f, 3.65f),
                    lightPaint);

                SolidBox(
                    "BT7RearToolBox" + side,
                    model.transform,
                    new Vector3(side * 0.98f, 1.225f, -1.375f),
                    new Vector3(0.32f, 0.21f, 0.58f),
                    basePaint);

                SolidBox(
                    "BT7ToolBoxLid" + side,
                    model.transform,
                    new Vector3(side * 0.98f, 1.338f, -1.375f),
                    new Vector3(0.34f, 0.035f, 0.6f),
                    darkPaint);

                Cylinder(
                    "BT7FrontLamp" + side,
                    model.transform,
                    new Vector3(side * 0.85f, 1.2f, 1.9f),
                    0.115f,
                    0.13f,
                    metal,
                    true);

                SolidBox(
                    "BT7RearTowEye" + side,
                    model.transform,
                    new Vector3(side * 0.73f, 0.62f, -2.22f),
                    new Vector3(0.18f, 0.18f, 0.18f),
                    wheelMetal);

                Cylinder(
                    "BT7RearExhaust" + side,
                    model.transform,
                    new Vector3(side * 0.52f, 1.14f, -1.93f),
                    0.11f,
                    0.5f,
                    exhaust,
                    true);
            }

            SolidBox(
                "BT7RearEngineDeck",
                model.transform,
                new Vector3(0f, roof + 0.063f, -1.3f),
                new Vector3(1.32f, 0.09f, 0.9f),
                basePaint);

            // x = (i - 2.5)·0.175 gives six slots from -0.4375 to 0.4375, centred within the
            // 1.32-wide engine deck.
            for (int i = 0; i < 6; i++)
            {
                SolidBox(
                    "BT7EngineVent" + i,
                    model.transform,
                    new Vector3((i - 2.5f) * 0.175f, roof + 0.124f, -1.28f),
                    new Vector3(0.068f, 0.027f, 0.65f),
                    black);
            }

            // Unity's cylinder primitive is 1 unit across and 2 units tall at scale 1. This scale
            // therefore gives a disc 0.3 across and 0.056 thick.
            Primitive(
                "BT7RearDeckServiceHatch",
                PrimitiveType.Cylinder,
                model.transform,
                new Vector3(0f, roof + 0.13f, -0.63f),
                Quaternion.identity,
                new Vector3(0.3f, 0.028f, 0.3f),
                darkPaint);
        }
    }
}
