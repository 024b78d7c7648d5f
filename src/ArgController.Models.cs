/*
 * Builds the controller's 3D models and releases the assets they create. Shape, Limb and MeshPart
 * each add one part under a root, keep generated meshes in landmarkMeshes, and register the part
 * through RegisterBeyond when the root is beyond. PopulateBeyondModel builds a torso, hood, limbs
 * and a bell out of those helpers. BuildPlayerFigure copies the mesh renderers of an active
 * player's corpse prefab into a new figure with a solid or emissive material, and destroys the
 * partial figure if any step fails. The Clear methods and ResetShared release tracked assets and
 * zero the shared fields.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace BeyondTheWall{ public partial class ArgController:MonoBehaviour {
 /// <summary>
 /// Only parts placed directly under beyond are registered, so models built under any other root
 /// are not tracked by RegisterBeyond.
 /// </summary>
 GameObject Shape(GameObject root,string name,Vector3 pos,Vector3 scale,Color color){
  var v=Part(root,name,PrimitiveType.Cube,pos,scale,LandmarkMaterial(color));
  if(root==beyond) RegisterBeyond(v,color);
  return v;
 }
 void Limb(GameObject root,string name,Vector3 a,Vector3 b,float width,Color color){
  // Unity's capsule primitive is two units tall along its local y, so a y scale of half the
  // distance spans a to b. Example: a=(0,0,0) and b=(0,10,0) give position (0,5,0) and y scale 5,
  // which is 10 units tall.
  var v=Part(root,name,PrimitiveType.Capsule,(a+b)*0.5f,new Vector3(width,Vector3.Distance(a,b)*0.5f,width),LandmarkMaterial(color));
  // Turns the capsule's local up axis to point from a toward b.
  v.transform.localRotation=Quaternion.FromToRotation(Vector3.up,(b-a).normalized);
  if(root==beyond) RegisterBeyond(v,color);
 }
 GameObject MeshPart(GameObject root,string name,Vector3 position,float scale,List<Vector3> verts,List<int> triangles,Color color){
  // Meshes keep Unity's default 16-bit index format, so a vertex list must stay at or below 65535
  // entries. The bell sphere uses 33×65=2145.
  var mesh=new Mesh();mesh.name=name;mesh.vertices=new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts.ToArray());mesh.triangles=new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(triangles.ToArray());
  // The mesh goes into landmarkMeshes so that ClearLandmarkAssets can destroy it later, whichever
  // object owns it.
  mesh.RecalculateNormals();mesh.RecalculateBounds();landmarkMeshes.Add(mesh);
  // SetParent with false keeps position and the uniform scale local to root, so the vertex
  // coordinates are multiplied by scale.
  var v=new GameObject(name);v.transform.SetParent(root.transform,false);v.transform.localPosition=position;v.transform.localScale=Vector3.one*scale;
  v.AddComponent<MeshFilter>().sharedMesh=mesh;var r=v.AddComponent<MeshRenderer>();r.sharedMaterial=LandmarkMaterial(color);
  r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;
  // Parts under beyond are also added to beyondRenderers.
  if(root==beyond){beyondRenderers.Add(r);RegisterBeyond(v,color);}
  return v;
 }
 // Jingle-bell silhouette: closed rounded shell with visible sound slots in
 // the lower half and a hanging loop above it.
 void BuildChristmasBell(GameObject root,Vector3 center,float size){
  var red=new Color(0.58f,0.012f,0.018f,1);var hollow=new Color(0.045f,0.009f,0.008f,1);var brass=new Color(0.48f,0.25f,0.06f,1);
  // The shell is a UV sphere of radius 0.5, running from its top (ring 0, y=0.5) to its bottom
  // (ring 32, y=-0.5). The last column of each ring repeats the first at angle 2π, so the grid
  // closes without index wrapping.
  var verts=new List<Vector3>();var triangles=new List<int>();int rings=32,segments=64;
  for(int ring=0;ring<=rings;ring++){
   float phi=Mathf.PI*ring/rings;
   for(int seg=0;seg<=segments;seg++){
    float a=2*Mathf.PI*seg/segments;
    verts.Add(new Vector3(Mathf.Sin(phi)*Mathf.Cos(a),Mathf.Cos(phi),Mathf.Sin(phi)*Mathf.Sin(a))*0.5f);
   }
  }
  int cols=segments+1;
  for(int ring=0;ring<rings;ring++)for(int seg=0;seg<segments;seg++){
   // Ring 16 is the equator, so rings 17–31 form the lower half. Columns with seg%16 equal to 15
   // or 0 come in adjacent pairs: 15/16, 31/32, 47/48 and 63/0. Skipping them leaves four slots,
   // each two quads wide and spaced a quarter turn apart.
   bool aperture=ring>=17&&(seg % 16==0||seg % 16==15);if(aperture)continue;
   int i=ring*cols+seg;
   // Each grid quad is split into two triangles that share the edge from i+1 to i+cols.
   triangles.Add(i);triangles.Add(i+1);triangles.Add(i+cols);
   triangles.Add(i+1);triangles.Add(i+cols+1);triangles.Add(i+cols);
  }
  // The shell has radius 0.5×size and its centre is 0.52×size above center, so its bottom sits
  // 0.02×size above center.
  MeshPart(root,"Red jingle bell shell",center+Vector3.up*(size*0.52f),size,verts,triangles,red);
  // The cube's half-edge is 0.28×size, so its corners reach at most about 0.485×size from the
  // centre. That keeps the whole cube inside the shell, where it shows only through the slots.
  Shape(root,"Dark hollow behind sound slots",center+Vector3.up*(size*0.52f),Vector3.one*(size*.56f),hollow);
  var ringVerts=new List<Vector3>();var loopTriangles=new List<int>();int cross=10,loop=40;
  for(int l=0;l<=loop;l++)for(int crossIndex=0;crossIndex<=cross;crossIndex++){
   float a=2*Mathf.PI*l/loop;float tube=2*Mathf.PI*crossIndex/cross;
   // The loop is a torus in the local XY plane with major radius 0.13 and tube radius 0.027, so
   // its thickness lies along z.
   float radius=0.13f+0.027f*Mathf.Cos(tube);
   ringVerts.Add(new Vector3(radius*Mathf.Cos(a),radius*Mathf.Sin(a),0.027f*Mathf.Sin(tube)));
  }
  int ringCols=cross+1;
  for(int l=0;l<loop;l++)for(int crossIndex=0;crossIndex<cross;crossIndex++){
   int i=l*ringCols+crossIndex;
   // ringCols equals cross+1, so i+cross+1 is the same tube position on the next step around the
   // loop.
   loopTriangles.Add(i);loopTriangles.Add(i+cross+1);loopTriangles.Add(i+1);
   loopTriangles.Add(i+1);loopTriangles.Add(i+cross+1);loopTriangles.Add(i+cross+2);
  }
  // The loop's lowest point is at (1.1−0.157)×size, which is 0.943×size. The shell's top is at
  // 1.02×size, so the loop sinks into the shell.
  MeshPart(root,"Bell hanging loop",center+Vector3.up*(size*1.1f),size,ringVerts,loopTriangles,brass);
 }

 void PopulateBeyondModel(GameObject root){
  var dark=new Color(0.055f,0.015f,0.009f,1);var cream=new Color(.98f,.96f,.70f,1);

  // Monolithic figure: a tapering torso with a slightly irregular outline.
  var body=new List<Vector3>();var bodyTriangles=new List<int>();int levels=24,sides=48;
  for(int level=0;level<=levels;level++){
   float normalized=level / (float)levels;
   // The torso runs 24 levels from y=-55 up to y=275.
   float y=-55+330*normalized;
   // The argument is 0 at both ends and reaches 1 at mid-height.
   float radius=FinalBossRules.TorsoRadius(Mathf.Sin(normalized*Mathf.PI));
   for(int side=0;side<=sides;side++){
    float a=side*Mathf.PI*2/sides;
    // This is a ripple of up to ±2.5% with nine cycles over the height. The sine envelope fades it
    // to nothing at both ends.
    float skirtNoise=1f+0.025f*Mathf.Sin(normalized*18*Mathf.PI)*Mathf.Sin(normalized*Mathf.PI);
    // The 0.53 factor on z flattens each cross-section into an ellipse.
    body.Add(new Vector3(Mathf.Cos(a)*radius*skirtNoise,y,Mathf.Sin(a)*radius*0.53f*skirtNoise));
   }
  }
  int cols=sides+1;
  for(int level=0;level<levels;level++)for(int side=0;side<sides;side++){
   int i=level*cols+side;
   bodyTriangles.Add(i);bodyTriangles.Add(i+cols);bodyTriangles.Add(i+1);
   bodyTriangles.Add(i+1);bodyTriangles.Add(i+cols);bodyTriangles.Add(i+cols+1);
  }
  MeshPart(root,"Sculpted tapering torso",Vector3.zero,1,body,bodyTriangles,dark);

  // Heavy features: broad shoulders, peaked hood, drooping face, tall
  // antlers, and thick hanging arms.
  Shape(root,"Broad shoulders",new Vector3(0,242,0),new Vector3(230,88,85),dark);
  // The first two vertices are the front apex (z=23) and the back apex (z=-18). Outline points
  // start at index 2.
  var hood=new List<Vector3>(){new Vector3(0,0,23),new Vector3(0,0,-18)};var hoodTriangles=new List<int>();
  for(int step=0;step<64;step++){
   float a=Mathf.PI*2*step/64;float x=98*Mathf.Cos(a);
   // On the upper half the outline peaks at y=56 when x=0 and falls to 0 at x=±98. On the lower
   // half -40·sin(a+π) equals 40·sin(a), a half-ellipse reaching y=-40 at a=3π/2. Example: step 16
   // gives (≈0,56) and step 48 gives (≈0,-40).
   float y=Mathf.Sin(a)>=0?56*Mathf.Pow(Mathf.Max(0,1-Mathf.Abs(x)/98),.8f):-40*Mathf.Sin(a+Mathf.PI);
   hood.Add(new Vector3(x,y,0));
  }
  // Two triangle fans cover the outline, one from the front apex and one from the back apex. The
  // back fan uses the reverse vertex order, so its faces point the other way. The %64 joins the
  // last outline point back to the first.
  for(int step=0;step<64;step++){int a=step+2,b=(step+1)%64+2;hoodTriangles.Add(0);hoodTriangles.Add(a);hoodTriangles.Add(b);hoodTriangles.Add(1);hoodTriangles.Add(b);hoodTriangles.Add(a);}
  MeshPart(root,"Peaked pale hood",new Vector3(0,345,0),1,hood,hoodTriangles,cream);
  Shape(root,"Dark face within hood",new Vector3(0,329,19),new Vector3(162,58,38),dark);
  Shape(root,"Drooping face point",new Vector3(0,310,30),new Vector3(45,38,26),dark);
  // s=-1 and then s=1 mirror each feature across x=0.
  for(var s=-1;s<=1;s+=2){
   Shape(root,"Raised shoulder",new Vector3(s*133,250,0),new Vector3(65,105,72),dark);
   Limb(root,"Outer hanging arm",new Vector3(s*158,245,0),new Vector3(s*176,-45,0),24,dark);
   Limb(root,"Inner hanging arm",new Vector3(s*112,235,10),new Vector3(s*124,-55,10),20,dark);
   Limb(root,"Antler stem",new Vector3(s*115,260,0),new Vector3(s*150,407,0),24,dark);
   // The high tip starts exactly where the stem ends, (s·150, 407), so the two capsules join.
   Limb(root,"Antler high tip",new Vector3(s*150,407,0),new Vector3(s*176,446,0),15,dark);
   Limb(root,"Antler outside branch",new Vector3(s*142,373,0),new Vector3(s*206,399,0),22,dark);
   Limb(root,"Shoulder branch",new Vector3(s*120,270,0),new Vector3(s*78,294,0),26,dark);
  }
  // The bell is the red centerpiece.
  BuildChristmasBell(root,new Vector3(0,96,48),78);
 }

 void ClearLandmarkAssets(){
  // The null checks use Unity's overloaded comparison, which also skips objects that are already
  // destroyed. The lists are cleared afterwards so that stale entries are not processed again.
  foreach(var material in landmarkMaterials) if(material!=null)Destroy(material);
  foreach(var mesh in landmarkMeshes) if(mesh!=null)Destroy(mesh);
  landmarkMaterials.Clear();landmarkMeshes.Clear();
 }
 void ClearFigureMeshes(){
  foreach(var mesh in figureMeshes)if(mesh!=null)Destroy(mesh);
  figureMeshes.Clear();
  foreach(var material in figureMaterials) if(material!=null)Destroy(material);
  figureMaterials.Clear();
 }
 /// <summary>
 /// Destroys the figure object and then every mesh and material tracked for figures.
 /// </summary>
 void DestroyFigure(GameObject figure){if(figure!=null)Destroy(figure);ClearFigureMeshes();}
 PlayerCharacter FindModelPlayer(){
  var players=PlayerCharacter.allPlayerCharacters;if(players==null)return null;
  // Returns the first player that is non-null, has a registry and is active in the hierarchy.
  // Returns null if there is none or the list is null.
  for(int i=0;i<players.Count;i++)if(players[i]!=null&&players[i].registry!=null&&players[i].gameObject.activeInHierarchy)return players[i];
  return null;
 }
 GameObject BuildPlayerFigure(string name,bool white){
  var human=FindModelPlayer();var source=human!=null?human.registry.corpsePrefab:null;
  if(source==null){Plugin.LogSource.LogWarning("Complete player body template unavailable; spawn skipped.");return null;}
  var sources=new List<MeshRenderer>();
  // The true argument includes inactive children of the template.
  foreach(var renderer in source.GetComponentsInChildren<MeshRenderer>(true)){
   // Walks up the parents to the template root and skips any renderer under an object named
   // liveLimbs.
   bool liveLimb=false;for(var t=renderer.transform;t!=null&&t!=source.transform;t=t.parent)if(t.name=="liveLimbs"){liveLimb=true;break;}
   var filter=renderer.GetComponent<MeshFilter>();
   if(!liveLimb && filter != null && filter.sharedMesh != null) sources.Add(renderer);
  }
  foreach(var required in new[] { "head_mesh", "torso_mesh", "bottom_mesh", "left_hand_mesh",
   "right_hand_mesh", "left_foot_mesh", "right_foot_mesh", "left_leg_visualiser",
   "right_leg_visualiser", "left_arm_visualiser", "right_arm_visualiser" })
  {
   // Each required name must match at least one collected renderer. Otherwise the method stops
   // before any object is created.
   bool found=false;foreach(var part in sources)if(part.name==required)found=true;
   if(!found){Plugin.LogSource.LogWarning($"Body template missing {required}; spawn skipped.");return null;}
  }
  // Destroys the materials and meshes tracked from the previous build before new ones are added.
  ClearFigureMeshes();
  // The figure stays inactive while it is assembled and is activated only after the checks pass.
  var figure=new GameObject(name);figure.SetActive(false);
  try{
  // Native model, not posed primitives: every real mesh renderer is cloned
  // with its pose relative to the template root.
  var color=white?Color.white:Color.black;
  var material=white?CreateNeonWhiteMaterial(sources):CreateFigureMaterial(sources,color);
  figureMaterials.Add(material);
  int restoredEyes=0; Bounds bounds=default(Bounds);bool measured=false;
  foreach(var part in sources){
   var mesh=part.GetComponent<MeshFilter>().sharedMesh;if(mesh.vertexCount==0)throw new InvalidOperationException("Empty native mesh: "+part.name);
   // Maps the mesh's local space into the template root's space.
   var relative=source.transform.worldToLocalMatrix*part.transform.localToWorldMatrix;
   var mb=mesh.bounds;
   for(int xs=-1;xs<=1;xs+=2)for(int ys=-1;ys<=1;ys+=2)for(int zs=-1;zs<=1;zs+=2){
    var corner=relative.MultiplyPoint3x4(mb.center+Vector3.Scale(mb.extents,new Vector3(xs,ys,zs)));
    // The first corner seeds the bounds. A default Bounds would wrongly include the origin.
    if(!measured){bounds=new Bounds(corner,Vector3.zero);measured=true;}else bounds.Encapsulate(corner);
   }
   var copy=new GameObject(part.name+" visual copy");
   copy.layer=0;
   copy.transform.SetParent(figure.transform,false);
   copy.transform.localPosition=source.transform.InverseTransformPoint(part.transform.position);
   copy.transform.localRotation=Quaternion.Inverse(source.transform.rotation)*part.transform.rotation;
   // Keep each part's world scale relative to the template root.
   var sourceScale=source.transform.lossyScale;var partScale=part.transform.lossyScale;
   // This keeps the part's world scale relative to the root. Example: root lossy scale 2 and part
   // lossy scale 1 give a local scale of 0.5.
   copy.transform.localScale=new Vector3(
    partScale.x/sourceScale.x,partScale.y/sourceScale.y,partScale.z/sourceScale.z);
   // A squared length below 1e-6 means the scale vector is shorter than 0.001.
   if(copy.transform.localScale.sqrMagnitude<0.000001f)
    throw new InvalidOperationException("Collapsed body part: "+part.name);
   copy.AddComponent<MeshFilter>().sharedMesh=mesh;
   var renderer=copy.AddComponent<MeshRenderer>();
   // One material slot per submesh, with at least one slot.
   var materials=new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(Math.Max(1,mesh.subMeshCount));
   var sourceMaterials=part.sharedMaterials;
   for(int i=0;i<materials.Length;i++){
    // Slots past the source's material count become null and fall through to the shared figure
    // material.
    var eye=i<sourceMaterials.Length?sourceMaterials[i]:null;
    if(!white && IsEyeMaterial(eye)){
     // Keep the native eyes, emissive, in the opaque render queue.
     var eyeMaterial=new Material(eye);figureMaterials.Add(eyeMaterial);
     // Queue 2000 is Unity's opaque Geometry queue.
     eyeMaterial.SetFloat("_Emission",1f);eyeMaterial.renderQueue=2000;
     materials[i]=eyeMaterial;restoredEyes++;
    }else materials[i]=material;
   }
   renderer.sharedMaterials=materials;renderer.enabled=true;renderer.forceRenderingOff=false;
   Plugin.LogSource.LogInfo($"Body renderer {part.name}: vertices={mesh.vertexCount}, shader={materials[0].shader.name}, scale={copy.transform.localScale}");
  }
  // A black figure needs at least one eye slot. The throw sends control to the catch, which tears
  // the figure down.
  if(!white&&restoredEyes==0)throw new InvalidOperationException("Native eye submesh missing; refusing an eyeless Black One");
  if(!measured||bounds.size.y<0.2f)throw new InvalidOperationException("Invalid body bounds");
  // Moves every child so that the bounds centre sits on x/z zero and the lowest point sits at y=0.
  // Example: centre (0.1,0.9,-0.2) with min y 0.05 gives an offset of (-0.1,-0.05,0.2).
  var offset=new Vector3(-bounds.center.x,-bounds.min.y,-bounds.center.z);
  for(int i=0;i<figure.transform.childCount;i++)figure.transform.GetChild(i).localPosition+=offset;
  // The black figure is stretched to 1.85 times its height and narrowed to 0.68 on x and z.
  figure.transform.localScale=white?Vector3.one:new Vector3(0.68f,1.85f,0.68f);figure.SetActive(true);
  Plugin.LogSource.LogInfo($"{name} built from {sources.Count} complete template meshes; neon={white}; restored eye slots={restoredEyes}");
  return figure;
  }catch(Exception e){
   // Any failure destroys the partial figure and its tracked assets, and the caller gets null.
   DestroyFigure(figure);
   Plugin.LogSource.LogWarning($"Complete player model failed: {e.Message}");
   return null;
  }
 }
 static bool IsEyeMaterial(Material material){return material!=null&&material.shader!=null&&material.shader.name=="househouse/eyes";}
 /// <summary>
 /// Uses the first eye material whose shader is supported and copies it, so the template's material
 /// is left unchanged.
 /// </summary>
 Material CreateNeonWhiteMaterial(List<MeshRenderer> sources){
  foreach(var renderer in sources)foreach(var source in renderer.sharedMaterials)
   if(IsEyeMaterial(source)&&source.shader.isSupported){
    var material=new Material(source);
    try{
     // The catch rethrows, so a failure on the first matching material ends the search without
     // trying the others.
     if(material.FindPass("Forward")<0||!material.HasProperty("_Emission"))throw new InvalidOperationException("Native emissive URP pass unavailable");
     // Same native material family as Black One, solid emissive white.
     material.SetTexture("_MainTex",Texture2D.whiteTexture);
     material.SetFloat("_Emission",4f);
     // The emission colour of 4 goes above 1, which makes it an HDR value.
     material.SetColor("_EmissionColor",new Color(4f,4f,4f,1f));
material.SetFloat("_AlphaClip",0f);material.DisableKeyword("_ALPHATEST_ON");material.renderQueue=2000;material.SetOverrideTag("RenderType","Opaque");
     Plugin.LogSource.LogInfo("White One: native URP emissive white, strength 4; normal depth occlusion retained.");
     return material;
    }catch{Destroy(material);throw;}
   }
  throw new InvalidOperationException("Native emissive material missing; White One spawn cancelled");
 }
 Material CreateFigureMaterial(List<MeshRenderer> sources,Color color){
  Material material=null;
  // Prefer URP Unlit; otherwise copy the native player shader. Either way
  // only colour, blending and depth state are set.
  var fallback=Shader.Find("Universal Render Pipeline/Unlit");
  if(fallback!=null&&fallback.isSupported)material=new Material(fallback);
  // The inner break ends the scan of one renderer's materials, and the outer check then ends the
  // renderer loop.
  if(material==null){foreach(var renderer in sources){foreach(var source in renderer.sharedMaterials)
   if(source!=null&&source.shader!=null&&source.shader.name=="househouse/PlayerCharacter"&&source.shader.isSupported){
    material=new Material(source);break;
   }
   if(material!=null)break;
  }}
  if(material==null)throw new InvalidOperationException("No supported URP body material; encounter cancelled");
  try{
   // Each property is set only if the shader has it, so the same code serves both shader choices.
   foreach(var name in new[]{"_Color0","_BaseColor","_Color"})if(material.HasProperty(name))material.SetColor(name,color);
   // _Surface 0 with _SrcBlend 1 and _DstBlend 0 means opaque with no blending, and _ZWrite 1
   // turns depth writes on.
   foreach(var name in new[]{"_Rewardness","_Speechlessness","_Surface","_Blend","_AlphaClip","_DstBlend"})if(material.HasProperty(name))material.SetFloat(name,0f);
   foreach(var name in new[]{"_ZWrite","_SrcBlend"})if(material.HasProperty(name))material.SetFloat(name,1f);
   if(material.HasProperty("_BaseMap"))material.SetTexture("_BaseMap",Texture2D.whiteTexture);
   if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",color);
   material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");material.DisableKeyword("_ALPHATEST_ON");
   material.DisableKeyword("_ALPHAPREMULTIPLY_ON");material.renderQueue=2000;
   material.SetOverrideTag("RenderType","Opaque");
   // The passes are checked after setup. A failure destroys the new material before rethrowing.
   if(material.FindPass("Forward")<0&&material.FindPass("Unlit")<0)throw new InvalidOperationException("Body material has no verified URP color pass");
   Plugin.LogSource.LogInfo($"Figure material: {material.shader.name}; opaque URP color pass verified; color={color}");
   return material;
  }catch{Destroy(material);throw;}
 }
 void AuditFigureRendering(){
  if(activeFigure==null)return;
  var id=activeFigure.GetInstanceID();
  // The first call for a new figure only stores its id and schedules the audit 0.5 s later. It
  // takes a later call to log anything, and each figure is logged once.
  if(id!=renderAuditId){renderAuditId=id;renderAuditAt=Time.time+.5f;renderAudited=false;return;}
  if(renderAudited||Time.time<renderAuditAt)return;renderAudited=true;
  try{
   var camera=Camera.main;int visible=0,rendering=0,inCamera=0;
   var renderers=activeFigure.GetComponentsInChildren<MeshRenderer>();
   // Without a main camera the frustum stays null and in-camera stays 0.
   var frustum=camera!=null?GeometryUtility.CalculateFrustumPlanes(camera):null;
   foreach(var renderer in renderers){
    if(renderer.enabled&&!renderer.forceRenderingOff&&renderer.gameObject.activeInHierarchy)rendering++;
    if(renderer.isVisible)visible++;
    if(frustum!=null&&GeometryUtility.TestPlanesAABB(frustum,renderer.bounds))inCamera++;
   }
   // The bit checked is layer 0, the layer given to every copied part.
   Plugin.LogSource.LogInfo($"Figure render audit: {activeFigure.name}, enabled={rendering}/{renderers.Length}, visible={visible}, in-camera={inCamera}, world-layer-visible={(camera!=null&&(camera.cullingMask&1)!=0)}, position={activeFigure.transform.position}");
  }catch(Exception e){Plugin.LogSource.LogWarning($"Render audit: {e.Message}");}
 }
 /// <summary>
 /// A non-zero authority that differs from the local id means follower. An authority of zero always
 /// means driver.
 /// </summary>
 bool SharedFollower=>sharedAuthority!=0&&sharedAuthority!=sharedLocal;
 bool SharedDriver=>!SharedFollower;
 void ResetShared(){
  // These checks must run before the fields are zeroed below. Zeroing sharedAuthority first would
  // make SharedFollower false and skip reloading progress and clearing entities.
  if(SharedFollower)LoadOwnProgress();
  ResetFinalBoss();
  if(sharedAuthority!=0){ClearActiveFigure();ClearLateEntities();}
  sharedPeers.Clear();sharedRoster.Clear();
  sharedAuthorityNonce=0;
  sharedLocal=sharedHost=sharedAuthority=sharedNonce=0;
  sharedActor=sharedSequence=sharedEvent=sharedLastSequence=sharedCapturedEvent=0;
  sharedFigureInstance=0;
  sharedHelloAt=sharedSnapshotAt=sharedRosterAt=0f;
  replica=null;
  sharedTarget=0;
 }
}}
