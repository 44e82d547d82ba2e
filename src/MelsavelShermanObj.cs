/*
 * Loads Wavefront OBJ and MTL files from a Models folder beside the plugin assembly into Unity
 * meshes and materials, and assembles them into GameObject hierarchies for tanks, guns,
 * emplacements and aircraft. GetMeshes first has LoadMaterials read the sibling .mtl, then parses
 * the OBJ and splits faces into MeshBuilder groups per object/material run, optionally moving
 * barrel faces into a separate suffixed part chosen by GunSlideRegion321. PopulateMesh turns each
 * cached part into a child GameObject, and the Create* factories stack those children under hull,
 * pivot and muzzle transforms. Three static dictionaries cache meshes by path, materials by MTL
 * material name and textures by path, so every instance shares them. WarmPublicVisuals030
 * pre-fills the mesh cache as a coroutine that waits while the battle phase is active. On missing
 * files or failed parsing, most factories destroy any partial root and return null.
 */
using BepInEx; using HarmonyLib; using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Text; using System.Xml; using Unity.Entities; using UnityEngine; using UnityEngine.Audio; using Sirenix.Serialization;
namespace VallaTec {
public static class MelsavelShermanObj {
    /// <summary>
    /// Appended to a builder's name when every vertex of its faces lies inside the gun-slide
    /// region, so barrel geometry becomes its own MeshPart and its own child GameObject, apart from
    /// the rest of the object.
    /// </summary>
    internal const string GunSlideSuffix321 = "__GunSlide321";
    /// <summary>
    /// Set by the first CreateInstance call that logs either its missing-file warning or its
    /// success message, so only one of those messages is ever logged.
    /// </summary>
    private static bool firstLog;
    private static bool firstPanzerLog;
    /// <summary>
    /// Makes WarmPublicVisuals030 run its loading loop only once; later starts of the coroutine end
    /// immediately.
    /// </summary>
    private static bool warmStarted030;
    /// <summary>
    /// Created lazily by AddMe262NoseCannon and then shared by every nose cannon it builds.
    /// </summary>
    private static Material me262NoseMetal;
    /// <summary>
    /// Returns a vertex predicate that decides which faces of an OBJ object/group, under the
    /// current material, are split into the gun-slide part; null means nothing in that run is
    /// split. Prefix rules are checked before the exact-name switch. Most boxes take a smaller
    /// near-z bound for the first material named. For example, Panzer2Turret with "P2Steel" uses
    /// near 0.600 and any other material uses 1.890, so the vertex (0.15, 0.40, 1.0) is inside for
    /// P2Steel (|0.15-0.13|=0.02≤0.061, |0.40-0.41|=0.01≤0.061, 1.0≥0.6) but not for the other
    /// materials.
    /// </summary>
    private static Func<Vector3, bool> GunSlideRegion321(string name, string material) {
        // Only the half of this barrel group with positive x moves; a face that crosses x=0 stays
        // on the main part, because GetMeshes needs all of a face's vertices inside.
        if (name.StartsWith("V417_P2_Barrel", StringComparison.Ordinal)) return vertex => vertex.x > 0f;
        // These groups move whole: the predicate accepts every vertex.
        if (name.StartsWith("F2v403_barrel_low_", StringComparison.Ordinal) || name.StartsWith("F2v403_muzzle_low_", StringComparison.Ordinal) || name.StartsWith("V417_P38_Barrel", StringComparison.Ordinal) || name.StartsWith("Pub011_Barrel_", StringComparison.Ordinal)) return vertex => true;
        switch (name) {
        // Whole groups that move as a unit, whatever material is active.
        case "MainBarrel": case "MuzzleDark": case "MuzzleCollar": case "BT7ReferenceTurret_BT7R_Gun_chunk0": case "TII191_Gun_Tiger_2_TigerII191Camo_00": case "Sherman76v163_026_76_MM_gun_76mm_gun_0": case "P3v158_Turret_mesh_15": case "gun_gun.003": return vertex => true;
        // The box test is narrowed further: vertices within 0.001 of |x|=0.132 whose z lies
        // between 1.410 and 1.433 are rejected. Any face touching that thin strip therefore stays
        // on the fixed part.
        case "SFv165_vehicle_gun_05_26": return vertex => InsideGunSlide321(vertex, .730f,0f,.144f,.392f,.167f) && (Mathf.Abs(Mathf.Abs(vertex.x)-.132f) >= .001f || vertex.z < 1.410f || vertex.z > 1.433f);
        case "kv-1_gun_001_part0": return vertex => InsideGunSlide321(vertex, 1.340f,0f,.076f,.405f,.076f);
        case "T34_1940_v156_Turret_001_00": return vertex => InsideGunSlide321(vertex, 1.180f,0.005f,.065f,.245f,.065f);
        // Only the two listed materials get a region, with near 1.470 for IS2M44_Steel and 4.000
        // for IS2M44_Shadow. Any other material breaks out of the switch and reaches the final
        // return null.
        case "Melsavel_IS2Turret_M1944": if (material=="IS2M44_Steel"||material=="IS2M44_Shadow") return vertex => InsideGunSlide321(vertex, material=="IS2M44_Steel"?1.470f:4.000f,0f,.190f,.590f,.190f); break;
        // From here on each case compares the current material, not the group name, to pick the
        // near bound. The other box values are the same for every material listed under one case.
        case "CharB1BisTurret_B1Steel": case "CharB1BisTurret_B1Dark": return vertex => InsideGunSlide321(vertex, material=="B1Steel"?0.480f:1.580f,0f,.090f,.263f,.060f);
        case "CharB1BisHull_B1Steel": case "CharB1BisHull_B1Dark": return vertex => InsideGunSlide321(vertex, material=="B1Steel"?2.640f:3.160f,.279f,.185f,1f,.191f);
        case "MatildaIITurret_M2Steel": case "MatildaIITurret_M2Dark": return vertex => InsideGunSlide321(vertex, material=="M2Steel"?.750f:2.440f,.014f,.086f,.324f,.065f);
        case "Panzer2Turret_P2Steel": case "Panzer2Turret_P2Shadow": case "Panzer2Turret_P2Dark": return vertex => InsideGunSlide321(vertex, material=="P2Steel"?.600f:1.890f,.130f,.061f,.410f,.061f);
        case "Panzer38tTurret_P38Steel": case "Panzer38tTurret_P38Dark": return vertex => InsideGunSlide321(vertex, material=="P38Steel"?.720f:2.180f,.116f,.081f,.320f,.064f);
        case "PanzerIVTurret_Gunmetal": case "PanzerIVTurret_SandDark": case "PanzerIVTurret_Black": return vertex => InsideGunSlide321(vertex, material=="Gunmetal"?1.550f:3.290f,0f,.137f,.390f,.137f);
        case "PantherGTurret_P_G_Steel": case "PantherGTurret_P_G_SandShade": case "PantherGTurret_P_G_Shadow": return vertex => InsideGunSlide321(vertex, material=="P_G_Steel"?1.900f:5.100f,0f,.126f,.460f,.124f);
        case "T3485Turret_T34_Metal": case "T3485Turret_T34_Armor": case "T3485Turret_T34_Shadow": return vertex => InsideGunSlide321(vertex, material=="T34_Metal"?1.290f:3.310f,0f,.117f,.400f,.117f);
        // The near bound is 1.450 only when the material equals "T42_sand"; every other material
        // gets 4.460.
        case "TigerIITurret_sand": case "TigerIITurret_dark": case "TigerIITurret_steel": return vertex => InsideGunSlide321(vertex, material=="T42_sand"?1.450f:4.460f,0f,.141f,.550f,.150f);
        case "TigerITurret_TI_Steel": case "TigerITurret_TI_Black": case "TigerITurret_TI_WeldDark": case "TigerITurret_TI_DunkelgelbShadow": case "TigerITurret_TI_DunkelgelbLight": return vertex => InsideGunSlide321(vertex, material=="TI_Steel"?1.860f:3.830f,0f,.185f,.470f,.185f);
        }
        // Unlisted object names give no region, so all their faces go to the regular builder.
        return null;
    }
    /// <summary>
    /// Axis-aligned box that is open toward +z: the vertex must be at or beyond near on z, with no
    /// far limit, and within the half-widths width and height of the centre x and y.
    /// </summary>
    private static bool InsideGunSlide321(Vector3 vertex, float near,float x,float width,float y,float height) => vertex.z >= near && Mathf.Abs(vertex.x-x) <= width && Mathf.Abs(vertex.y-y) <= height;
    /// <summary>
    /// Invariant culture makes "1.5" parse the same on systems whose locale uses a comma decimal
    /// separator. Malformed text throws a FormatException, which reaches the caller's catch through
    /// GetMeshes.
    /// </summary>
    private static float ParseNumber(string value)=>float.Parse(value,CultureInfo.InvariantCulture);
    /// <summary>
    /// Loads a PNG into a mipmapped RGBA32 texture and caches it by path. linear=true is used for
    /// surface and normal data maps. A missing file or a failed decode returns null and caches
    /// nothing, so the next request for that path tries again.
    /// </summary>
    private static UnityEngine.Texture2D LoadKV2PNG188(string pngPath,bool linear=false){
        if(KV2TextureCache188.TryGetValue(pngPath,out var cachedTexture))return cachedTexture;
        if(!File.Exists(pngPath))return null;
        try{
            // The 2x2 size is only a placeholder; LoadImage replaces the texture's size and
            // contents with the decoded image.
            var texture=new UnityEngine.Texture2D(2,2,UnityEngine.TextureFormat.RGBA32,true,linear); texture.name="OriginalUploadedKV2_"+Path.GetFileName(pngPath);
            // ImageConversion argument count varies by Unity build; use explicit
            // reflection so this object is not permanently garbage if PNG decode
            // is unavailable on a specific game build.
            var imageType=Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            // Any throw inside this try ends in the catch below, which logs a warning and returns
            // null, so callers only ever see null.
            if(imageType==null)throw new Exception("Unity image conversion module unavailable");
            System.Reflection.MethodInfo loader=null;
            // Picks the first public static LoadImage overload whose parameters start with
            // (Texture2D, byte[]) and that takes two or three parameters.
            foreach(var candidate in imageType.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)){
                if(candidate.Name!="LoadImage")continue;
                var parameters=candidate.GetParameters();
                if((parameters.Length==2||parameters.Length==3)&&
                   parameters[0].ParameterType==typeof(UnityEngine.Texture2D)&&
                   parameters[1].ParameterType==typeof(byte[])){loader=candidate;break;}
            }
            if(loader==null)throw new Exception("Unity PNG loader unavailable");
            // For the three-parameter overload the extra argument is false, so the texture stays
            // readable after upload.
            var arguments=loader.GetParameters().Length==3?new object[]{texture,File.ReadAllBytes(pngPath),false}:new object[]{texture,File.ReadAllBytes(pngPath)};
            var result=loader.Invoke(null,arguments);
            // A bool false from LoadImage means the bytes were not decoded. A non-bool result is
            // taken as success.
            if(result is bool success&&!success)throw new Exception("PNG load rejected");
            // Repeat wrapping suits tiled UVs outside 0..1. The texture is cached only once it has
            // decoded successfully.
            texture.wrapMode=UnityEngine.TextureWrapMode.Repeat; KV2TextureCache188[pngPath]=texture;return texture;
        }catch(Exception e){UnityEngine.Debug.LogWarning("[MelsavelKV2-v188] Source texture not available, solid green/black materials still work: "+e.Message);return null;}
    }
    /// <summary>
    /// Matches four exact base names. The extension is ignored, so the check works for both the
    /// .mtl path and the .obj path it is given.
    /// </summary>
    private static bool IsImportedATEmplacementArt(string path){
        var name=Path.GetFileNameWithoutExtension(path);
        return name=="CrewArt411_PakBase"||name=="CrewArt411_PakGun"||name=="CrewArt411_QFBase"||name=="CrewArt411_QFGun";
    }
    /// <summary>
    /// Finishes a crew-art material. Materials whose names start with the QF prefix become
    /// point-filtered, clamped alpha-test cutouts with no gloss, and no further maps are applied to
    /// them. Every other material looks for &lt;texture&gt;_Surface.png and
    /// &lt;texture&gt;_Normal.png beside the color texture and loads them as linear data.
    /// </summary>
    private static void ApplyCrewArtSurface(UnityEngine.Material mat,UnityEngine.Texture2D color,string path){
        if(mat.name.StartsWith("MelsavelOBJ_CrewArt411_CrewArt411_QF",StringComparison.Ordinal)){
            color.filterMode=UnityEngine.FilterMode.Point;
            color.wrapMode=UnityEngine.TextureWrapMode.Clamp;
            // At runtime the Standard shader needs the render-type tag, the keyword and the render
            // queue set together for cutout rendering; _Mode alone does not change how it draws.
            mat.SetOverrideTag("RenderType","TransparentCutout");
            mat.SetFloat("_Mode",1f);
            // Texels with alpha below 0.05 are discarded.
            mat.SetFloat("_Cutoff",.05f);
            mat.SetFloat("_Glossiness",0f);
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.renderQueue=(int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            return;
        }
        // For example, ".../Models/Gun.png" gives ".../Models/Gun_Surface.png" here and
        // ".../Models/Gun_Normal.png" on the next line.
        var surface=Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path))+"_Surface.png";
        var normal=Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path))+"_Normal.png";
        var maps=LoadKV2PNG188(surface,true);
        var bumps=LoadKV2PNG188(normal,true);
        // The same map feeds both metallic-gloss and occlusion. HasProperty skips shaders from the
        // fallback chain that lack these slots.
        if(maps!=null&&mat.HasProperty("_MetallicGlossMap")){mat.SetTexture("_MetallicGlossMap",maps);mat.SetTexture("_OcclusionMap",maps);mat.SetFloat("_GlossMapScale",1f);mat.EnableKeyword("_METALLICGLOSSMAP");}
        if(bumps!=null&&mat.HasProperty("_BumpMap")){mat.SetTexture("_BumpMap",bumps);mat.EnableKeyword("_NORMALMAP");}
    }
    /// <summary>
    /// Reads an MTL file line by line and creates one material per newmtl name on its first valid
    /// Kd line. Materials go into MaterialCache under the bare material name, so the same name in a
    /// later MTL reuses the earlier material. map_Kd textures are applied only for KV-2, TigerII191
    /// and the textured file families, and only to a material whose Kd line has already been read.
    /// </summary>
    private static void LoadMaterials(string mtlPath){
        if(!File.Exists(mtlPath))return;
        bool kv2=Path.GetFileName(mtlPath).Equals("KV-2.mtl",StringComparison.OrdinalIgnoreCase);
        bool tiger191=Path.GetFileName(mtlPath).StartsWith("TigerII191",StringComparison.OrdinalIgnoreCase);
        // This prefix list matches the f2v403 list in GetMeshes, so files that keep their own
        // normals are also the ones whose textures show untinted.
        bool texturedObject=Path.GetFileName(mtlPath).StartsWith("PanzerIVF2",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub011_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub016_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub017_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub018_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub020_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("Pub027_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("CrewArt411_",StringComparison.Ordinal)||Path.GetFileName(mtlPath).StartsWith("V417_",StringComparison.Ordinal);
        string name=null;
        foreach (var raw in File.ReadAllLines(mtlPath)) {
            var line=raw.Trim();
            // "newmtl " is 7 characters; everything after it, trimmed, becomes the current
            // material name.
            if(line.StartsWith("newmtl ")){name=line.Substring(7).Trim();continue;}
            // Only the first Kd for a name creates a material; later Kd lines, and names already
            // cached from another file, are ignored.
            if(line.StartsWith("Kd ")&&name!=null&&!MaterialCache.ContainsKey(name)){
                var p=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                // A Kd line with fewer than three color values creates nothing, so a map_Kd later
                // in that block finds no material.
                if(p.Length<4)continue;
                // Standard is preferred; the fallbacks keep a shader available when Standard is
                // not included in the build.
                var shader = Shader.Find("Standard");
                if (shader == null) shader = Shader.Find("Diffuse");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                var m = new Material(shader);
                m.name = "MelsavelOBJ_" + name;
                // Kd values are read as 0..1 RGB, and the three-argument Color constructor leaves
                // alpha at 1.
                m.color = new Color(ParseNumber(p[1]),ParseNumber(p[2]),ParseNumber(p[3]));
                MaterialCache[name] = m;
                continue;
            }
            // TryGetValue also matches a material cached from an earlier file with the same name,
            // so that shared material gets this file's texture.
            if((kv2||tiger191||texturedObject)&&line.StartsWith("map_Kd ")&&name!=null&&MaterialCache.TryGetValue(name,out var tm)){
                // The referenced texture's extension is replaced with .png and the name is
                // resolved next to the MTL, so "hull.tga" loads "<mtl folder>/hull.png".
                var textureName=Path.ChangeExtension(line.Substring(7).Trim(),".png");
                var texturePath=Path.Combine(Path.GetDirectoryName(mtlPath),textureName);
                // Color textures load in sRGB (linear=false), unlike the surface and normal maps.
                var tex=LoadKV2PNG188(texturePath);
                if(tex!=null){
                    tm.mainTexture=tex;
                    // Crew-art finishing runs before the tint below, so the cutout settings and
                    // maps are in place whatever color follows.
                    if(IsImportedATEmplacementArt(mtlPath)) ApplyCrewArtSurface(tm,tex,texturePath);
                    // The tint multiplies the texture: white shows it unchanged. In the final
                    // branch, which only KV-2 reaches, names starting trackl or trackr are
                    // darkened to gray and everything else gets a green tint.
                    if(texturedObject) tm.color=Color.white;
                    else if(tiger191){tm.color=Color.white;UnityEngine.Debug.Log("[MelsavelTigerII-v191] Original uploaded Tiger II camouflage texture loaded: "+textureName);}
                    else{bool track=name.StartsWith("trackl",StringComparison.OrdinalIgnoreCase)||name.StartsWith("trackr",StringComparison.OrdinalIgnoreCase);tm.color=track?new Color(.37f,.37f,.37f):new Color(.76f,1f,.72f);}
                }
            }
        }
    }
    /// <summary>
    /// Parses an OBJ into a list of MeshParts, cached by exact path string; a missing file returns
    /// null and is not cached. Faces are fan-triangulated and, where a gun-slide region applies,
    /// split per face between the regular builder and the gun-slide builder. Vertex data comes from
    /// one of three paths: shared vertices with file normals and UVs, per-corner vertices with UVs,
    /// or plain per-corner vertices.
    /// </summary>
    private static List<MeshPart> GetMeshes(string objPath) {
        if (MeshCache.TryGetValue(objPath, out var cached)) return cached;
        if (!File.Exists(objPath)) return null;
        // Materials load first so that MaterialCache holds this file's materials before
        // PopulateMesh looks them up by name.
        LoadMaterials(Path.ChangeExtension(objPath, ".mtl"));
        // OBJ indices refer to vertices across the whole file, not per group, so one list collects
        // them all.
        var vertices=new List<Vector3>();
        bool kv2=Path.GetFileName(objPath).Equals("KV-2.obj",StringComparison.OrdinalIgnoreCase);
        // Gun-slide splitting is only considered for KV-2, for files whose base name ends with
        // "Turret", and for CharB1BisHull.obj.
        bool remapTurretGun=kv2||Path.GetFileNameWithoutExtension(objPath).EndsWith("Turret",StringComparison.Ordinal)||Path.GetFileName(objPath)=="CharB1BisHull.obj";
        bool f2v403=Path.GetFileName(objPath).StartsWith("PanzerIVF2",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub011_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub016_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub017_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub018_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub020_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("Pub027_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("CrewArt411_",StringComparison.Ordinal)||Path.GetFileName(objPath).StartsWith("V417_",StringComparison.Ordinal);
        bool texturedOrigin=kv2||f2v403||Path.GetFileName(objPath).StartsWith("TigerII191",StringComparison.OrdinalIgnoreCase);
        // texcoords fill only when texturedOrigin holds, and vnormal403 only for f2v403 files. In
        // the shared-vertex path a vertex's UV and normal are looked up at that vertex's own
        // index.
        var texcoords=new List<Vector2>();
        var vnormal403=new List<Vector3>();
        var all = new List<MeshBuilder>();
        // The open builders for the current object/material run. Each o, g or usemtl line clears
        // them, so even a repeated name starts a new builder and a new part.
        MeshBuilder current = null;
        MeshBuilder gunSlideCurrent = null;
        string objectName=Path.GetFileNameWithoutExtension(objPath);
        // Faces before any usemtl use "Olive", the same name PopulateMesh falls back to.
        string materialName="Olive";
        // Before any o/g line the region is chosen from the file's base name, which lets
        // whole-file names such as "MainBarrel" match.
        Func<Vector3,bool> gunSlideRegion=remapTurretGun?GunSlideRegion321(objectName,materialName):null;
        foreach (var raw in File.ReadAllLines(objPath)) {
            var line=raw.Trim();
            if(line.StartsWith("v ")){
                var p=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                if(p.Length>=4)vertices.Add(new Vector3(ParseNumber(p[1]),ParseNumber(p[2]),ParseNumber(p[3])));
            } else if(f2v403&&line.StartsWith("vn ")){
                // Preserve the WW2 bundle's precomputed normals. They
                // are on the same imported hull/track triangles as the PNG tones.
                var p=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                if(p.Length>=4)vnormal403.Add(new Vector3(ParseNumber(p[1]),ParseNumber(p[2]),ParseNumber(p[3])));
            } else if(texturedOrigin&&line.StartsWith("vt ")){
                var p=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                if(p.Length>=3)texcoords.Add(new Vector2(ParseNumber(p[1]),ParseNumber(p[2])));
            } else if(line.StartsWith("o ")||line.StartsWith("g ")){
                // A new object or group ends the current runs and re-evaluates the region against
                // the new name and the current material.
                objectName=line.Substring(2).Trim();current=null;gunSlideCurrent=null;
                gunSlideRegion=remapTurretGun?GunSlideRegion321(objectName,materialName):null;
            } else if(line.StartsWith("usemtl ")){
                // A material change also ends the runs, because each builder carries exactly one
                // material.
                materialName=line.Substring(7).Trim();current=null;gunSlideCurrent=null;
                gunSlideRegion=remapTurretGun?GunSlideRegion321(objectName,materialName):null;
            } else if (line.StartsWith("f ")) {
                var p=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                // One slot per corner; p[0] is the "f" token itself.
                var idx=new int[p.Length-1];
                // A face moves only if a region exists and every one of its vertices passes it;
                // the first vertex outside clears the flag.
                bool allMove=gunSlideRegion!=null;
                var tcIndex=texturedOrigin?new int[p.Length-1]:null;
                for(int i=1;i<p.Length;i++){
                    int slash=p[i].IndexOf('/');
                    // Only the text before the first slash is the vertex index, so "12/5/3" reads
                    // 12.
                    int ix=int.Parse(slash<0?p[i]:p[i].Substring(0,slash),CultureInfo.InvariantCulture);
                    // Positive indices are 1-based; negative ones count back from the vertices
                    // read so far. With 10 vertices read, "-1" becomes 9 and "3" becomes 2.
                    idx[i-1]=ix>0?ix-1:vertices.Count+ix;
                    if(allMove&&!gunSlideRegion(vertices[idx[i-1]]))allMove=false;
                    if(texturedOrigin){
                        // -1 marks "no texture coordinate", which AddKV2Index188 turns into (0,0).
                        tcIndex[i-1]=-1;
                        if(slash>=0){
                            int secondSlash=p[i].IndexOf('/',slash+1);
                            // Reads between the first and second slash, so "5/7/3" gives vt 7,
                            // stored as index 6. For "5//3" the text is empty, TryParse fails and
                            // the -1 remains.
                            if(int.TryParse(secondSlash<0?p[i].Substring(slash+1):p[i].Substring(slash+1,secondSlash-slash-1),NumberStyles.Integer,CultureInfo.InvariantCulture,out var tc))
                                tcIndex[i-1]=tc>0?tc-1:texcoords.Count+tc;
                        }
                    }
                }
                // Builders are created lazily, so a run with no faces adds nothing to all.
                var target=allMove?gunSlideCurrent:current;
                if(target==null){
                    target=new MeshBuilder{Name=allMove?objectName+GunSlideSuffix321:objectName,MaterialName=materialName};
                    if(allMove)gunSlideCurrent=target;else current=target;
                    all.Add(target);
                }
                // Fan triangulation around corner 0: an n-corner face gives n-2 triangles, so a
                // quad 0,1,2,3 becomes (0,1,2) and (0,2,3).
                for(int tri=1;tri+1<idx.Length;tri++){
                    if(f2v403){
                        // This path welds by OBJ position index and takes the UV and normal at
                        // that same index, ignoring the face's vt/vn indices. The file must list
                        // vt and vn entries in the same order as v and at least as many, or the
                        // lookup throws.
                        target.AddF2Index403(idx[0],vertices,texcoords,vnormal403);
                        target.AddF2Index403(idx[tri],vertices,texcoords,vnormal403);
                        target.AddF2Index403(idx[tri+1],vertices,texcoords,vnormal403);
                    }else if(texturedOrigin){
                        // Each corner gets its own vertex, so one position can carry a different
                        // UV on each face.
                        target.AddKV2Index188(idx[0],tcIndex[0],vertices,texcoords);
                        target.AddKV2Index188(idx[tri],tcIndex[tri],vertices,texcoords);
                        target.AddKV2Index188(idx[tri+1],tcIndex[tri+1],vertices,texcoords);
                    }else{target.AddIndex(idx[0],vertices);target.AddIndex(idx[tri],vertices);target.AddIndex(idx[tri+1],vertices);}
                }
            }
        }
        // Builders become Unity meshes in creation order; a builder without faces is skipped.
        var parts = new List<MeshPart>();
        foreach (var b in all) {
            if (b.Faces.Count == 0) continue;
            // Crew-art parts are made double-sided: each vertex is duplicated with a negated
            // normal, and each triangle gains a reversed copy that uses the duplicates. These
            // files are in the f2v403 family, so Texcoords188 and F2Normals403 run parallel to
            // Vertices.
            if(IsImportedATEmplacementArt(objPath)){
                // Provider parts often omit back faces around a tube
                // bore. Add a reversed-winding mirror once. Don't
                // recompute every object's normals; the provider's smooth
                // normal table already matches their baked PNG lighting.
                int originalCount=b.Vertices.Count;
                for(int i=0;i<originalCount;i++){
                    b.Vertices.Add(b.Vertices[i]);
                    b.Texcoords188.Add(b.Texcoords188[i]);
                    b.F2Normals403.Add(-b.F2Normals403[i]);
                }
                int originalFaces=b.Faces.Count;
                // Faces holds three indices per triangle. Only the original triangles are visited;
                // the copies are appended past originalFaces.
                for(int face=0;face<originalFaces;face+=3){
                    int a=b.Faces[face],c=b.Faces[face+1],d=b.Faces[face+2];
                    var averagedNormal=b.F2Normals403[a]+b.F2Normals403[c]+b.F2Normals403[d];
                    var faceNormal=Vector3.Cross(b.Vertices[c]-b.Vertices[a],b.Vertices[d]-b.Vertices[a]);
                    // If the geometric normal points against the summed vertex normals, the front
                    // triangle's winding is flipped to agree with them. For example, a cross
                    // product of (0,0,1) against summed normals (0,0,-3) gives a dot of -3, so c
                    // and d swap.
                    if(Vector3.Dot(faceNormal,averagedNormal)<0f){int swap=c;c=d;d=swap;b.Faces[face+1]=c;b.Faces[face+2]=d;}
                    // The back copy uses the duplicate vertices in a,d,c order, the reverse of the
                    // front winding, so it faces the other way with the negated normals.
                    b.Faces.Add(originalCount+a);b.Faces.Add(originalCount+d);b.Faces.Add(originalCount+c);
                }
            }
            var mesh = new Mesh();
            mesh.name = "MelsavelMesh_" + b.Name;
            // The mesh keeps Unity's default 16-bit index format, so each part must stay within
            // 65535 vertices.
            mesh.SetVertices(b.Vertices);
            mesh.SetTriangles(b.Faces, 0);
            // UVs are set only when there is one per vertex. The plain AddIndex path adds none, so
            // those meshes get no UV channel.
            if(texturedOrigin&&b.Texcoords188.Count==b.Vertices.Count)mesh.SetUVs(0,b.Texcoords188);
            // File normals are used when complete; otherwise Unity computes them. Per-corner
            // vertices are not shared, so computed normals there come out faceted.
            if(f2v403&&b.F2Normals403.Count==b.Vertices.Count)mesh.SetNormals(b.F2Normals403);
            else mesh.RecalculateNormals();
            // Tangents are needed for the normal maps that ApplyCrewArtSurface may assign.
            if(IsImportedATEmplacementArt(objPath))mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            parts.Add(new MeshPart { Name=b.Name, Mat=b.MaterialName, Mesh=mesh });
        }
        // An empty list is cached as well; PopulateMesh treats it as failure.
        MeshCache[objPath] = parts;
        return parts;
    }
    private class MeshPart { public string Name; public string Mat; public Mesh Mesh; }
    /// <summary>
    /// Collects one mesh's local vertices, parallel UV and normal lists, and a flat triangle index
    /// list, with three entries per triangle.
    /// </summary>
    private class MeshBuilder {
        public string Name; public string MaterialName;
        /// <summary>
        /// Maps an OBJ vertex index to its local index. Only AddF2Index403 uses it, so only that
        /// path shares vertices between faces.
        /// </summary>
        public readonly Dictionary<int,int> Map=new Dictionary<int,int>();
        public readonly List<Vector3> Vertices=new List<Vector3>();
        public readonly List<Vector2> Texcoords188=new List<Vector2>();
        public readonly List<int> Faces=new List<int>();
        public readonly List<Vector3> F2Normals403=new List<Vector3>();
        /// <summary>
        /// The first use of an OBJ index appends its position, UV and normal; later uses reuse the
        /// local index. For example, OBJ vertex 42 used by three triangles is stored once and
        /// indexed three times.
        /// </summary>
        public void AddF2Index403(int index,List<Vector3> source,List<Vector2> uv,List<Vector3> normals){if(!Map.TryGetValue(index,out int newIndex)){newIndex=Vertices.Count;Map[index]=newIndex;Vertices.Add(source[index]);Texcoords188.Add(uv[index]);F2Normals403.Add(normals[index]);}Faces.Add(newIndex);}
        /// <summary>
        /// Always appends a new vertex, even for an index already used.
        /// </summary>
        public void AddIndex(int globalIndex,List<Vector3> source) { int newIndex=Vertices.Count; Vertices.Add(source[globalIndex]); Faces.Add(newIndex); }
        /// <summary>
        /// UV indices out of range, including the -1 "none" marker, become (0,0), which keeps
        /// Texcoords188 the same length as Vertices.
        /// </summary>
        public void AddKV2Index188(int globalIndex,int uvIndex,List<Vector3> source,List<Vector2> uvSource){ AddIndex(globalIndex,source); Texcoords188.Add(uvIndex>=0&&uvIndex<uvSource.Count?uvSource[uvIndex]:Vector2.zero); }
    }
    /// <summary>
    /// Keyed by full OBJ path; stored meshes are shared by every GameObject built from that path.
    /// </summary>
    private static readonly Dictionary<string, List<MeshPart>> MeshCache = new Dictionary<string, List<MeshPart>>();
    /// <summary>
    /// Keyed by bare MTL material name across all files; the first definition of a name is the one
    /// kept.
    /// </summary>
    private static readonly Dictionary<string, Material> MaterialCache = new Dictionary<string, Material>();
    private static readonly Dictionary<string, UnityEngine.Texture2D> KV2TextureCache188 = new Dictionary<string, UnityEngine.Texture2D>();
    /// <summary>
    /// Coroutine that warms MeshCache in the background. It waits 1.5 real seconds, then loads one
    /// file per step, 0.12 real seconds apart, pausing frame by frame while the battle phase is
    /// active. A failure is caught per file, so the remaining files still load. Realtime waits are
    /// not affected by Time.timeScale.
    /// </summary>
    internal static IEnumerator WarmPublicVisuals030() {
        if(warmStarted030)yield break;
        warmStarted030=true;
        // Models sits next to the assembly that defines Launcher; every factory below uses the
        // same folder.
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        var files=new[]{"V417_P2Hull.obj","V417_P2Turret.obj","V417_P38Hull.obj","V417_P38Turret.obj","Panzer3Hull.obj","Panzer3Turret.obj","BT7ReferenceHull.obj","BT7ReferenceTurret.obj","PanzerIVF2Hull.obj","PanzerIVF2Turret.obj","Pub018_PanzerIVHHull.obj","Pub018_PanzerIVHTurret.obj","Pub020_PantherHull.obj","Pub020_PantherTurret.obj","Pub017_TigerIHull.obj","Pub017_TigerITurret.obj","TigerII191Hull.obj","TigerII191Turret.obj","Pub060_JagdHull.obj","Pub060_JagdGun.obj","Pub060_StuGHull.obj","Pub060_StuGGun.obj","SU85OriginalHull.obj","SU85OriginalGun.obj","Pub011_M4A2Hull.obj","Pub011_M4A2Turret.obj","Pub011_M4A176Hull.obj","Pub011_M4A176Turret.obj","Pub011_EasyEightHull.obj","Pub011_EasyEightTurret.obj","FireflyHull.obj","FireflyTurret.obj","Pub016_T34Hull.obj","Pub016_T34Turret.obj","Pub076_T34Hull.obj","Pub076_T34Turret.obj","KV1ReferenceHull.obj","KV1ReferenceTurret.obj","KV-2.obj","Pub027_IS2Hull.obj","Pub027_IS2Turret.obj","CrewArt411_QFBase.obj","CrewArt411_QFGun.obj","CrewArt411_PakBase.obj","CrewArt411_PakGun.obj"};
        int ready=0;
        yield return new WaitForSecondsRealtime(1.5f);
        // The battle-phase check runs before each file, so loading can stop in the middle of the
        // list and resume once the phase changes.
        foreach(var file in files){
            while(MelsavelBattlePhase.Current==MelsavelBattlePhase.Battle)yield return null;
            // A file counts as ready only if it produced at least one part; a missing or empty
            // file logs a warning instead.
            try{var parts=GetMeshes(Path.Combine(folder,file));if(parts!=null&&parts.Count>0)ready++;else UnityEngine.Debug.LogWarning("[MelsavelSpawn030] Visual cache missing: "+file);}
            catch(Exception e){UnityEngine.Debug.LogWarning("[MelsavelSpawn030] Cache warm skipped "+file+": "+e.Message);}
            yield return new WaitForSecondsRealtime(.12f);
        }
        UnityEngine.Debug.Log("[MelsavelSpawn030] Shared visual cache ready: "+ready+"/"+files.Length);
    }
    /// <summary>
    /// Adds one child per cached part, named after the part, with the shared mesh and material.
    /// Editing either one therefore changes every instance. Returns false when the file is missing
    /// or has no parts, and callers treat that as failure.
    /// </summary>
    private static bool PopulateMesh(string path,Transform parent) {
        var parts = GetMeshes(path);
        if (parts==null||parts.Count==0) return false;
        foreach (var p in parts) {
            var go=new GameObject(p.Name);
            go.transform.SetParent(parent,false);
            var filter=go.AddComponent<MeshFilter>();
            var renderer=go.AddComponent<MeshRenderer>();
            filter.sharedMesh=p.Mesh;
            // An unknown material name falls back to "Olive"; if no MTL defined Olive, a dark
            // olive Standard material is created once and cached under that name.
            if(!MaterialCache.TryGetValue(p.Mat,out var material))
                if(!MaterialCache.TryGetValue("Olive",out material))
                {
                    material=new Material(Shader.Find("Standard"));
                    material.color=new Color(.28f,.35f,.22f);
                    MaterialCache["Olive"]=material;
                }
            renderer.sharedMaterial=material;
        }
        return true;
    }
    /// <summary>
    /// Attaches rifle art under parent and binds it to the soldier, which is parent's parent, so
    /// parent must have a parent. Hand and muzzle are searched among the soldier's children,
    /// including inactive ones; without a hand the soldier itself is used, and without a muzzle
    /// null is passed.
    /// </summary>
    internal static bool TryCrewArtRifle411(Transform parent){
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        var root=new GameObject("Melsavel_AT_Rifle_Visual411");
        root.transform.SetParent(parent,false);
        var soldier=parent.parent;
        var hand=soldier.GetComponentInChildren<HandRight>(true);
        var muzzle=soldier.GetComponentInChildren<ShootPosition>(true);
        // The 2.5 scale applies to the whole rifle hierarchy, so the mesh is drawn at 2.5 times
        // its file units.
        root.transform.localScale=Vector3.one*2.5f;
        try{
            if(PopulateMesh(Path.Combine(folder,"CrewArt411_Rifle.obj"),root.transform)){
                root.AddComponent<MelsavelATRifleMount052>().Bind(hand!=null?hand.transform:soldier,muzzle!=null?muzzle.transform:null,soldier);
                return true;
            }
        }catch(Exception e){UnityEngine.Debug.LogWarning("[MelsavelCrew411] Rifle art fallback: "+e.Message);}
        // Deactivating hides the root at once, since Destroy only takes effect at the end of the
        // frame.
        root.SetActive(false);UnityEngine.Object.Destroy(root);
        return false;
    }
    /// <summary>
    /// Builds hull, a gun mount at a fixed offset and a muzzle marker parented to the mount, so the
    /// muzzle follows any rotation of the mount. A throw on a missing or empty mesh lands in the
    /// catch, which hides and destroys the partial root and returns null.
    /// </summary>
    public static GameObject CreateJagdtiger060(){
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        var root=new GameObject("Pub060_Jagdtiger");
        try{
            var hull=new GameObject("Hull");
            hull.transform.SetParent(root.transform,false);
            if(!PopulateMesh(Path.Combine(folder,"Pub060_JagdHull.obj"),hull.transform))throw new Exception("Jagdtiger hull unavailable");
            var mount=new GameObject("Jagdtiger_LimitedGunMount");
            mount.transform.SetParent(root.transform,false);
            mount.transform.localPosition=new Vector3(0f,1.9169749f,1.5269136f);
            if(!PopulateMesh(Path.Combine(folder,"Pub060_JagdGun.obj"),mount.transform))throw new Exception("Jagdtiger gun art unavailable");
            // The muzzle marker has the same name in the StuG and SU-85 builders.
            var muzzle=new GameObject("StuG_Muzzle");muzzle.transform.SetParent(mount.transform,false);muzzle.transform.localPosition=new Vector3(0f,-0.0811357f,3.915943f);
            return root;
        }catch(Exception e){UnityEngine.Debug.LogWarning("[MelsavelJagdtiger060] "+e.Message);root.SetActive(false);UnityEngine.Object.Destroy(root);return null;}
    }public static GameObject CreatePublicStuG060(){
        // Same hull, mount and muzzle layout as the Jagdtiger builder, with its own files and
        // offsets.
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        var root=new GameObject("Pub060_StuGVisual");
        try{
            var hull=new GameObject("Hull");hull.transform.SetParent(root.transform,false);
            if(!PopulateMesh(Path.Combine(folder,"Pub060_StuGHull.obj"),hull.transform))throw new Exception("StuG hull art unavailable");
            var mount=new GameObject("StuGVisualMount");mount.transform.SetParent(root.transform,false);mount.transform.localPosition=new Vector3(-0.1181273f,1.6298323f,0.91356f);
            if(!PopulateMesh(Path.Combine(folder,"Pub060_StuGGun.obj"),mount.transform))throw new Exception("StuG gun art unavailable");
            var muzzle=new GameObject("StuG_Muzzle");muzzle.transform.SetParent(mount.transform,false);muzzle.transform.localPosition=new Vector3(0.0017913f,-0.0846934f,2.7927384f);
            return root;
        }catch(Exception e){UnityEngine.Debug.LogWarning("[MelsavelStuG060] "+e.Message);root.SetActive(false);UnityEngine.Object.Destroy(root);return null;}
    }public static GameObject CreateSU85Original334(){
        // Same layout as the StuG builder. The catch logs the full exception as an error rather
        // than only its message.
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        var root=new GameObject("SU85Original334");
        try{
            var hull=new GameObject("Hull");hull.transform.SetParent(root.transform,false);
            if(!PopulateMesh(Path.Combine(folder,"SU85OriginalHull.obj"),hull.transform))throw new Exception("SU-85 original hull mesh missing or empty");
            var mount=new GameObject("SU85_LimitedGunMount"); mount.transform.SetParent(root.transform,false);mount.transform.localPosition=new Vector3(0.20338988f,1.0666729f,1.4881741f);
            if(!PopulateMesh(Path.Combine(folder,"SU85OriginalGun.obj"),mount.transform))throw new Exception("SU-85 original gun mesh missing or empty");
            var muzzle=new GameObject("StuG_Muzzle");
            muzzle.transform.SetParent(mount.transform,false);
            // 243/100f divides as a float, giving 2.43 along the mount's z axis.
            muzzle.transform.localPosition=new Vector3(0,0,243/100f);
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelSU85-v334] Original visual import failed: "+e);root.SetActive(false);UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// Checks that the file exists, then builds a single-level visual. There is no try/catch, so a
    /// parse exception from GetMeshes reaches the caller.
    /// </summary>
    public static GameObject Create251Instance0931298(){
        string path=Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models"),"SdKfz251AusfD.obj");
        if(!File.Exists(path)){UnityEngine.Debug.LogError("[Melsavel251-98] Missing model: "+path);return null;}
        var root=new GameObject("Melsavel_SdKfz251_AusfD_Cosmetic");
        if(!PopulateMesh(path,root.transform)){UnityEngine.Object.Destroy(root);return null;}
        return root;
    }
    /// <summary>
    /// Does not check the file first: PopulateMesh returns false for a missing file, and the root
    /// is then hidden and destroyed.
    /// </summary>
    public static GameObject CreateWW1Cart346() {
        string path=Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models"),"WW1Cart349.obj");
        var root=new GameObject("Melsavel349_IndependentCart");
        try { if (PopulateMesh(path, root.transform)) return root; }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[MelsavelWW1-346] OBJ import: "+e.Message); }
        root.SetActive(false);UnityEngine.Object.Destroy(root);return null;
    }
    /// <summary>
    /// The hull file and the turret file must both exist; offsets are in root space.
    /// </summary>
    public static GameObject CreatePanzerIVF2Instance403() => CreateHullTurretInstance("PanzerIVF2_403","PanzerIVF2Hull.obj","PanzerIVF2Turret.obj",new Vector3(-0.0339327f,1.4462241f,-0.2337248f),new Vector3(0f,0.2265828f,3.1816995f));
    public static GameObject CreatePanzerIVInstance() => CreateHullTurretInstance("Pub018_PanzerIVH","Pub018_PanzerIVHHull.obj","Pub018_PanzerIVHTurret.obj",new Vector3(-0.0000357f,1.3788878f,0.0994706f),new Vector3(-0.0002079f,0.3147053f,3.3359125f));
    /// <summary>
    /// Builds root/Hull, root/TurretPivot/TurretMesh and TurretPivot/VisualMuzzlePoint, so turning
    /// the pivot turns the turret mesh and the muzzle together. Missing files return null after a
    /// warning; a failed mesh or an exception destroys the root.
    /// </summary>
    private static GameObject CreateHullTurretInstance(string label,string hullFile,string turretFile,Vector3 turretPivot,Vector3 visualMuzzle) {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location), "Models");
        string hull=Path.Combine(folder,hullFile),turret=Path.Combine(folder,turretFile);
        if(!File.Exists(hull)||!File.Exists(turret)) {
            UnityEngine.Debug.LogWarning("[MelsavelTanksV046] Missing "+label+" OBJ assets in "+folder+"; using existing procedural fallback.");
            return null;
        }
        GameObject root=null;
        try {
        root=new GameObject(label+"_ImportedCosmeticVisual");
        var hullHolder=new GameObject("Hull");hullHolder.transform.SetParent(root.transform,false);
        if(!PopulateMesh(hull,hullHolder.transform)){UnityEngine.Object.Destroy(root);return null;}
        // For four Sherman-family turret files the pivot is moved by this offset while the mesh
        // and muzzle move back by the same amount, so at rest nothing shifts and only the rotation
        // centre changes. For the Firefly, the pivot z is -0.570+0.3987=-0.1713 and the mesh z is
        // -0.3987, which puts the mesh back at -0.570. The muzzle ends at
        // -0.1713+(4.946-0.3987)=4.376, which is -0.570+4.946.
        Vector3 scaledTurretOffset=Vector3.zero;
        if(turretFile=="Pub011_M4A2Turret.obj")scaledTurretOffset=new Vector3(0f,0f,0.1251f);
        else if(turretFile=="Pub011_M4A176Turret.obj")scaledTurretOffset=new Vector3(0f,0f,0.2511f);
        else if(turretFile=="Pub011_EasyEightTurret.obj")scaledTurretOffset=new Vector3(0f,0f,-0.06f);
        else if(turretFile=="FireflyTurret.obj")scaledTurretOffset=new Vector3(0f,0f,0.3987f);
        var pivot=new GameObject("TurretPivot");pivot.transform.SetParent(root.transform,false);pivot.transform.localPosition=turretPivot+scaledTurretOffset;
        var turretHolder=new GameObject("TurretMesh");turretHolder.transform.SetParent(pivot.transform,false);turretHolder.transform.localPosition=-scaledTurretOffset;
        if(!PopulateMesh(turret,turretHolder.transform)){UnityEngine.Object.Destroy(root);return null;}
        var muzzle=new GameObject("VisualMuzzlePoint");muzzle.transform.SetParent(pivot.transform,false);muzzle.transform.localPosition=visualMuzzle-scaledTurretOffset;
        // These label checks match the labels passed by the Char B1, Panzer II and Panzer 38(t)
        // factories. The hull gun and 38(t) markers sit on the root and do not turn with the
        // turret; the coax marker is on the pivot and does.
        if(label=="CharB1Bis"){
            var hullMuzzle=new GameObject("Hull75MuzzlePoint");hullMuzzle.transform.SetParent(root.transform,false);
            hullMuzzle.transform.localPosition=new Vector3(.28f,1f,3.29f);
        }
        if(label=="PanzerII"){
            var coax=new GameObject("CoaxMuzzlePoint");
            coax.transform.SetParent(pivot.transform,false);
            coax.transform.localPosition=new Vector3(-0.24747823f,.1349615f,.8861044f);
        }
        if(label=="Panzer38t"){
            var p38Mg=new GameObject("P38BuiltInMGMarker419");
            p38Mg.transform.SetParent(root.transform,false);
            p38Mg.transform.localPosition=new Vector3(.13513286f,1.1928831f,1.6982497f);
        }
        UnityEngine.Debug.Log("[MelsavelTanksV046] Imported "+label+" hull and separate turret visual meshes.");
        return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelTanksV046] Cosmetic model load failed for "+label+": "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// A thin wrapper that logs only when the visual was built.
    /// </summary>
    public static GameObject CreateT34L11Original1940Instance153() {
        var visual = CreateHullTurretInstance("T34L11_1940_HollowayGltf_v156","T34L11Hull.obj","T34L11Turret.obj",
            new Vector3(0,1.49981f,.47725f),new Vector3(.005f,.246f,2.253f));
        if(visual!=null)UnityEngine.Debug.Log("[MelsavelT34L11-v156] Holloway T-34 1940 glTF-derived 60-section visual loaded (five large road wheels per side); 5.5s reload unchanged; NOT Panzer III.");
        return visual;
    }
    /// <summary>
    /// Selects files and offsets by display label; any other label returns null.
    /// </summary>
    public static GameObject CreatePublicSherman011(string label) {
        switch(label){
        case "M4A2 Sherman": return CreateHullTurretInstance("Pub011_M4A2","Pub011_M4A2Hull.obj","Pub011_M4A2Turret.obj",new Vector3(0f,1.8352925f,-0.0564785f),new Vector3(0f,0.2960748f,2.8895626f));
        case "M4 Sherman 76mm": return CreateHullTurretInstance("Pub011_M4A176","Pub011_M4A176Hull.obj","Pub011_M4A176Turret.obj",new Vector3(0f,1.9347432f,-0.1758635f),new Vector3(.0000713f,.4289884f,4.53276f));
        case "M4A3E8 Easy Eight": return CreateHullTurretInstance("Pub011_EasyEight","Pub011_EasyEightHull.obj","Pub011_EasyEightTurret.obj",new Vector3(0,1.8595221f,.1283462f),new Vector3(0,.4868617f,4.278613f));
        default: return null;
        }
    }
    /// <summary>
    /// Same files and offsets as the "M4A3E8 Easy Eight" case; only the label, and with it the root
    /// name and log text, differs.
    /// </summary>
    public static GameObject CreateEasyEightInstance417() => CreateHullTurretInstance("V417_EasyEight","Pub011_EasyEightHull.obj","Pub011_EasyEightTurret.obj",new Vector3(0,1.8595221f,.1283462f),new Vector3(0,.4868617f,4.278613f));
    public static GameObject CreateSherman76Instance163() => CreateHullTurretInstance("M4A1_Sherman76_Whitcombe_v163","Sherman76Hull.obj","Sherman76Turret.obj",new Vector3(0f,1.8525f,-0.285f),new Vector3(0f,0.48735f,4.23586f));

    /// <summary>
    /// A wrapper that logs on success; a null result passes straight through.
    /// </summary>
    public static GameObject CreateShermanFireflyInstance165() {
        var visual=CreateHullTurretInstance("ShermanFirefly_Obj_v165","FireflyHull.obj","FireflyTurret.obj",new Vector3(0f,1.7800000f,-0.570f),new Vector3(0f,.392f,4.946f));
        if(visual!=null)UnityEngine.Debug.Log("[MelsavelFirefly-v165] Source OBJ hull, track links, independent turret and long gun loaded. Stats are provisional until user supplies them.");
        return visual;
    }
    /// <summary>
    /// Wrappers with their own files and offsets; each returns null when its files are missing.
    /// </summary>
    public static GameObject CreateT3476Instance076()=>CreateHullTurretInstance("Pub076_T34","Pub076_T34Hull.obj","Pub076_T34Turret.obj",new Vector3(0,1.4146602f,.485941f),new Vector3(0,.236f,2.8f));
    public static GameObject CreateT3485Instance() => CreateHullTurretInstance("Pub016_T34","Pub016_T34Hull.obj","Pub016_T34Turret.obj",new Vector3(0f,1.3086272f,.4922359f),new Vector3(0f,.5413728f,3.2177641f));
    /// <summary>
    /// A wrapper that logs on success.
    /// </summary>
    public static GameObject CreateBT7ReferenceInstance144() {
        var visual=CreateHullTurretInstance("BT7Reference144","BT7ReferenceHull.obj","BT7ReferenceTurret.obj",new Vector3(-0.00116f,1.79124f,.80012f),new Vector3(.000732f,.050968f,2.016272f));
        if(visual!=null)UnityEngine.Debug.Log("[MelsavelBT7-v144] Exact user FBX-derived BT-7 hull + independent turret loaded; only cosmetic geometry changed.");
        return visual;
    }
    /// <summary>
    /// A wrapper that logs on success.
    /// </summary>
    public static GameObject CreateKV1ReferenceInstance143() {
        var visual=CreateHullTurretInstance("KV1Reference143","KV1ReferenceHull.obj","KV1ReferenceTurret.obj",new Vector3(0f,1.83084f,.37247f),new Vector3(0f,.406f,3.117f));
        if(visual!=null)UnityEngine.Debug.Log("[MelsavelKV1-v143] User FBX converted and optimized: separate detailed hull, 6 wheels/side, complete tread assemblies and independent rotating turret. Cosmetic ONLY.");
        return visual;
    }
    /// <summary>
    /// Loads one KV-2 OBJ under a hull frame, then moves the parts whose names look like turret
    /// parts into a turret frame under a rotatable pivot. Both files must exist. The frame is
    /// rotated -90 degrees about y and scaled by 0.05, so a file point at x=20 ends up 1.0 unit
    /// forward along +z.
    /// </summary>
    public static GameObject CreateKV2OriginalInstance188() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string obj=Path.Combine(folder,"KV-2.obj"),mtl=Path.Combine(folder,"KV-2.mtl");
        if(!File.Exists(obj)||!File.Exists(mtl)){UnityEngine.Debug.LogError("[MelsavelKV2-v188] Original uploaded KV-2.obj/mtl missing: "+folder);return null;}
        var root=new GameObject("Melsavel_KV2_OriginalUploadedModel_v188");
        try{
            var hullOrigin=new GameObject("OriginalKV2HullCoordinateFrame");
            hullOrigin.transform.SetParent(root.transform,false);
            hullOrigin.transform.localRotation=Quaternion.Euler(0,-90,0);
            hullOrigin.transform.localScale=Vector3.one*0.05f;
            if(!PopulateMesh(obj,hullOrigin.transform))throw new Exception("Original KV-2 OBJ could not be parsed.");

            var pivot=new GameObject("TurretPivot");pivot.transform.SetParent(root.transform,false);
            pivot.transform.localPosition=new Vector3(0f,1.58f,.59f);
            var turretOrigin=new GameObject("OriginalKV2TurretCoordinateFrame");
            turretOrigin.transform.SetParent(pivot.transform,false);
            // The turret frame cancels the pivot's offset and repeats the hull frame's rotation
            // and scale, so both frames map file coordinates to the same root-space spot. Parts
            // reparented with worldPositionStays=false therefore stay in place at rest.
            turretOrigin.transform.localPosition=-pivot.transform.localPosition;
            turretOrigin.transform.localRotation=Quaternion.Euler(0,-90,0);
            turretOrigin.transform.localScale=Vector3.one*0.05f;
            int turretParts=0;
            // ToArray snapshots the children first, because reparenting changes the child list
            // while it is being walked.
            foreach(var child in hullOrigin.transform.Cast<Transform>().ToArray()){
                var n=child.name.ToLowerInvariant();
                // Names are compared lower-cased against the turret, gun, machine-gun, hatch,
                // cover and enumerator patterns.
                if(n.StartsWith("turret_")||n.StartsWith("gun_")||n=="mgun"||n.StartsWith("mgun_rot4")||n=="hutch2"||n.StartsWith("cover1_")||n.StartsWith("enumerator_")){child.SetParent(turretOrigin.transform,false);turretParts++;}
            }
            // Fewer than five matched parts is treated as a failed import, and the root is
            // destroyed.
            if(turretParts<5)throw new Exception("KV-2 original turret parts not recognized: "+turretParts);
            var muzzle=new GameObject("VisualMuzzlePoint");muzzle.transform.SetParent(pivot.transform,false);muzzle.transform.localPosition=new Vector3(0,.84f,3.12f);
            UnityEngine.Debug.Log("[MelsavelKV2-v188] ORIGINAL USER KV-2.obj loaded unchanged: "+hullOrigin.transform.childCount+" hull meshes, "+turretParts+" rotating turret meshes. Green hull/turret, black source tracks.");
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelKV2-v188] Original model import failed: "+e);UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// Wrappers with fixed offsets around CreateHullTurretInstance.
    /// </summary>
    public static GameObject CreateIS2Instance() => CreateHullTurretInstance("Pub027_IS2","Pub027_IS2Hull.obj","Pub027_IS2Turret.obj",new Vector3(-.0013227f,1.472488f,.8016409f),new Vector3(.0095463f,.2627645f,5.0584965f));
    public static GameObject CreatePantherGInstance() => CreateHullTurretInstance("Pub020_PantherD","Pub020_PantherHull.obj","Pub020_PantherTurret.obj",new Vector3(-.0001864f,1.6398506f,-.1144038f),new Vector3(.0004169f,.3431516f,4.745642f));
    /// <summary>
    /// If the first file set fails, it logs a warning and tries a second set, which can also return
    /// null.
    /// </summary>
    public static GameObject CreateTigerIIInstance() {
        var visual=CreateHullTurretInstance("TigerIIHenschelUserFBX_v191","TigerII191Hull.obj","TigerII191Turret.obj",new Vector3(.1f,1.7f,-.44f),new Vector3(0,.62f,6.18f));
        if(visual!=null){UnityEngine.Debug.Log("[MelsavelTigerII-v191] User-supplied Henschel FBX model loaded: real turret, long cannon, road wheels, track meshes and original camouflage texture.");return visual;}
        UnityEngine.Debug.LogWarning("[MelsavelTigerII-v191] Model unavailable, using v190 Tiger II visual fallback.");
        return CreateHullTurretInstance("TigerII","TigerIIHull.obj","TigerIITurret.obj",new Vector3(0,1.65f,.25f),new Vector3(0,.55f,5.02f));
    }
    /// <summary>
    /// Wrappers with fixed offsets; the PanzerII and Panzer38t labels also trigger the extra
    /// markers in CreateHullTurretInstance.
    /// </summary>
    public static GameObject CreateTigerIInstance() => CreateHullTurretInstance("Pub017_TigerI","Pub017_TigerIHull.obj","Pub017_TigerITurret.obj",new Vector3(.0197535f,1.7297006f,.0775491f),new Vector3(-.0197535f,.5002994f,4.192451f));
    public static GameObject CreatePanzerIIInstance() {
        return CreateHullTurretInstance("PanzerII","V417_P2Hull.obj","V417_P2Turret.obj",new Vector3(.11674349f,1.1336104f,.18891647f),new Vector3(.20446338f,.14315367f,1.2854869f));
    }
    /// <summary>
    /// Logs only on success.
    /// </summary>
    public static GameObject CreatePanzerIIIInstance() { var visual=CreateHullTurretInstance("PanzerIII_BennetGltf_v158","Panzer3Hull.obj","Panzer3Turret.obj",new Vector3(0f,1.55f,0f),new Vector3(.076f,.296f,2.574f)); if(visual!=null)UnityEngine.Debug.Log("[MelsavelP3-v158] NEW user glTF Panzer III Ausf. J mesh loaded: 26 source parts, separate hull/turret, 4.9s reload unchanged."); return visual; }
    public static GameObject CreatePanzer38tInstance() {
        return CreateHullTurretInstance("Panzer38t","V417_P38Hull.obj","V417_P38Turret.obj",new Vector3(0,1.3804255f,.32825083f),new Vector3(0,.22186974f,1.9243999f));
    }
    public static GameObject CreateCharB1BisInstance() {
        return CreateHullTurretInstance("CharB1Bis","CharB1BisHull.obj","CharB1BisTurret.obj",new Vector3(0f,1.92f,.4f),new Vector3(0f,.295f,1.77f));
    }
    public static GameObject CreateMatildaIIInstance() {
        return CreateHullTurretInstance("MatildaII","MatildaIIHull.obj","MatildaIITurret.obj",new Vector3(0f,1.57f,.18f),new Vector3(.015f,.36f,2.62f));
    }
    /// <summary>
    /// Builds a static base and a GunPivot that carries the gun mesh, so the gun can rotate without
    /// moving the base. Either file missing returns null after a warning.
    /// </summary>
    public static GameObject CreateMGEmplacementInstance() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string baseObj=Path.Combine(folder,"MGEmplacementBase.obj");
        string gunObj=Path.Combine(folder,"MGEmplacementGun.obj");
        if(!File.Exists(baseObj)||!File.Exists(gunObj)) {
            UnityEngine.Debug.LogWarning("[MelsavelMG] Missing emplacement OBJ model files in "+folder);
            return null;
        }
        GameObject root=null;
        try {
            root=new GameObject("MelsavelMGEmplacementPrefab");
            var baseHolder=new GameObject("EmplacementBase");baseHolder.transform.SetParent(root.transform,false);
            if(!PopulateMesh(baseObj,baseHolder.transform)){UnityEngine.Object.Destroy(root);return null;}
            var pivot=new GameObject("GunPivot");pivot.transform.SetParent(root.transform,false);pivot.transform.localPosition=new Vector3(0f,1.18f,.72f);
            var gunHolder=new GameObject("GunMesh");gunHolder.transform.SetParent(pivot.transform,false);
            if(!PopulateMesh(gunObj,gunHolder.transform)){UnityEngine.Object.Destroy(root);return null;}
            return root;
        } catch(System.Exception e) {
            UnityEngine.Debug.LogError("[MelsavelMG] OBJ load failed: "+e);
            if(root!=null)UnityEngine.Object.Destroy(root);
            return null;
        }
    }
    /// <summary>
    /// gunType "QF17" or "Pak40" selects its own base and gun files; any other value uses the ATGun
    /// files. For example, "Pak40" picks Pak40Base.obj and Pak40Gun.obj, replaced by
    /// CrewArt411_PakBase.obj and CrewArt411_PakGun.obj when both of those exist. There is no
    /// try/catch, so parse exceptions reach the caller.
    /// </summary>
    public static GameObject CreateATGunInstance0931271(string gunType="Legacy") {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string prefix=gunType=="QF17"?"QF17":gunType=="Pak40"?"Pak40":"ATGun";
        string baseObj=Path.Combine(folder,prefix+"Base.obj");
        string gunObj=Path.Combine(folder,prefix+"Gun.obj");
        string artPrefix=gunType=="QF17"?"CrewArt411_QF":gunType=="Pak40"?"CrewArt411_Pak":null;
        if(artPrefix!=null){string artBase=Path.Combine(folder,artPrefix+"Base.obj"),artGun=Path.Combine(folder,artPrefix+"Gun.obj");if(File.Exists(artBase)&&File.Exists(artGun)){baseObj=artBase;gunObj=artGun;}}
        // The message names the base file when it is missing, otherwise the gun file.
        if(!File.Exists(baseObj)||!File.Exists(gunObj)){UnityEngine.Debug.LogError("[MelsavelAT93] "+gunType+" gun model missing: "+(!File.Exists(baseObj)?baseObj:gunObj)+"; rerun BUILD_AND_INSTALL.ps1 from this complete ZIP.");return null;}
        var root=new GameObject("Melsavel_AT_Gun_Stationary_71");
        var carriage=new GameObject("AT_Carriage");carriage.transform.SetParent(root.transform,false);
        if(!PopulateMesh(baseObj,carriage.transform)){UnityEngine.Object.Destroy(root);return null;}
        // Traverse turns the gun about y; Elevation, its child, pitches the gun without moving the
        // carriage.
        var traverse=new GameObject("AT_Traverse");traverse.transform.SetParent(root.transform,false);traverse.transform.localPosition=new Vector3(0f,1.3f,.18f);
        var elevation=new GameObject("AT_Elevation");elevation.transform.SetParent(traverse.transform,false);elevation.transform.localPosition=new Vector3(0f,.03f,.2f);
        if(!PopulateMesh(gunObj,elevation.transform)){UnityEngine.Object.Destroy(root);return null;}
        return root;
    }
    /// <summary>
    /// Three meshes sit in a tripod, traverse and elevation chain; all three files must exist. A
    /// missing face set throws, and the catch destroys the partial root.
    /// </summary>
    public static GameObject CreateLightAACrewModelInstance() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string baseObj=Path.Combine(folder,"LightAACrewBase.obj");
        string traverseObj=Path.Combine(folder,"LightAACrewTraverse.obj");
        string gunObj=Path.Combine(folder,"LightAACrewGun.obj");
        if(!File.Exists(baseObj)||!File.Exists(traverseObj)||!File.Exists(gunObj)){UnityEngine.Debug.LogError("[MelsavelLightAA] v58 visible OBJ model files missing from "+folder);return null;}
        GameObject root=null;
        try{
            root=new GameObject("Melsavel_LightAA_Imported_3D_Model");
            var baseHolder=new GameObject("LightAA_TripodModel");baseHolder.transform.SetParent(root.transform,false);
            if(!PopulateMesh(baseObj,baseHolder.transform))throw new Exception("Light AA tripod OBJ had no faces");
            // This transform is the 360-degree heading. The gun/mantlet
            // pitch remains on a separate child so elevation cannot cause
            // the base to pitch while rotating.
            var traverse=new GameObject("LightAA_360DegreeTraverse").transform;traverse.SetParent(root.transform,false);traverse.localPosition=new Vector3(0f,1.43f,0f);
            var traverseHolder=new GameObject("LightAA_TraverseModel");traverseHolder.transform.SetParent(traverse,false);
            if(!PopulateMesh(traverseObj,traverseHolder.transform))throw new Exception("Light AA traverse OBJ had no faces");
            // The elevation offset is relative to the traverse, so the pitch axis turns with the
            // heading.
            var elevation=new GameObject("LightAA_Elevation").transform;elevation.SetParent(traverse,false);elevation.localPosition=new Vector3(0f,.08f,.12f);
            var gunHolder=new GameObject("LightAA_VisibleGunModel");gunHolder.transform.SetParent(elevation,false);
            if(!PopulateMesh(gunObj,gunHolder.transform))throw new Exception("Light AA gun OBJ had no faces");
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelLightAA] Visible gun OBJ load failed: "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// The same chain for a mortar: base, a yaw node carrying the bipod mesh, and a pitch child of
    /// the yaw carrying the tube.
    /// </summary>
    public static GameObject CreateCrewMortarModelInstance() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string baseObj=Path.Combine(folder,"CrewMortarBase.obj");
        string traverseObj=Path.Combine(folder,"CrewMortarTraverse.obj");
        string tubeObj=Path.Combine(folder,"CrewMortarTube.obj");
        if(!File.Exists(baseObj)||!File.Exists(traverseObj)||!File.Exists(tubeObj)){UnityEngine.Debug.LogError("[MelsavelMortar60] One or more 3D mortar meshes are missing in "+folder);return null;}
        GameObject root=null;
        try{
            root=new GameObject("Melsavel_CrewMortar_Imported3DModel60");
            var baseHolder=new GameObject("MortarBase3D").transform;baseHolder.SetParent(root.transform,false);if(!PopulateMesh(baseObj,baseHolder))throw new Exception("Empty mortar base mesh");
            var traverse=new GameObject("MortarYaw").transform;traverse.SetParent(root.transform,false);traverse.localPosition=new Vector3(0,.54f,0);
            var bipod=new GameObject("MortarBipod3D").transform;bipod.SetParent(traverse,false);if(!PopulateMesh(traverseObj,bipod))throw new Exception("Empty mortar bipod mesh");
            var pitch=new GameObject("MortarPitch").transform;pitch.SetParent(traverse,false);pitch.localPosition=new Vector3(0,.08f,.05f);
            var tube=new GameObject("MortarTube3D").transform;tube.SetParent(pitch,false);if(!PopulateMesh(tubeObj,tube))throw new Exception("Empty mortar tube mesh");
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelMortar60] 3D model load failed: "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// fw190 takes precedence over spitfire when both are true; with neither set, the Bf109 files
    /// are used. The propeller pivot sits 4.3 units (430/100f) forward on the centerline, so
    /// spinning it turns the propeller about its own axis.
    /// </summary>
    public static GameObject CreateBf109Instance(bool spitfire=false,bool fw190=false) {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string air=Path.Combine(folder,fw190?"Fw190Airframe.obj":(spitfire?"SpitfireAirframe.obj":"Bf109Airframe.obj"));
        string prop=Path.Combine(folder,fw190?"Fw190Propeller.obj":(spitfire?"SpitfirePropeller.obj":"Bf109Propeller.obj"));
        if(!File.Exists(air)||!File.Exists(prop)){UnityEngine.Debug.LogWarning("[MelsavelFighter] Missing Bf 109 model files under "+folder);return null;}
        GameObject root=null;
        try{
            root=new GameObject(fw190?"Melsavel_Fw190_A_Fighter":(spitfire?"Melsavel_Spitfire_Fighter":"Melsavel_Bf109_Fighter"));
            var airframe=new GameObject("Airframe");airframe.transform.SetParent(root.transform,false);
            if(!PopulateMesh(air,airframe.transform)){UnityEngine.Object.Destroy(root);return null;}
            var pivot=new GameObject("PropellerPivot");pivot.transform.SetParent(root.transform,false);pivot.transform.localPosition=new Vector3(0f,0.000f,430f/100f);
            if(!PopulateMesh(prop,pivot.transform)){UnityEngine.Object.Destroy(root);return null;}
            return root;
        }catch(System.Exception e){UnityEngine.Debug.LogError("[MelsavelFighter] OBJ import failed: "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// Same airframe and propeller layout as CreateBf109Instance, with the pivot 4.47 units
    /// forward.
    /// </summary>
    public static GameObject CreateYak3Instance() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models");
        string air=Path.Combine(folder,"Yak3Airframe.obj"),prop=Path.Combine(folder,"Yak3Propeller.obj");
        if(!File.Exists(air)||!File.Exists(prop)){UnityEngine.Debug.LogError("[MelsavelYak3-v183] Missing Yak-3 OBJ model in "+folder);return null;}
        GameObject root=null;
        try{
            root=new GameObject("Melsavel_Yak3_Soviet_Fighter_v183");
            var airframe=new GameObject("Yak3Airframe").transform;airframe.SetParent(root.transform,false);
            if(!PopulateMesh(air,airframe))throw new Exception("Yak-3 airframe mesh empty");
            var pivot=new GameObject("PropellerPivot").transform;pivot.SetParent(root.transform,false);pivot.localPosition=new Vector3(0,0,447f/100f);
            if(!PopulateMesh(prop,pivot))throw new Exception("Yak-3 propeller mesh empty");
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelYak3-v183] Model import failed: "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// Adds a primitive cylinder as a nose cannon. Unity's cylinder is 2 units long along y and 1
    /// unit wide, so the 90-degree x rotation points it along +z, and the scale gives a tube 0.74
    /// long and 0.17 wide.
    /// </summary>
    private static void AddMe262NoseCannon(Transform root) {
        if(root==null)return;
        if(me262NoseMetal==null){
            var shader=Shader.Find("Standard");
            if(shader==null)shader=Shader.Find("Unlit/Color");
            // If neither shader is found the material stays null, and the cylinder keeps its
            // default material.
            if(shader!=null){me262NoseMetal=new Material(shader);me262NoseMetal.color=new Color(.26f,.28f,.31f,1f);}
        }
        var barrel=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        barrel.name="Me262_Short_30mm_NoseCannon_Visual";
        barrel.transform.SetParent(root,false);
        // A slightly protruding cannon tube just below the nose on the
        // centerline.
        barrel.transform.localPosition=new Vector3(0f,-.045f,5.07f);
        barrel.transform.localRotation=Quaternion.Euler(90f,0,0);
        barrel.transform.localScale=new Vector3(.17f,.37f,.17f);
        // The collider is removed so the visual takes no part in physics.
        var collider=barrel.GetComponent<Collider>();if(collider!=null)UnityEngine.Object.Destroy(collider);
        var renderer=barrel.GetComponent<Renderer>();
        if(renderer!=null&&me262NoseMetal!=null)renderer.sharedMaterial=me262NoseMetal;
    }
    /// <summary>
    /// A single airframe mesh plus the primitive nose cannon, both placed directly under the root.
    /// </summary>
    public static GameObject CreateMe262Instance() {
        string path=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location),"Models","Me262Airframe.obj");
        if(!File.Exists(path)){UnityEngine.Debug.LogError("[MelsavelMe262] Missing imported twin-jet model: "+path);return null;}
        GameObject root=null;
        try{
            root=new GameObject("Melsavel_Me262_TwinJet_Visual");
            var visual=new GameObject("Me262Airframe");visual.transform.SetParent(root.transform,false);
            if(!PopulateMesh(path,visual.transform))throw new Exception("Me 262 OBJ has no mesh faces");
            AddMe262NoseCannon(root.transform);
            return root;
        }catch(Exception e){UnityEngine.Debug.LogError("[MelsavelMe262] 3D model import failed: "+e);if(root!=null)UnityEngine.Object.Destroy(root);return null;}
    }
    /// <summary>
    /// Builds a Sherman with a hull, a TurretPivot at the turret ring, and a turret mesh and muzzle
    /// under the pivot. firstLog is shared by the missing-file warning and the success message, so
    /// only the first of either is logged.
    /// </summary>
    public static GameObject CreateInstance() {
        string folder=Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location), "Models");
        if (!File.Exists(Path.Combine(folder,"ShermanHull.obj"))||!File.Exists(Path.Combine(folder,"ShermanTurret.obj"))) {
            if (!firstLog) { firstLog=true; UnityEngine.Debug.LogWarning("[MelsavelTanksV040] Missing Sherman OBJ files under "+folder); }
            return null;
        }
        try {
        var root=new GameObject("ShermanPrefab");
        var hull=new GameObject("Hull"); hull.transform.SetParent(root.transform,false);
        if(!PopulateMesh(Path.Combine(folder,"ShermanHull.obj"),hull.transform)) { UnityEngine.Object.Destroy(root); return null; }
        var pivot=new GameObject("TurretPivot"); pivot.transform.SetParent(root.transform,false);
        // OBJ has separate hull/turret; the pivot sits at the turret ring.
        pivot.transform.localPosition=new Vector3(0f,1.79f,-.13f);
        var turret=new GameObject("TurretMesh"); turret.transform.SetParent(pivot.transform,false);
        if(!PopulateMesh(Path.Combine(folder,"ShermanTurret.obj"),turret.transform)) { UnityEngine.Object.Destroy(root); return null; }
        var muzzle=new GameObject("VisualMuzzlePoint"); muzzle.transform.SetParent(pivot.transform,false);
        // The muzzle is a child of the pivot, so it follows turret rotation.
        muzzle.transform.localPosition=new Vector3(0f,.41f,3.36f);
        if(!firstLog) { firstLog=true; UnityEngine.Debug.Log("[MelsavelTanksV040] Direct OBJ Sherman imported with no Unity Editor needed."); }
        return root;
        } catch(Exception e) { UnityEngine.Debug.LogError("[MelsavelTanksV040] Direct OBJ import failed: "+e); return null; }
    }
}
}
