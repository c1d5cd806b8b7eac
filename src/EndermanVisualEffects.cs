/*
 * Spawns short-lived visual effects. A spark burst is a procedurally built cloud of small
 * tetrahedra that spins and pulses, then destroys itself. The death finale, once initialized with
 * the death animation length, plays death particles near its end, then hides every child renderer
 * and later removes the object.
 */
using UnityEngine;

namespace MutantEndermanV81
{
public sealed class EndermanPurpleSparkBurst : MonoBehaviour
{
    static Material _purple;
    Mesh _mesh;
    float _birth;
    float _duration;

    internal static void Create(Vector3 point,float intensity)
    {
        // The purple material is built once and shared by every burst; if no listed shader exists,
        // no burst is spawned.
        if(_purple==null){var sh=Shader.Find("HDRP/Unlit")??Shader.Find("HDRP/Lit")??Shader.Find("Standard");if(sh==null)return;_purple=new Material(sh);_purple.name="MutantEnderman_PurpleSparks";var c=new Color(.72f,.19f,1f,1f);if(_purple.HasProperty("_BaseColor"))_purple.SetColor("_BaseColor",c);if(_purple.HasProperty("_Color"))_purple.SetColor("_Color",c);if(_purple.HasProperty("_EmissiveColor"))_purple.SetColor("_EmissiveColor",new Color(1.1f,.19f,2f,1f));if(_purple.HasProperty("_CullMode"))_purple.SetFloat("_CullMode",0);if(_purple.HasProperty("_DoubleSidedEnable"))_purple.SetFloat("_DoubleSidedEnable",1);}
        var go=new GameObject("MutantEnderman_PurpleSparkBurst");go.transform.position=point+Vector3.up*1.5f;var mf=go.AddComponent<MeshFilter>();var mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=_purple;var b=go.AddComponent<EndermanPurpleSparkBurst>();b._birth=Time.time;b._duration=Mathf.Clamp(.85f+intensity*.18f,.8f,1.4f);b._mesh=CreateMesh(intensity);mf.sharedMesh=b._mesh;Destroy(go,b._duration+.2f);
    }

    static Mesh CreateMesh(float intensity)
    {
        // Intensity 1 gives 22 tetrahedra, so 88 vertices and 264 indices; the count always stays
        // between 16 and 55.
        int n=Mathf.Clamp(Mathf.RoundToInt(22f*intensity),16,55);var v=new Vector3[n*4];var t=new int[n*12];
        for(int i=0;i<n;i++){Vector3 center=Random.insideUnitSphere*(1.05f*intensity);center.y*=1.25f;float s=Random.Range(.075f,.19f);int j=i*4;v[j]=center+new Vector3(0,s,0);v[j+1]=center+new Vector3(-s,-s,-s);v[j+2]=center+new Vector3(s,-s,-s);v[j+3]=center+new Vector3(0,-s,s);int q=i*12;t[q]=j;t[q+1]=j+2;t[q+2]=j+1;t[q+3]=j;t[q+4]=j+3;t[q+5]=j+2;t[q+6]=j;t[q+7]=j+1;t[q+8]=j+3;t[q+9]=j+1;t[q+10]=j+2;t[q+11]=j+3;}
        var m=new Mesh();m.name="MutantEnderman_OneShotPurpleSparks";m.vertices=v;m.triangles=t;m.RecalculateNormals();m.RecalculateBounds();return m;
    }

    void Update()
    {
        // Scale goes from 0.45 at p=0 to about 0.78 at p=0.5 and 0.16 at p=1.
        float p=Mathf.Clamp01((Time.time-_birth)/Mathf.Max(.05f,_duration));transform.Rotate(0,170*Time.deltaTime,0);transform.localScale=Vector3.one*(.45f+.7f*Mathf.Sin(p*Mathf.PI))*(1-.65f*p);
    }
    /// <summary>
    /// Each burst owns its mesh, so the mesh is destroyed with it; the shared material is kept.
    /// </summary>
    void OnDestroy(){if(_mesh!=null)Destroy(_mesh);}
}

public sealed class EndermanDeathVisualFinale : MonoBehaviour
{
    float _endAt;bool _finished;bool _hidden;
    /// <summary>
    /// With a 2 s animation, particles play at 1.86 s, renderers hide at 2.31 s and the object goes
    /// at 2.9 s; before Initialize, _endAt is 0 and particles play on the first Update.
    /// </summary>
    internal void Initialize(float deathAnimationLength){_endAt=Time.time+Mathf.Max(.5f,deathAnimationLength-.14f);Destroy(gameObject,deathAnimationLength+.9f);}
    void Update()
    {
        if(!_finished&&Time.time>=_endAt){_finished=true;EndermanTeleportParticles.PlayDeath(transform.position);}
        if(_finished&&!_hidden&&Time.time>=_endAt+.45f){_hidden=true;foreach(Renderer r in GetComponentsInChildren<Renderer>(true))if(r!=null)r.enabled=false;}
    }
}
}
