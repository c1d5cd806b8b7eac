/*
 * Plays the runtime clips on a spawned model by sampling their keyframe tracks every frame. Bind
 * matches each node definition to a child transform by name, so a track's node index addresses
 * _nodes directly. Play picks a clip by name, and Update resets every node to its bind pose before
 * applying the active clip's tracks. Idle and Walk loop, while gesture clips run once and then
 * hand back to the last requested locomotion clip.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace MutantEndermanV81 {
public sealed class EndermanRuntimeAnimator : MonoBehaviour {
 Transform[] _nodes; EndermanRuntimeVisual.ClipData _active; float _startTime; string _state;
 /// <summary>
 /// Roar plays its whole clip, RangeAttack at most 1 s and every other state at most 1.5 s, so a
 /// 2.4 s Attack clip ends its gesture at 1.5 s.
 /// </summary>
 float GestureLength() { if(_active==null)return 0; float wanted=_state=="Roar"?_active.duration:_state=="RangeAttack"?1f:1.5f; return Mathf.Min(_active.duration,wanted); }
 void Bind() {
  if(_nodes!=null||EndermanRuntimeVisual.Nodes==null)return; var defs=EndermanRuntimeVisual.Nodes; _nodes=new Transform[defs.Length];
  var byName=new Dictionary<string,Transform>(StringComparer.Ordinal);
  foreach(Transform t in GetComponentsInChildren<Transform>(true)) if(t!=transform)byName[t.name]=t;
  // Binding stops at the first missing node: the nodes stay unbound, the animator is disabled and no
  // clip is started.
  for(int i=0;i<defs.Length;i++) if(!byName.TryGetValue(defs[i].name,out _nodes[i])){Plugin.ModLogger?.LogWarning("Animation node missing: "+defs[i].name);_nodes=null;enabled=false;return;}
  Play("Idle");
 }
 void Start() { Bind(); }
 internal void Play(string name) {
  if(_nodes==null)Bind(); if(_nodes==null||EndermanRuntimeVisual.Clips==null)return;
  // A locomotion request made during a running gesture is only remembered, so the gesture finishes
  // first and Update switches to it afterwards.
  if(name=="Idle"||name=="Walk"){_lastLocomotion=name;if((_state=="Roar"||_state=="Attack"||_state=="AttackHeavy"||_state=="RangeAttack"||_state=="TargetFound")&&_active!=null&&Time.time-_startTime<GestureLength())return;}
  if(name==_state)return;
  foreach(var c in EndermanRuntimeVisual.Clips) if(string.Equals(c.name,name,StringComparison.Ordinal)){_active=c;_state=name;_startTime=Time.time;return;}
 }
 string _lastLocomotion="Idle";
 void Update() {
  if(_nodes==null)Bind(); if(_active==null||_nodes==null)return;
  var defs=EndermanRuntimeVisual.Nodes; float elapsed=Time.time-_startTime;
  bool loop=_state=="Idle"||_state=="Walk"; float duration=Mathf.Max(.001f,_active.duration);
  float time=loop?Mathf.Repeat(elapsed,duration):Mathf.Min(elapsed,duration);
  // Resetting to the bind pose keeps nodes that the active clip has no track for from holding
  // values left by the previous clip.
  for(int i=0;i<_nodes.Length;i++){_nodes[i].localPosition=defs[i].position;_nodes[i].localRotation=defs[i].rotation;_nodes[i].localScale=defs[i].scale;}
  foreach(var tr in _active.tracks){
   // With times {0, 0.5, 1} and time 0.75, BinarySearch returns ~2, so i0=1, i1=2 and f=0.5; past
   // the last key both indices are n-1 and the last value holds.
   Transform t=_nodes[tr.node]; var times=tr.times; int n=times.Length; int idx=Array.BinarySearch(times,time); if(idx<0)idx=~idx; int i0=idx<=0?0:idx-1; int i1=idx>=n?n-1:idx; float span=Mathf.Max(.00001f,times[i1]-times[i0]); float f=i0==i1?0:Mathf.Clamp01((time-times[i0])/span); var a=tr.values[i0];var b=tr.values[i1];
   if(tr.property==1)t.localRotation=Quaternion.Slerp(new Quaternion(a.x,a.y,a.z,a.w),new Quaternion(b.x,b.y,b.z,b.w),f);
   else{var v=Vector4.Lerp(a,b,f);if(tr.property==0)t.localPosition=new Vector3(v.x,v.y,v.z);else t.localScale=new Vector3(v.x,v.y,v.z);}
  }
  // Clearing _state first lets Play get past its same-state and gesture checks when it returns to
  // locomotion.
  if(!loop&&elapsed>=GestureLength())
   if(_state=="Attack"||_state=="AttackHeavy"||_state=="Roar"||_state=="RangeAttack"||_state=="TargetFound"){_state=null;Play(_lastLocomotion);}
 }
}}
