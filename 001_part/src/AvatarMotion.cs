/*
 * Reads the sprite layout and clip table from an embedded JSON resource, then turns a clock value
 * into an atlas frame index. Set starts a clip and pushes the next idle gesture 30 seconds out.
 * Frame is polled with the current time: it rolls a gesture once idle has waited long enough and
 * drops finished one-shot clips back to idle. Both take the same millisecond clock, since elapsed
 * time is their difference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// The sprite sheet's layout and its named clips, read from the embedded
/// AvatarMotion.json: each clip is a first frame and a frame count, and
/// idleGestures lists the clips idle may roll into.
/// </summary>
internal sealed class AvatarMotionAtlas {
    public int columns { get; set; }
    public int rows { get; set; }
    public int fps { get; set; }
    public Dictionary<string, int[]> clips { get; set; }
    public string[] idleGestures { get; set; }

    /// <summary>
    /// JavaScriptSerializer fills these properties by matching the JSON keys to their lowercase
    /// names.
    /// </summary>
    internal static AvatarMotionAtlas Load() {
        using (Stream s = typeof(AvatarMotionAtlas).Assembly.GetManifestResourceStream("AvatarMotion.json"))
        using (StreamReader r = new StreamReader(s))
            return new JavaScriptSerializer().Deserialize<AvatarMotionAtlas>(r.ReadToEnd());
    }
}

/// <summary>
/// Playback: idle rolls a gesture now and then, a one-shot clip falls back to
/// idle once it has played, and listen/work/speak hold until replaced.
/// </summary>
internal sealed class AvatarAnimation {
    const int GestureDelay = 30000;             // a gesture at most this often

    readonly AvatarMotionAtlas atlas;
    readonly Random       random;
    long     started;                           // when the current clip began
    long     nextGesture;                       // earliest time idle rolls a gesture
    string   clip = "idle";
    int      lastGesture = -1;                  // never roll the last gesture twice

    internal AvatarAnimation(AvatarMotionAtlas atlas, Random random) {
        this.atlas = atlas;
        this.random = random;
    }

    /// <summary>The clip now playing.</summary>
    internal string Clip { get { return clip; } }

    /// <summary>The named clip plays from its first frame.</summary>
    internal void Set(string name, long now) {
        // Unknown names are ignored, so the current clip and its timers stay as they were.
        if (!atlas.clips.ContainsKey(name)) return;
        clip = name;
        started = now;
        nextGesture = now + GestureDelay;
    }

    /// <summary>The atlas frame to show at this instant.</summary>
    internal int Frame(long now) {
        if (clip == "idle" && now >= nextGesture) {
            int n = atlas.idleGestures.Length;
            // The offsets 1 to n-1 skip the last pick: with n = 4 and last 2, g is 3, 0 or 1.
            int g = lastGesture < 0 ? random.Next(n) :
                (lastGesture + 1 + random.Next(n - 1)) % n;
            lastGesture = g;
            Set(atlas.idleGestures[g], now);
        }
        int[] c = atlas.clips[clip];
        // Elapsed milliseconds times fps over 1000, so 2500 ms at 10 fps gives frame 25; Max keeps
        // an earlier now at frame 0.
        long f = Math.Max(0, now - started) * atlas.fps / 1000;
        if (f >= c[1] && clip != "idle" && clip != "listen" && clip != "work" && clip != "speak") {
            // This fallback bypasses Set, so nextGesture stays 30 seconds after the gesture began.
            clip = "idle";
            started = now;
            c = atlas.clips[clip];
            f = 0;
        }
        // c holds the first frame and the count, and the modulo loops idle and the held clips.
        return c[0] + (int)(f % c[1]);
    }
}
