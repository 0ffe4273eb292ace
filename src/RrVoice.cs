using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rrambaduli
{
    /// <summary>
    /// The voice groups of the two heads. They are sent over RPC as ints, so the order must match on every peer.
    /// </summary>
    public enum Voice { Idle, Search, Notice, BiteLeft, BiteRight, SecondBiteLeft, SecondBiteRight, Laser, Hit, Hurt, Stun, Death }

    /// <summary>
    /// The heads' lines are the bundle's clips named rr_vo_&lt;group&gt;_&lt;n&gt;, each group's clips in name order, so an
    /// index sent by the host picks the same clip on every peer.
    /// </summary>
    internal static class RrVoice
    {
        private static Dictionary<Voice, AudioClip[]> lines;

        private static AudioClip[] Lines(Voice group)
        {
            // Built once, on the first line after RrFactory has loaded the clips.
            lines ??= Enum.GetValues(typeof(Voice)).Cast<Voice>().ToDictionary(v => v, v => RrFactory.Clips
                .Where(c => c.Key.StartsWith($"rr_vo_{v.ToString().ToLowerInvariant()}_"))
                .OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Value).ToArray());
            return lines[group];
        }

        internal static int Count(Voice group) => Lines(group).Length;

        internal static AudioClip Get(Voice group, int index) =>
            index >= 0 && index < Count(group) ? Lines(group)[index] : null;

        internal static float Duration(AudioClip clip) => clip ? clip.length : 0f;
    }
}
