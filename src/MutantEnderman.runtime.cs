/*
 * Reads a custom binary model file and its PNG texture into shared node, mesh, clip and material
 * data, then builds model hierarchies from that data. Load must succeed before Create, which
 * throws while no nodes are loaded. The animator reads the static Nodes and Clips. Every created
 * instance shares the same meshes and the same material.
 */
using System; using System.IO; using UnityEngine;
namespace MutantEndermanV81 {
internal static class EndermanRuntimeVisual {
 internal sealed class NodeData { internal string name; internal int parent; internal int mesh; internal Vector3 position, scale; internal Quaternion rotation; }
 internal sealed class TrackData { internal int node; internal int property; internal float[] times; internal Vector4[] values; }
 internal sealed class ClipData { internal string name; internal float duration; internal TrackData[] tracks; }
 static NodeData[] nodes; static Mesh[] meshes; static Material sharedMaterial;
 internal static ClipData[] Clips { get; private set; }
 internal static NodeData[] Nodes { get { return nodes; } }
 internal static void Load(string directory) {
  // Repeat calls do nothing once nodes and the material have been published.
  if(nodes!=null&&sharedMaterial!=null) return;
  // If the texture step threw on an earlier call, nodes are set but the material is not, so a
  // later call parses the model again.
  string model=Path.Combine(directory,"mutantenderman.model"); string texturePath=Path.Combine(directory,"MutantEnderman_Texture.png");
  if(!File.Exists(model)||!File.Exists(texturePath)) throw new FileNotFoundException("Runtime model/texture missing in "+directory);
  using(BinaryReader r=new BinaryReader(File.OpenRead(model))){
   // The header is four characters, MEND, followed by an Int32 version that must be 1.
   if(new string(r.ReadChars(4))!="MEND"||r.ReadInt32()!=1) throw new InvalidDataException("Unsupported Mutant Enderman runtime model format");
   int nodeCount=r.ReadInt32(); if(nodeCount<1||nodeCount>2000) throw new InvalidDataException("Invalid node count");
   NodeData[] nodeData=new NodeData[nodeCount];
   for(int i=0;i<nodeCount;i++) nodeData[i]=new NodeData{name=r.ReadString(),parent=r.ReadInt32(),mesh=r.ReadInt32(),position=ReadVector3(r),rotation=ReadQuaternion(r),scale=ReadVector3(r)};
   int meshCount=r.ReadInt32(); if(meshCount<1||meshCount>1000) throw new InvalidDataException("Invalid mesh count");
   Mesh[] meshData=new Mesh[meshCount];
   for(int mi=0;mi<meshCount;mi++){
    int vc=r.ReadInt32(); if(vc<3||vc>300000) throw new InvalidDataException("Invalid vertex count");
    Vector3[] verts=new Vector3[vc]; Vector3[] normals=new Vector3[vc]; Vector2[] uv=new Vector2[vc];
    for(int v=0;v<vc;v++) verts[v]=ReadVector3(r); for(int n=0;n<vc;n++) normals[n]=ReadVector3(r); for(int t=0;t<vc;t++) uv[t]=new Vector2(r.ReadSingle(),r.ReadSingle());
    int tc=r.ReadInt32(); if(tc<3||tc>1000000||tc%3!=0) throw new InvalidDataException("Invalid triangle count");
    int[] tri=new int[tc]; for(int i=0;i<tc;i++) tri[i]=r.ReadInt32();
    // Mesh indices default to 16 bits, so vertex counts above 65535 switch to 32-bit indices.
    Mesh m=new Mesh(); m.name="MutantEnderman_Mesh_"+mi; if(vc>65535) m.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32; m.vertices=verts; m.normals=normals; m.uv=uv; m.triangles=tri; m.RecalculateBounds(); meshData[mi]=m;
   }
   int clipCount=r.ReadInt32(); if(clipCount!=9) throw new InvalidDataException("Expected 9 animation clips, got "+clipCount);
   ClipData[] clipData=new ClipData[clipCount];
   for(int c=0;c<clipCount;c++){
    ClipData clip=new ClipData{name=r.ReadString(),duration=r.ReadSingle()};int trackCount=r.ReadInt32();if(trackCount<0||trackCount>1000)throw new InvalidDataException("Invalid track count");clip.tracks=new TrackData[trackCount];
    // Property 0 is position, 1 rotation and 2 scale; only rotations read a fourth float, and
    // position and scale keys keep w at 0.
    for(int k=0;k<trackCount;k++){TrackData tr=new TrackData{node=r.ReadInt32(),property=r.ReadByte()};int kc=r.ReadInt32();if(tr.node<0||tr.node>=nodeCount||tr.property>2||kc<1||kc>200000)throw new InvalidDataException("Invalid animation track");tr.times=new float[kc];tr.values=new Vector4[kc];for(int i=0;i<kc;i++){tr.times[i]=r.ReadSingle();Vector4 v=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),0);if(tr.property==1)v.w=r.ReadSingle();tr.values[i]=v;}clip.tracks[k]=tr;}
    clipData[c]=clip;
   }
   // Any unread bytes mean the layout was misread. The parsed arrays are published only after the
   // whole file has been checked, so a throw leaves earlier data in place.
   if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("Trailing model data, possible format mismatch");
   nodes=nodeData; meshes=meshData; Clips=clipData;
  }
  // The 2x2 size is replaced by the decoded image. Point filtering and clamping leave texels
  // unblended.
  byte[] png=File.ReadAllBytes(texturePath); Texture2D tex=new Texture2D(2,2,TextureFormat.RGBA32,false);
  if(!ImageConversion.LoadImage(tex,png,false)) throw new InvalidDataException("Failed to decode Enderman texture PNG");
  tex.filterMode=FilterMode.Point;tex.wrapMode=TextureWrapMode.Clamp;tex.name="MutantEnderman_Texture";
  // Shaders are tried in order: HDRP lit, HDRP unlit, then the built-in Standard and Unlit/Texture
  // shaders.
  Shader shader=Shader.Find("HDRP/Lit")??Shader.Find("HDRP/Unlit")??Shader.Find("Standard")??Shader.Find("Unlit/Texture");if(shader==null)throw new InvalidOperationException("Could not find a compatible Unity shader");
  // Each property is set only if the chosen shader has it, so the same code covers the HDRP and
  // built-in shaders.
  sharedMaterial=new Material(shader); sharedMaterial.name="MutantEnderman_Material"; if(sharedMaterial.HasProperty("_BaseColorMap")) sharedMaterial.SetTexture("_BaseColorMap",tex); if(sharedMaterial.HasProperty("_MainTex")) sharedMaterial.SetTexture("_MainTex",tex); if(sharedMaterial.HasProperty("_BaseColor")) sharedMaterial.SetColor("_BaseColor",Color.white); if(sharedMaterial.HasProperty("_Color")) sharedMaterial.SetColor("_Color",Color.white); if(sharedMaterial.HasProperty("_AlphaCutoffEnable")) sharedMaterial.SetFloat("_AlphaCutoffEnable",1f); if(sharedMaterial.HasProperty("_AlphaCutoff")) sharedMaterial.SetFloat("_AlphaCutoff",.05f); if(sharedMaterial.HasProperty("_Cutoff")) sharedMaterial.SetFloat("_Cutoff",.05f); if(sharedMaterial.HasProperty("_CullMode")) sharedMaterial.SetFloat("_CullMode",0f); if(sharedMaterial.HasProperty("_DoubleSidedEnable")) sharedMaterial.SetFloat("_DoubleSidedEnable",1f); sharedMaterial.EnableKeyword("_ALPHATEST_ON");sharedMaterial.EnableKeyword("_DOUBLESIDED_ON");
 }
 internal static GameObject Create(Transform parent) {
  if(nodes==null) throw new InvalidOperationException("Load runtime model before creating enemies");
  // The root's scale and height offset apply to the whole model.
  GameObject root=new GameObject("MutantEndermanVisual"); root.transform.SetParent(parent,false); root.transform.localScale=Vector3.one*.8750591f; root.transform.localPosition=new Vector3(0,.01065873f,0);
  Transform[] transforms=new Transform[nodes.Length];
  // Every node is first placed under the root so that a node whose parent index is negative stays
  // a root child.
  for(int i=0;i<nodes.Length;i++){NodeData n=nodes[i];GameObject g=new GameObject(n.name);transforms[i]=g.transform;g.transform.SetParent(root.transform,false);g.transform.localPosition=n.position;g.transform.localRotation=n.rotation;g.transform.localScale=n.scale;if(n.mesh>=0){g.AddComponent<MeshFilter>().sharedMesh=meshes[n.mesh];g.AddComponent<MeshRenderer>().sharedMaterial=sharedMaterial;}}
  // Reparenting without keeping world position preserves each node's stored local transform
  // relative to its real parent.
  for(int i=0;i<nodes.Length;i++)if(nodes[i].parent>=0)transforms[i].SetParent(transforms[nodes[i].parent],false);
  // Adding the runtime animator makes its Start run Bind against this hierarchy.
  Animator animator=root.AddComponent<Animator>();animator.applyRootMotion=false;root.AddComponent<EndermanRuntimeAnimator>();return root;
 }
 static Vector3 ReadVector3(BinaryReader r) {return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
 static Quaternion ReadQuaternion(BinaryReader r) {return new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
}}
