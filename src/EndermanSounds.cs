/*
 * Loads OGG files from a folder into a name-keyed cache and plays a random loaded variant of a
 * sound category. LoadAll is a coroutine that must finish before Play or PlayAt can find clips,
 * and until then they stay silent. Play uses the caller's AudioSource, with voice distances unless
 * the cue is Teleport or Death. PlayAt spawns a temporary positioned source with effect distances.
 * Both read their enable switch, volume and distances from Plugin settings on every call.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using UnityEngine; using UnityEngine.Networking;
namespace MutantEndermanV81 {
/// <summary>
/// Sound categories sent as a byte. Roar sounds a scream file and Attack a hit file.
/// </summary>
internal enum EndermanCue : byte { Idle, Hit, Scream, Death, Stare, Teleport, Roar=Scream, Attack=Hit }
internal static class EndermanSounds {
 static readonly Dictionary<EndermanCue,string[]> Files=new Dictionary<EndermanCue,string[]>{
  {EndermanCue.Idle,new[]{"idle1","idle2","idle3","idle4","idle5"}},{EndermanCue.Hit,new[]{"hit1","hit2","hit3","hit4"}},
  {EndermanCue.Scream,new[]{"scream1","scream2","scream3","scream4"}},{EndermanCue.Death,new[]{"death"}},{EndermanCue.Stare,new[]{"stare"}},{EndermanCue.Teleport,new[]{"portal","portal2"}}
 };
 static readonly Dictionary<string,AudioClip> Loaded=new Dictionary<string,AudioClip>(StringComparer.OrdinalIgnoreCase);
 static readonly HashSet<string> MissingWarned=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 internal static int LoadedCount { get { return Loaded.Count; } }
 /// <summary>
 /// Files are requested one at a time, and each yield waits for a request to finish; a missing,
 /// failed or empty file is logged and skipped rather than ending the load.
 /// </summary>
 internal static IEnumerator LoadAll(string folder)
 {
  int count=0;
  foreach(var row in Files)
   foreach(string name in row.Value)
   {
    string path=Path.Combine(folder,name+".ogg");
    if(!File.Exists(path)){Plugin.ModLogger?.LogWarning("Audio file not found: "+path);continue;}
    string uri=new Uri(Path.GetFullPath(path)).AbsoluteUri;
    using(UnityWebRequest req=UnityWebRequestMultimedia.GetAudioClip(uri,AudioType.OGGVORBIS))
    {
     yield return req.SendWebRequest();
     if(req.result!=UnityWebRequest.Result.Success){Plugin.ModLogger?.LogWarning("Could not load "+name+": "+req.error);continue;}
     AudioClip clip=DownloadHandlerAudioClip.GetContent(req);
     if(clip==null){Plugin.ModLogger?.LogWarning("Empty decoded clip: "+name);continue;}
     clip.name="MutantEnderman_"+name;
     Loaded[name]=clip;count++;
    }
   }
  // 17 is the total of the file names listed in Files.
  Plugin.ModLogger?.LogInfo("Mutant Enderman: loaded "+count+"/17 OGG sounds (runtime files).");
 }
 static AudioClip Pick(EndermanCue cue)
 {
  // Scanning starts at a random index and wraps, so a missing variant falls through to the next
  // loaded one; a warning is logged only the first time a category has none.
  if(!Files.TryGetValue(cue,out string[] names)||names.Length==0)return null; int start=UnityEngine.Random.Range(0,names.Length);
  for(int i=0;i<names.Length;i++) if(Loaded.TryGetValue(names[(start+i)%names.Length],out AudioClip c))return c;
  string category=cue.ToString();if(MissingWarned.Add(category))Plugin.ModLogger?.LogWarning("No loaded sound for category "+category+". Check Sounds folder.");
  return null;
 }
 static void ConfigureSpatial(AudioSource source,bool isEffect)
 {
  float full=isEffect?Plugin.SfxFullVolumeDistance.Value:Plugin.VoiceFullVolumeDistance.Value;
  float max=isEffect?Plugin.SfxMaxDistance.Value:Plugin.VoiceMaxDistance.Value;
  // Max is kept at least 1 above full, so full 250 and max 100 become 200 and 201.
  full=Mathf.Clamp(full,1f,200f); max=Mathf.Clamp(max,full+1f,500f);
  source.spatialBlend=1f;
  source.rolloffMode=AudioRolloffMode.Linear;
  source.dopplerLevel=0f;
  source.minDistance=full;
  source.maxDistance=max;
  source.volume=1f;
 }
 internal static void Play(EndermanCue cue,AudioSource source)
 {
  if(Plugin.SoundEnabled==null||!Plugin.SoundEnabled.Value||source==null)return; AudioClip clip=Pick(cue);if(clip==null)return;
  ConfigureSpatial(source,cue==EndermanCue.Teleport||cue==EndermanCue.Death);
  // The one-shot volume is clamped to 0..2.
  source.PlayOneShot(clip,Mathf.Clamp(Plugin.SoundVolume.Value,0f,2f));
 }
 internal static void PlayAt(EndermanCue cue,Vector3 point,float multiplier=1f)
 {
  if(Plugin.SoundEnabled==null||!Plugin.SoundEnabled.Value)return;AudioClip clip=Pick(cue);if(clip==null)return;
  var go=new GameObject("MutantEnderman_PointSFX");go.transform.position=point;var s=go.AddComponent<AudioSource>();s.playOnAwake=false;
  ConfigureSpatial(s,true);
  s.PlayOneShot(clip,Mathf.Clamp(Plugin.SoundVolume.Value*multiplier,0f,2f));
  // The temporary object lives for the clip length plus 0.3 s, and never less than 0.5 s.
  UnityEngine.Object.Destroy(go,Mathf.Max(clip.length+.3f,.5f));
 }
}}
