using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// The geometry of the drawn whip: a short solid handle and a long, tapering
/// lash, both tubes swept along a polyline.
///
/// The lash's points are laid out at a fixed distance from each other, so
/// lengths along it are exact.
/// </summary>
internal static class WhipModel
{
    /// <summary>
    /// Names both the lash's mesh and its child object; WhipLash finds the child by this name.
    /// </summary>
    internal const string LashName = "AWEWhipLash";

    /// <summary>
    /// Where the handle ends and its lash begins, in the handle's own space.
    /// </summary>
    internal const float HandleTipZ = 0.11f;

    internal const float LashLength = 0.6f;

    /// <summary>
    /// Gives 13 segments of 0.6 / 13 ≈ 0.046 each.
    /// </summary>
    internal const int LashPoints = 14;

    /// <summary>
    /// Cross-section of the lash: a ring of this many corners, swept along its positions.
    /// </summary>
    internal const int LashSides = 6;

    private const float LashBaseRadius = 0.0065f;

    private const float LashTipRadius = 0.0014f;

    private static readonly Color Leather = new(0.25f, 0.14f, 0.075f);

    private static Material _material;

    /// <summary>
    /// Builds the whip as a new object named <paramref name="name"/> and returns it.
    /// </summary>
    /// <remarks>
    /// The handle is a capped tube along local Z; the lash is an open tube
    /// that starts at the handle's tip, either hanging or curled on the ground.
    /// </remarks>
    internal static GameObject Build(string name, bool restingCurve)
    {
        var root = new GameObject(name);
        var mat = SharedMaterial();

        // The handle runs straight along local Z, narrowing toward its tip at
        // HandleTipZ, where the lash's first point is.
        var handle = new Vector3[]
        {
            new(0f, 0f, -0.034f),
            new(0f, 0f, -0.022f),
            new(0f, 0f, -0.021f),
            new(0f, 0f, HandleTipZ)
        };

        // The points at -0.022 and -0.021 are 0.001 apart, so the radius drops from 0.0145 to
        // 0.0112 almost at once, a step rather than a taper.
        var handleRadii = new[] { 0.0145f, 0.0145f, 0.0112f, 0.0085f };
        var handleMesh = new Mesh { name = "AWEWhipHandle" };
        WriteTube(handleMesh, handle, handleRadii, 10, true, true);
        AddPart(root.transform, "AWEWhipHandle", handleMesh, mat);

        var lashMesh = new Mesh { name = LashName };
        // Its vertices are rewritten every frame.
        lashMesh.MarkDynamic();
        var lashCurve = restingCurve ? RestingCurve() : Hanging();
        // Triangles are written only here. Later rewrites skip them, so the lash must keep
        // LashPoints points and LashSides sides.
        WriteTube(lashMesh, lashCurve, LashRadii(), LashSides, false, true);
        AddPart(root.transform, LashName, lashMesh, mat);

        return root;
    }

    /// <summary>
    /// How thick each lash ring is: thickest where the handle holds it, and
    /// drops to a tip that is still thick enough to read as a lash.
    /// </summary>
    internal static float[] LashRadii()
    {
        var radii = new float[LashPoints];
        for (int i = 0; i < LashPoints; i++)
        {
            float a = i / (LashPoints - 1f);
            // The 0.8 power thins it faster near the handle than a straight taper: halfway along,
            // the radius is about 0.0036.
            radii[i] = Mathf.Lerp(LashBaseRadius, LashTipRadius, Mathf.Pow(a, 0.8f));
        }

        return radii;
    }

    /// <summary>
    /// The lash's start shape: a straight line from the handle's tip, sloping
    /// down and forward.
    /// </summary>
    internal static Vector3[] Hanging()
    {
        var points = new Vector3[LashPoints];
        float segment = LashLength / (LashPoints - 1);
        // Normalised, (0, -0.8, 0.6) keeps its length of one, so the line drops about 53° below
        // forward.
        var dir = new Vector3(0f, -0.8f, 0.6f).normalized;
        for (int i = 0; i < LashPoints; i++)
        {
            points[i] = new Vector3(0f, 0f, HandleTipZ) + dir * (segment * i);
        }

        return points;
    }

    /// <summary>
    /// The lash lying curled on the ground: it turns further sideways along
    /// its length, each point stepping <see cref="LashLength"/> /
    /// (<see cref="LashPoints"/> - 1) from the last.
    /// </summary>
    private static Vector3[] RestingCurve()
    {
        var points = new Vector3[LashPoints];
        float segment = LashLength / (LashPoints - 1);
        points[0] = new Vector3(0f, 0f, HandleTipZ);
        for (int i = 1; i < LashPoints; i++)
        {
            float a = i / (LashPoints - 1f);
            // Reaches 2.9 radians, about 166°, at the tip, turning faster toward the end; every
            // point stays at height zero.
            float yaw = 2.9f * Mathf.Pow(a, 1.25f);
            points[i] = points[i - 1] + new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * segment;
        }

        return points;
    }

    /// <summary>
    /// Rewrites a mesh as a tube of <paramref name="sides"/> corners around
    /// the curve through <paramref name="pts"/>, its rings turned to follow
    /// it.
    /// </summary>
    /// <remarks>
    /// Each ring's orientation is carried over from the previous one and only
    /// straightened against the new direction, so the rings turn with the
    /// path but do not twist about it.
    /// </remarks>
    internal static void WriteTube(Mesh mesh, Vector3[] pts, float[] radii, int sides, bool caps, bool setTriangles)
    {
        int n = pts.Length;
        int ringVerts = n * sides;
        // Caps add a copy of the end ring plus a centre point at each end. The lash has 14 × 6 =
        // 84 vertices and the handle 4 × 10 + 22 = 62.
        int total = ringVerts + (caps ? 2 * (sides + 1) : 0);
        var verts = new Vector3[total];
        var normals = new Vector3[total];

        // Needs at least two points, and radii at least as long as pts.
        var d0 = (pts[1] - pts[0]).normalized;
        // Starts from up unless the first direction is nearly vertical, where the cross product
        // would vanish.
        var right = Vector3.Cross(d0, Mathf.Abs(d0.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        for (int i = 0; i < n; i++)
        {
            // Inner rings face along the chord between their neighbours; the end rings use their
            // one segment.
            var dir = i == 0 ? pts[1] - pts[0] : i == n - 1 ? pts[n - 1] - pts[n - 2] : pts[i + 1] - pts[i - 1];
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : d0;
            right -= Vector3.Dot(right, dir) * dir;
            // Falls back to a fresh axis when the carried one lies along the path.
            right = right.sqrMagnitude > 1e-12f ? right.normalized : Vector3.Cross(dir, Vector3.right).normalized;
            var up = Vector3.Cross(dir, right);
            for (int s = 0; s < sides; s++)
            {
                float angle = s * (2f * Mathf.PI / sides);
                var outward = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                verts[i * sides + s] = pts[i] + outward * radii[i];
                normals[i * sides + s] = outward;
            }
        }

        if (caps)
        {
            for (int c = 0; c < 2; c++)
            {
                int i = c == 0 ? 0 : n - 1;
                var dir = c == 0 ? -(pts[1] - pts[0]).normalized : (pts[n - 1] - pts[n - 2]).normalized;
                int at = ringVerts + c * (sides + 1);
                for (int s = 0; s < sides; s++)
                {
                    // The cap rings copy the end vertices so they can take the flat cap normal
                    // while the sides keep their round ones.
                    verts[at + s] = verts[i * sides + s];
                    normals[at + s] = dir;
                }

                verts[at + sides] = pts[i];
                normals[at + sides] = dir;
            }
        }

        mesh.vertices = verts;
        mesh.normals = normals;
        if (setTriangles)
        {
            // Two triangles per quad between rings, and one per side on each cap.
            var tris = new int[(n - 1) * sides * 6 + (caps ? 2 * sides * 3 : 0)];
            int k = 0;
            for (int i = 0; i < n - 1; i++)
            {
                for (int s = 0; s < sides; s++)
                {
                    int a = i * sides + s;
                    int b = i * sides + (s + 1) % sides;
                    int c = (i + 1) * sides + s;
                    int cNext = (i + 1) * sides + (s + 1) % sides;
                    tris[k++] = a;
                    tris[k++] = b;
                    tris[k++] = c;
                    tris[k++] = b;
                    tris[k++] = cNext;
                    tris[k++] = c;
                }
            }

            if (caps)
            {
                for (int c = 0; c < 2; c++)
                {
                    int at = ringVerts + c * (sides + 1);
                    int centre = at + sides;
                    for (int s = 0; s < sides; s++)
                    {
                        int v = at + s;
                        int vn = at + (s + 1) % sides;
                        if (c == 0)
                        {
                            // The two caps face opposite ways, so their winding is reversed.
                            tris[k++] = centre;
                            tris[k++] = vn;
                            tris[k++] = v;
                        }
                        else
                        {
                            tris[k++] = centre;
                            tris[k++] = v;
                            tris[k++] = vn;
                        }
                    }
                }
            }

            mesh.triangles = tris;
        }

        mesh.RecalculateBounds();
    }

    private static void AddPart(Transform parent, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    private static Material SharedMaterial()
    {
        if (_material != null)
        {
            return _material;
        }

        Shader shader = null;
        try
        {
            shader = Shader.Find("Universal Render Pipeline/Lit");
        }
        catch (Exception ex)
        {
            Core.Caught("whip: find the URP lit shader", ex);
        }

        if (shader == null)
        {
            Core.Log?.Warning("[Whip] URP lit shader not found, the whip uses Standard.");
            try
            {
                shader = Shader.Find("Standard");
            }
            catch (Exception ex)
            {
                Core.Caught("whip: find the standard shader", ex);
            }
        }

        var mat = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
        mat.name = "AWEWhipLeather";
        // The material is cached in a static field; this keeps an unload of unused assets from
        // destroying it.
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        try
        {
            // URP Lit reads _BaseColor and Standard reads _Color, so both are set when present.
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", Leather);
            }

            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Leather);
            }

            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.28f);
            }

            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }

            if (mat.HasProperty("_Cull"))
            {
                // Zero turns culling off, so both faces of the thin tube are drawn.
                mat.SetFloat("_Cull", 0f);
            }

            mat.doubleSidedGI = true;
        }
        catch (Exception ex)
        {
            Core.Caught("whip: set up the leather material", ex);
        }

        _material = mat;
        return mat;
    }
}
