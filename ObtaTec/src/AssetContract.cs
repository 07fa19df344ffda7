/*
 * Describes one expected weapon asset set and checks that loaded data matches it exactly. Validate
 * checks the serialized record's identity strings and fixed mesh counts, and checks that each
 * digest field is 64 uppercase hex characters. RequireMesh and RequireAura then compare live
 * meshes, aura children, particle and trail settings, and material tint against those fields and
 * constants. The hash helpers emit uppercase hex SHA-256 with no separators, so stored digests
 * must use that format. Every failed check throws InvalidOperationException rather than returning
 * a flag.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace ObtaTec {
  [Serializable]
  public sealed class AssetContract {
    /// <summary>
    /// Serialized digest fields. Validate accepts each one only as 64 uppercase hex characters, the
    /// form Hash produces.
    /// </summary>
    public string itemId,visualPrefab,visualAssetPath,iconAssetPath,sourceSha256,bundleSha256,meshVertexSha256,meshTriangleSha256;
    public int vertices,triangles;
    public string auraAssetPath,auraVertexSha256,auraTriangleSha256;
    /// <summary>
    /// Expected identity values. Validate compares the serialized strings against these with
    /// ordinal equality.
    /// </summary>
    public const string ItemId="ObtaTec",VisualPrefab="JesterBattleaxeVisual",IconName="JesterBattleaxeIcon",VisualAssetPath="assets/jester/jesterbattleaxevisual.prefab",IconAssetPath="assets/jester/jesterbattleaxeicon.asset",AuraPrefab="JesterBladeAuraDarkPurple",AuraAssetPath="assets/jester/jesterbladeauradarkpurple.prefab";
    /// <summary>
    /// BitConverter yields pairs like "3F-A0". Removing the dashes leaves 64 uppercase hex
    /// characters for the 32-byte digest.
    /// </summary>
    public static string Hash(byte[] bytes) { using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-",""); }
    /// <summary>
    /// Hashes the file as a stream, so a large bundle is not read wholly into memory first.
    /// </summary>
    public static string FileHash(string path) { using(FileStream s=File.OpenRead(path)) using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-",""); }
    /// <summary>
    /// Flattens each vertex into x, y, z floats and hashes their raw bytes, 12 per vertex, so any
    /// bit difference in a coordinate changes the digest. An empty array hashes zero bytes.
    /// </summary>
    public static string VertexHash(Vector3[] vertices) { var f=new float[vertices.Length*3]; for(int i=0;i<vertices.Length;i++){ f[3*i]=vertices[i].x;f[3*i+1]=vertices[i].y;f[3*i+2]=vertices[i].z;} var b=new byte[f.Length*4]; Buffer.BlockCopy(f,0,b,0,b.Length); return Hash(b); }
    /// <summary>
    /// Hashes the raw 4-byte indices in order, so the same triangles listed in a different order
    /// give a different digest.
    /// </summary>
    public static string TriangleHash(int[] triangles) { var b=new byte[triangles.Length*4]; Buffer.BlockCopy(triangles,0,b,0,b.Length); return Hash(b); }
    /// <summary>
    /// Only the shape of the digests is checked here. Their values are compared against live assets
    /// in RequireMesh and RequireAura.
    /// </summary>
    public void Validate() { if(itemId!=ItemId||visualPrefab!=VisualPrefab||vertices!=10906||triangles!=7840||visualAssetPath!=VisualAssetPath||iconAssetPath!=IconAssetPath||auraAssetPath!=AuraAssetPath||!Hex(sourceSha256)||!Hex(bundleSha256)||!Hex(meshVertexSha256)||!Hex(meshTriangleSha256)||!Hex(auraVertexSha256)||!Hex(auraTriangleSha256)) throw new InvalidOperationException("Jester asset contract incomplete or wrong identity"); }
    /// <summary>
    /// Lowercase hex fails this check because Hash emits uppercase.
    /// </summary>
    static bool Hex(string value) { if(value==null||value.Length!=64) return false; foreach(char c in value) if(!((c>='0'&&c<='9')||(c>='A'&&c<='F'))) return false; return true; }
    /// <summary>
    /// The triangles field counts triangles, while mesh.triangles holds three indices per triangle,
    /// hence the factor of three. The mesh must be readable because vertices and indices are read
    /// back for hashing.
    /// </summary>
    public void RequireMesh(Mesh mesh) { if(!mesh||!mesh.isReadable||mesh.vertexCount!=vertices||mesh.triangles.Length!=triangles*3||VertexHash(mesh.vertices)!=meshVertexSha256||TriangleHash(mesh.triangles)!=meshTriangleSha256) throw new InvalidOperationException("Exact Jester custom mesh unavailable"); }
    public void RequireAura(GameObject aura) {
      // Rejects any collider, rigidbody, animator, script or light anywhere under the aura. It
      // also requires exactly three direct children.
      if(!aura||aura.name!=AuraPrefab||aura.transform.childCount!=3||aura.GetComponentsInChildren<Collider>(true).Length!=0||aura.GetComponentsInChildren<Rigidbody>(true).Length!=0||aura.GetComponentsInChildren<Animator>(true).Length!=0||aura.GetComponentsInChildren<MonoBehaviour>(true).Length!=0||aura.GetComponentsInChildren<Light>(true).Length!=0) throw new InvalidOperationException("Exact cosmetic aura required");
      string[] roles={"BladePulse","BladeWisps","BladeSwingTrail"};
      // Find looks up direct children by name, so each role must be an immediate child.
      foreach(string role in roles) if(!aura.transform.Find(role)) throw new InvalidOperationException("Aura child identity absent");
      Mesh mesh=aura.transform.Find("BladePulse").GetComponent<MeshFilter>().sharedMesh;
      // Unlike RequireMesh, these counts are literals rather than serialized fields. 8094 indices
      // means 2698 triangles.
      if(!mesh||!mesh.isReadable||mesh.vertexCount!=10906||mesh.triangles.Length!=8094||VertexHash(mesh.vertices)!=auraVertexSha256||TriangleHash(mesh.triangles)!=auraTriangleSha256) throw new InvalidOperationException("Exact blade aura geometry required");
      ParticleSystem[] particles=aura.GetComponentsInChildren<ParticleSystem>(true);
      TrailRenderer[] trails=aura.GetComponentsInChildren<TrailRenderer>(true); Renderer[] renderers=aura.GetComponentsInChildren<Renderer>(true);
      // Float settings use exact equality, so serialized values must match bit for bit. The trail
      // must be authored with emitting switched off.
      if(particles.Length!=1||trails.Length!=1||renderers.Length!=3||particles[0].main.maxParticles!=32||particles[0].emission.rateOverTime.constant!=12f||trails[0].time!=0.16f||trails[0].emitting) throw new InvalidOperationException("Bounded cosmetic aura settings differ");
      foreach(Renderer item in renderers) { Material material=item.sharedMaterial; if(!material||!material.shader||material.shader.name!="Torvedor/JesterDarkPurpleAura"||!material.shader.isSupported) throw new InvalidOperationException("Dark purple shader unavailable");
        // In linear color space the expected color is converted to linear and back to gamma, so
        // the comparison includes any rounding from that round trip.
        Color actual=material.GetColor("_AuraTint"); Color expected=new Color(66f/255f,16f/255f,107f/255f,1f); if(QualitySettings.activeColorSpace==ColorSpace.Linear) expected=expected.linear.gamma;
        // RGB must match exactly, while alpha only has to lie in (0, 1].
        if(actual.r!=expected.r||actual.g!=expected.g||actual.b!=expected.b||actual.a<=0f||actual.a>1f) throw new InvalidOperationException("Dark purple material identity differs space="+QualitySettings.activeColorSpace+" actual="+actual.ToString("G9")+" expected="+expected.ToString("G9")); }
      // Only the BladePulse material is checked for this cull value; the other renderers are not.
      if(aura.transform.Find("BladePulse").GetComponent<Renderer>().sharedMaterial.GetFloat("_Cull")!=1f) throw new InvalidOperationException("Aura must draw outside blade silhouette; face tint prohibited");
    }
  }
}
