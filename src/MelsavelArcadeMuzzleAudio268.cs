/*
 * Builds two sound clips in code at runtime and plays them at positions in the world. The static
 * class makes one 1.2 s mono cannon report the first time it is needed and caches it. Play then
 * creates a temporary object with an AudioSource at the given point, and that object destroys
 * itself after the clip. The MonoBehaviour makes a short ping clip that all its instances share
 * and plays it from its own object in Awake. For 1.5 s it also draws a rising, fading "DEFLECTED"
 * label with a drop shadow. Exceptions are caught and logged as warnings, and the cannon path logs
 * each of its messages only once.
 */
using System;
using UnityEngine;

namespace VallaTec
{
    /// <summary>Cosmetic-only arcade cannon report.</summary>
    internal static class MelsavelArcadeMuzzleAudio268
    {
        /// <summary>
        /// Shared by every Play call. It stays null until SetData succeeds, so a failed build is
        /// tried again on the next call.
        /// </summary>
        private static AudioClip fallbackClip;
        /// <summary>
        /// These latches make each log message appear at most once while the statics live.
        /// </summary>
        private static bool reportedCustom;
        private static bool reportedError;

        private static AudioClip CustomClip()
        {
            if (fallbackClip != null) return fallbackClip;
            int n = 28800; // 1.2 seconds at 24 kHz
            float[] data = new float[n];
            uint seed = 269;
            float lp1 = 0f, lp2 = 0f, lp3 = 0f, peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 24000f;
                // A linear congruential step whose uint arithmetic wraps modulo 2^32. The fixed
                // seed makes the noise the same on every build.
                seed = seed * 1664525u + 1013904223u;
                // The top 24 bits of the state, at most 16777215, are mapped into the range -1 to
                // 1.
                float noise = ((seed >> 8) / 16777215f) * 2f - 1f;
                // Three one-pole low-pass filters, where a smaller coefficient gives a darker
                // sound. The differences lp2-lp1 and lp3-lp2 serve as band-pass layers below.
                lp1 += 0.025f * (noise - lp1);
                lp2 += 0.14f * (noise - lp2);
                lp3 += 0.45f * (noise - lp3);
                // The attack reaches about 63% at 1/240 s. The release falls linearly to 0 over
                // the last 2400 samples, so the final sample (i = n-1) is exactly silent.
                float attack = 1f - Mathf.Exp(-t * 240f);
                float release = Mathf.Clamp01((n - 1 - i) / 2400f);
                // The phase 78t-13t² gives a frequency of 78-26t Hz, which sweeps down from 78 Hz
                // to 46.8 Hz at t = 1.2. The punch layer likewise falls from 143 Hz to 90.2 Hz.
                float bass = 0.48f * Mathf.Sin(Mathf.PI * 2f * (78f * t - 13f * t * t)) * Mathf.Exp(-4.8f * t);
                float punch = 0.22f * Mathf.Sin(Mathf.PI * 2f * (143f * t - 22f * t * t)) * Mathf.Exp(-9f * t);
                float thump = (1.55f * lp1 + 0.85f * (lp2 - lp1)) * Mathf.Exp(-5.4f * t);
                float crack = 0.24f * (lp3 - lp2) * Mathf.Exp(-25f * t);
                float tail = 0.40f * lp1 * Mathf.Exp(-2.9f * t);
                data[i] = attack * release * (bass + punch + thump + crack + tail);
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            // Normalises the loudest sample to 0.84; a peak of 0.42 gives a gain of 2. The 0.0001
            // floor stops a division by zero.
            float gain = 0.84f / Mathf.Max(peak, 0.0001f);
            for (int i = 0; i < n; i++) data[i] *= gain;
            AudioClip clip = AudioClip.Create("Melsavel Arcade Bass Audio 269", n, 1, 24000, false);
            if (clip.SetData(data, 0)) fallbackClip = clip; else UnityEngine.Object.Destroy(clip);
            return fallbackClip;
        }

        internal static void Play(Vector3 at)
        {
            GameObject go = null;
            try
            {
                AudioClip clip = CustomClip();
                // If the clip could not be built, no object is created and no sound plays.
                if (clip == null) return;
                if (!reportedCustom) { reportedCustom = true; Debug.Log("[MelsavelAudio269] Using custom layered arcade firing audio."); }
                go = new GameObject("Melsavel_ArcadeCannonAudio269");
                go.transform.position = at;
                // The clip is 1.2 s long, so the object is removed after 1.7 s.
                UnityEngine.Object.Destroy(go, clip.length + 0.5f);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false; source.spatialBlend = 0.75f;
                source.minDistance = 10f; source.maxDistance = 110f; source.volume = 0.65f;
                source.clip = clip; source.Play();
            }
            catch (Exception ex)
            {
                // An object left half set up by the exception is removed at once.
                if (go != null) UnityEngine.Object.Destroy(go);
                if (!reportedError) { reportedError = true; Debug.LogWarning("[MelsavelAudio269] Cosmetic audio unavailable: " + ex.Message); }
            }
        }
    }
    public class MelsavelArcadeDeflectionNotice255 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnGUI measures the label's age from this value.
        /// </summary>
        private float born;
        private static AudioClip ping;
        private GUIStyle label;
        private void Awake()
        {
            born = Time.time;
            // Objects with this exact name skip the ping. They still show the label, because born
            // is already set.
            if (gameObject.name == "Melsavel_ArcadeDeflection399") return;
            try
            {
                if (ping == null)
                {
                    int n = 6720; float[] data = new float[n];
                    // 6720 samples is 0.28 s. The envelope rises linearly over 1/900 s and then
                    // decays, three partials are mixed, and a 400-sample fade brings the end to
                    // zero.
                    for (int i=0;i<n;i++){float t=i/24000f; float ping_env=Mathf.Min(1f,t*900f)*Mathf.Exp(-t*19f); float fade=Mathf.Clamp01((n-1-i)/400f); float tone=.55f*Mathf.Sin(2f*Mathf.PI*1040f*t)+.27f*Mathf.Sin(2f*Mathf.PI*2173f*t)+.18f*Mathf.Sin(2f*Mathf.PI*3421f*t); data[i]=tone*ping_env*fade*.65f;}
                    AudioClip clip=AudioClip.Create("Melsavel Arcade Deflection Ping",n,1,24000,false); if(clip.SetData(data,0)) ping=clip; else UnityEngine.Object.Destroy(clip);
                }
                // The source is added to this object, so its lifetime is tied to the notice.
                if(ping!=null){AudioSource source=gameObject.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=false;source.spatialBlend=.65f;source.minDistance=8f;source.maxDistance=90f;source.volume=.65f;source.clip=ping;source.Play();}
            }
            catch(Exception ex){Debug.LogWarning("[MelsavelDeflect255] Cosmetic audio unavailable: "+ex.Message);}
        }
        private void OnGUI()
        {
            // Draws only during Repaint events and only for the first 1.5 s.
            float age=Time.time-born; if(age<0||age>=1.5f||Event.current.type!=EventType.Repaint)return;
            Camera cam=Camera.main; if(cam==null)return;
            // The label starts 2.5 units above the object and rises 0.65 units per second. It is
            // skipped when the point is behind the camera (z <= 0) or off screen.
            Vector3 p=cam.WorldToScreenPoint(transform.position+Vector3.up*(2.5f+age*.65f)); if(p.z<=0||p.x<0||p.x>Screen.width||p.y<0||p.y>Screen.height)return;
            if(label==null){label=new GUIStyle(GUI.skin.label);label.alignment=TextAnchor.MiddleCenter;label.fontStyle=FontStyle.Bold;label.fontSize=22;label.normal.textColor=Color.white;}
            // Alpha stays at 1 until the last 0.3 s and then falls linearly; age 1.35 gives 0.5.
            // Screen y is flipped because GUI rects measure y from the top.
            float alpha=Mathf.Clamp01((1.5f-age)/.30f); Rect r=new Rect(p.x-90f,Screen.height-p.y-18f,180f,36f); Color old=GUI.color;
            // A black copy offset by 2 px makes the shadow. The finally block puts back the
            // previous GUI.color so later GUI drawing is not tinted.
            try{GUI.color=Color.black*0f+new Color(0,0,0,alpha); GUI.Label(new Rect(r.x+2,r.y+2,r.width,r.height),"DEFLECTED",label); GUI.color=new Color(1f,.92f,.25f,alpha); GUI.Label(r,"DEFLECTED",label);}finally{GUI.color=old;}
        }
    }
}
