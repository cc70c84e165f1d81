/*
 * Parses a binary Blade rig and builds posed, animated Unity objects from it. The constructor
 * reads a fixed sequence after the "BLD1" header: coatings, joints, shapes with per-vertex data
 * and surfaces, then named clips. Attach builds a transform tree under a new root and lazily
 * creates the shared materials and meshes through EnsureMeshes. It then adds skinned or static
 * renderers and returns a BladeVisual. Each BladeVisual keeps its own playback phase, interpolates
 * stored frames in Apply, and can cross-fade when the gait changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BladeAlpha;

// Loads a Blade rig file: the skeleton, mesh corners with material assignments
// and per-frame local transforms for each clip. The loader rebuilds topology,
// creates the materials, binds props to their animation anchors and plays the
// stored poses.
internal sealed class BladeRig
{
  /// <summary>
  /// Every joint's parent has a lower index, so walking this array in order always meets a parent
  /// before its children.
  /// </summary>
  private readonly Joint[] bones;
  private readonly Shape[] shapes;
  private readonly Coating[] coatings;
  private Material[] materials;
  private Mesh[] meshes;
  /// <summary>
  /// Each frame holds bones.Length+2 poses; the last two drive the katana and saya anchors. A
  /// duplicate clip name makes Dictionary.Add throw.
  /// </summary>
  private readonly Dictionary<string, Pose[][]> clips = [];

  public BladeRig(string path)
  {
    using var input = new BinaryReader(System.IO.File.OpenRead(path));
    // Any other four-byte header is rejected before a section is read.
    if(Encoding.ASCII.GetString(input.ReadBytes(4)) != "BLD1") throw new InvalidDataException("Unsupported Blade rig data");
    coatings = new Coating[ReadCount(input, 256)];
    for(var i=0;i<coatings.Length;i++){
      var name=ReadString(input); var color=ReadColor(input); float metallic=input.ReadSingle(), roughness=input.ReadSingle();
      // Emission is the last colour of each coating record; ReadColor sets the alpha of every
      // colour to 1.
      coatings[i]=new(name,color,metallic,roughness,ReadColor(input));
    }
    bones = new Joint[ReadCount(input, 256)];
    for(var i=0;i<bones.Length;i++) {
      var name=ReadString(input); var parent=input.ReadInt32();
      // The parent must be an earlier joint or -1 for a root. For example, joint 3 naming parent 3
      // or 5 is rejected, so Attach can always find the parent node already built.
      if(parent>=i || parent < -1) throw new InvalidDataException($"Invalid parent for {name}: {parent}");
      bones[i]=new(name,parent,new(input));
    }
    shapes = new Shape[ReadCount(input, 256)];
    for(var index=0;index<shapes.Length;index++) {
      // A Prop of 0 marks a skinned body shape. A Prop of 1 or 2 parents the shape to node
      // bones.Length or bones.Length+1, the katana or saya anchor.
      var name=ReadString(input); var prop=input.ReadByte(); var vertexCount = ReadCount(input, 100000);
      var surfaceCount   =ReadCount(input, 256);
      var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uv = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
      for(var i=0;i<vertexCount;i++) {
        vertices[i] = ReadVector(input); normals[i] = ReadVector(input); uv[i] = new(input.ReadSingle(), input.ReadSingle());
        weights[i] = new BoneWeight{ boneIndex0=input.ReadUInt16(), boneIndex1=input.ReadUInt16(), boneIndex2=input.ReadUInt16(), boneIndex3=input.ReadUInt16(),
          weight0=input.ReadSingle(), weight1=input.ReadSingle(), weight2=input.ReadSingle(), weight3=input.ReadSingle() };
      }
      var surfaces = new Surface[surfaceCount];
      for(var s=0;s<surfaceCount;s++) {
        // Each surface later becomes one submesh, and its material value indexes the materials
        // built from coatings.
        var material=input.ReadInt32(); var indices=new int[ReadCount(input, 300000)]; for(var i=0;i<indices.Length;i++) indices[i]=input.ReadInt32();
        surfaces[s]=new(material,indices);
      }
      shapes[index]=new(name,prop,vertices,normals,uv,weights,surfaces);
    }
    var clips = ReadCount(input, 100);
    for(var clip=0;clip<clips;clip++) {
      var name = ReadString(input);
      var frames = new Pose[ReadCount(input, 2000)][];
      for(var frame=0;frame<frames.Length;frame++) {
        frames[frame] = new Pose[bones.Length+2];
        for(var node=0;node<frames[frame].Length;node++) frames[frame][node] = new(input);
      }
      this.clips.Add(name,frames);
    }
    // Leftover bytes after the last clip make the whole file invalid.
    if(input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Unexpected bytes after the Blade rig clips");
  }

  internal BladeVisual Attach(Transform parent, bool lobby, int layer, float nativeHeight = 0)
  {
    var root = new GameObject("Blade visual");
    root.transform.SetParent(parent,false);
    // Scale is nativeHeight/3.96, clamped to .52–1.15 when the height exceeds 1, otherwise .83.
    // For example, 3.96 gives 1, and 2 gives .505, which is clamped to .52.
    root.transform.localScale = Vector3.one * (nativeHeight > 1 ? Mathf.Clamp(nativeHeight/3.96f,.52f,1.15f) : .83f);
    var nodes=new Transform[bones.Length+2];
    for(var index=0;index<bones.Length;index++){
      var bone=bones[index];var node=new GameObject(bone.Name).transform;node.SetParent(bone.Parent>=0?nodes[bone.Parent]:root.transform,false);
      bone.Rest.Apply(node);nodes[index]=node;
    }
    // Bind poses are taken while every joint sits at its rest pose and before the anchors exist.
    // Each pose maps root space into a bone's local space, so mesh vertices are expected in root
    // space.
    var bind=nodes.Take(bones.Length).Select(t => t.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
    for(var p=bones.Length;p<nodes.Length;p++)
    {nodes[p]=new GameObject(p==bones.Length?"Katana animation anchor":"Saya animation anchor").transform;nodes[p].SetParent(root.transform,false);}
    // Only the first call, or one after a mesh or material was destroyed, uses these bind poses;
    // later attachments reuse the meshes built earlier.
    EnsureMeshes(bind);
    var renderers=new List<Renderer>();
    try{
      for(var i=0;i<shapes.Length;i++) {
        var shape=shapes[i]; var obj=new GameObject(shape.Name);obj.layer=layer;obj.transform.SetParent(shape.Prop>0?nodes[bones.Length-1+shape.Prop]:root.transform,false);
        Renderer renderer;
        if(shape.Prop>0) {
          var filter=obj.AddComponent<MeshFilter>();filter.sharedMesh=meshes[i];renderer=obj.AddComponent<MeshRenderer>();
        }else {
          var skinned=obj.AddComponent<SkinnedMeshRenderer>();skinned.sharedMesh=meshes[i];skinned.bones=nodes.Take(bones.Length).ToArray();
          // Bounds are a fixed box centred one unit up with size 7×6×7 around nodes[0]; they are
          // not computed from the mesh.
          skinned.quality=SkinQuality.Bone4;skinned.rootBone=nodes[0];skinned.localBounds=new(Vector3.up,new(7,6,7));renderer=skinned;
        }
        renderer.sharedMaterials=shape.Surfaces.Select(s => materials[s.Material]).ToArray();renderers.Add(renderer);
      }
      var visual=new BladeVisual(root.transform,nodes,renderers.ToArray(),lobby,this);
      // A missing "Lobby" clip throws KeyNotFoundException here, which the catch below turns into
      // cleanup.
      visual.Play("Lobby",true);
      return visual;
    }catch{
      // Destroying the root removes every node and renderer made so far before the exception
      // propagates.
      UnityEngine.Object.Destroy(root);throw;
    }
  }

  /// <summary>
  /// Rebuilds everything if any cached mesh or material has been destroyed; Unity's implicit bool
  /// conversion treats destroyed objects as false.
  /// </summary>
  private void EnsureMeshes(Matrix4x4[] bind) {
    // Build the materials and shared meshes once rather than per attachment.
    if(meshes is not null && meshes.All(mesh => mesh) && materials.All(material => material)) return;
    // Prefer the URP lit shader and fall back to the built-in Standard shader.
    var shader=Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
    // Shader.Find returns a real null when a shader is absent, so ?? reaches the fallback.
    if(!shader) throw new InvalidOperationException("Could not locate a lit Unity shader for Blade");
    materials=new Material[coatings.Length];
    for(var i=0;i<coatings.Length;i++){
      var c=coatings[i];var m=new Material(shader){name=c.Name,hideFlags=HideFlags.DontUnloadUnusedAsset};m.color=c.Color;
      // Setting _Cull to 0 turns off face culling. Smoothness is 1 minus roughness, so a roughness
      // of .3 gives .7.
      m.SetColor("_BaseColor",c.Color);m.SetFloat("_Cull",0);m.SetFloat("_Metallic",c.Metallic);m.SetFloat("_Smoothness",1-c.Roughness);
      // Coatings whose name starts with "Kasa" add 64% of their colour to the emission, others
      // 30%. For example, grey (.5,.5,.5) with no stored emission glows at (.15,.15,.15).
      var glow=c.Name.StartsWith("Kasa",StringComparison.Ordinal)?.64f:.30f;Color emission=c.Emission+c.Color*glow;
      // Visor materials get an extra dark-red glow.
      if(c.Name.Contains("visor",StringComparison.OrdinalIgnoreCase)) emission += new Color(.62f,.006f,.035f);
      // The colour sums also add up alpha, so alpha is reset to 1.
      emission.a=1;m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",emission);materials[i]=m;
    }
    meshes=new Mesh[shapes.Length];
    for(var i=0;i<shapes.Length;i++){
      var shape=shapes[i];var mesh=new Mesh{name=shape.Name,vertices=shape.Vertices,normals=shape.Normals,uv=shape.UV,hideFlags=HideFlags.DontUnloadUnusedAsset};
      // Only skinned shapes get weights and bind poses; prop meshes stay rigid under their anchor.
      if(shape.Prop==0){mesh.boneWeights=shape.Weights;mesh.bindposes=bind;}
      mesh.subMeshCount=shape.Surfaces.Length;
      // Bounds are not recalculated for each submesh; a single RecalculateBounds call follows.
      for(var s=0;s<shape.Surfaces.Length;s++)mesh.SetTriangles(shape.Surfaces[s].Indices,s,false);
      mesh.RecalculateBounds();meshes[i]=mesh;
    }
  }

  /// <summary>
  /// Every section count goes through this check, so a negative or oversized value stops parsing
  /// before any array is allocated.
  /// </summary>
  private static int ReadCount(BinaryReader input,int maximum){var value=input.ReadInt32();if(value<0||value>maximum)throw new InvalidDataException($"Invalid resource size {value}");return value;}
  /// <summary>
  /// Strings carry a UInt16 byte-length prefix, so a name holds at most 65535 UTF-8 bytes.
  /// </summary>
  private static string ReadString(BinaryReader input)=>Encoding.UTF8.GetString(input.ReadBytes(input.ReadUInt16()));
  private static Vector3 ReadVector(BinaryReader input)=>new(input.ReadSingle(),input.ReadSingle(),input.ReadSingle());
  private static Color ReadColor(BinaryReader input)=>new(input.ReadSingle(),input.ReadSingle(),input.ReadSingle(),1);

  private readonly struct Pose
  {
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    public readonly Vector3 Scale;
    public Pose(Vector3 position,Quaternion rotation,Vector3 scale){Position=position;Rotation=rotation;Scale=scale;}
    public Pose(BinaryReader input)
    {
      // Quaternions are stored in x, y, z, w order.
      Position=ReadVector(input);Rotation=new(input.ReadSingle(),input.ReadSingle(),input.ReadSingle(),input.ReadSingle());Scale=ReadVector(input);
    }
    public void Apply(Transform node)
    {
      node.localPosition=Position;node.localRotation=Rotation;node.localScale=Scale;
    }
  }

  private sealed record Surface(int Material,int[] Indices);
  private sealed record Shape(string Name,byte Prop,Vector3[] Vertices,Vector3[] Normals,Vector2[] UV,BoneWeight[] Weights,Surface[] Surfaces);
  private sealed record Joint(string Name,int Parent,Pose Rest);
  private sealed record Coating(string Name,Color Color,float Metallic,float Roughness,Color Emission);


  // Per-Blade playback state.
  internal sealed class BladeVisual
  {
    private const float FramesPerSecond = 30;
    private readonly BladeRig asset;private readonly Transform[] nodes;private float phase;private bool loop;private Pose[] locomotionFrom;private float locomotionBlend;
    // A direction change cross-fades from the current pose toward the new
    // gait over a short, frame-rate-independent window.
    private const float GaitTransitionSeconds=.085f;
    public readonly Renderer[] Renderers;public readonly Transform Root;public readonly bool Lobby;
    /// <summary>
    /// nodes[^2] is the katana animation anchor.
    /// </summary>
    public Transform Sword=>nodes[^2];public string Clip{get;private set;}=null!;public float Frame=>phase;
    /// <summary>
    /// Looping clips never finish; a one-shot clip finishes once the phase reaches its last frame
    /// index.
    /// </summary>
    public bool Finished=>!loop && phase>=asset.clips[Clip].Length-1;
    /// <summary>
    /// For example, a 61-frame clip at phase 30 with speed 1 has (60−30)/30 = 1 second left.
    /// </summary>
    public float SecondsRemaining(float speed)=>(asset.clips[Clip].Length-1-phase)/(FramesPerSecond*speed);

    internal BladeVisual(Transform root,Transform[] nodes,Renderer[] renderers,bool lobby,BladeRig asset)
    {Root=root;Lobby=lobby;this.nodes=nodes;Renderers=renderers;this.asset=asset;}

    /// <summary>
    /// Play cancels any gait cross-fade in progress and applies the pose immediately.
    /// </summary>
    public void Play(string name,bool repeat=false,float frame=0)
    {locomotionFrom=null;Clip=name;phase=frame;loop=repeat;Apply();}

    // Locomotion has no discrete one-shot transition: retarget the selected
    // forward/right/left/backward gait at its current phase.
    public void PlayLocomotion(string name,bool carryPhase)
    {
      // Asking for the current clip again keeps its phase and any running blend.
      if(Clip==name) return;
      // The phase carries over as a fraction of the clip. For example, phase 20 of a 41-frame clip
      // is .5, which becomes phase 10 in a 21-frame gait. Non-looping or uncarried switches start
      // at 0.
      var normalized=loop&carryPhase?phase/Mathf.Max(1,asset.clips[Clip].Length-1):0;
      if(locomotionFrom==null) locomotionFrom=new Pose[nodes.Length];
      // The pose on screen right now becomes the start of the cross-fade, even if it was already
      // mid-blend.
      for(var i=0;i<nodes.Length;i++) locomotionFrom[i]=new(nodes[i].localPosition,nodes[i].localRotation,nodes[i].localScale);
      locomotionBlend=0;Clip=name;phase=normalized*(asset.clips[Clip].Length-1);loop=true;
    }
    public void Tick(float elapsed,float speed=1)
    {
      if(locomotionFrom!=null){
        // At 60 fps each tick adds about .196, so the fade completes in about five to six ticks.
        locomotionBlend += elapsed/GaitTransitionSeconds;
        if(locomotionBlend >= 1) locomotionFrom=null;
      }
      phase+=FramesPerSecond*elapsed*speed;var max=asset.clips[Clip].Length-1;
      // Looping clips wrap, so with max 60, phase 61.5 becomes 1.5. One-shot clips stop at the
      // last frame.
      phase=loop?Mathf.Repeat(phase,Mathf.Max(1,max)):Mathf.Min(max,phase);Apply();
    }
    public void TickLobby(float elapsed)
    {
      Tick(elapsed);
      // After the one-shot LobbySelect intro ends, the visual falls back to the looping Lobby
      // clip.
      if(Clip=="LobbySelect"&&Finished){Play("Lobby",true);Plugin.log.LogInfo($"Blade intro finished anchor={Root.parent.name}");}
    }
    public Matrix4x4 SampleSword(float frame){
      // This samples the katana anchor at an arbitrary frame of the current clip, ignoring the
      // live phase and any cross-fade.
      var frames=asset.clips[Clip]; var f=Mathf.Clamp((int)frame,0,frames.Length-1); var t=Mathf.Clamp01(frame-f);
      var a=frames[f][^2]; var b=frames[Mathf.Min(f+1,frames.Length-1)][^2];
      return Matrix4x4.TRS(Vector3.Lerp(a.Position,b.Position,t),Quaternion.Slerp(a.Rotation,b.Rotation,t),Vector3.Lerp(a.Scale,b.Scale,t));
    }
    /// <summary>
    /// This sets the phase without advancing it and leaves the looping flag unchanged.
    /// </summary>
    public void HoldAt(float frame){phase=frame;Apply();}
    // Blend the current pose toward the first frame of the LobbySelect clip.
    internal void BlendArrivalStance(float weight)
    {
      // A weight of 0 keeps the current pose and 1 snaps to LobbySelect frame 0; RestoreClipPose
      // re-applies the clip pose afterwards.
      var frames=asset.clips["LobbySelect"];
      for(var i=0;i<nodes.Length;i++){
        var node=nodes[i];var target=frames[0][i];
        node.localPosition=Vector3.Lerp(node.localPosition,target.Position,weight);
        node.localRotation=Quaternion.Slerp(node.localRotation,target.Rotation,weight);
        node.localScale=Vector3.Lerp(node.localScale,target.Scale,weight);
      }
    }
    internal void RestoreClipPose()=>Apply();

    private void Apply()
    {
      // The integer part of the phase picks the frame and the fractional part blends toward the
      // next one. On the last frame both samples are the same frame.
      var frames = asset.clips[Clip]; var frame = Mathf.Clamp((int)phase,0,frames.Length-1);
      var a=frames[frame]; var b=frames[Mathf.Min(frame+1,frames.Length-1)];var t=phase-frame;
      for(var i=0;i<nodes.Length;i++) {
        var x=a[i]; var y=b[i]; var node=nodes[i];
        var position=Vector3.Lerp(x.Position,y.Position,t);
        var rotation=Quaternion.Slerp(x.Rotation,y.Rotation,t);
        var scale=Vector3.Lerp(x.Scale,y.Scale,t);
        if(locomotionFrom!=null){
          // SmoothStep eases the linear blend progress, so the fade starts and ends gently.
          var previous=locomotionFrom[i];var weight=Mathf.SmoothStep(0,1,locomotionBlend);
          position=Vector3.Lerp(previous.Position,position,weight);
          rotation=Quaternion.Slerp(previous.Rotation,rotation,weight);
          scale=Vector3.Lerp(previous.Scale,scale,weight);
        }
        node.localPosition=position;
        node.localRotation=rotation;
        node.localScale=scale;
      }
    }
  }
}
