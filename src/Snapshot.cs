using System;
using System.Collections.Generic;

namespace Renleno.DesktopLyrics
{
    /// <summary>One lyric line: its time in milliseconds from the start of the song, and its text.</summary>
    internal sealed class LyricLine
    {
        public double Time { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// What the web app last sent: the song, its lines, the playback position and the focus timer,
    /// with the moment it arrived, from which the position and the timer run on.
    /// </summary>
    internal sealed class Snapshot
    {
        public string Revision { get; set; } = "";
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Message { get; set; } = "";
        public string TimerValue { get; set; } = "";
        public string TimerLabel { get; set; } = "";
        public bool Playing { get; set; }
        public double Position { get; set; }
        public List<LyricLine> Lines { get; set; } = new List<LyricLine>();
        public DateTime Received { get; set; } = DateTime.UtcNow;

        public double CurrentPosition
        {
            get { return Playing ? Position + (DateTime.UtcNow - Received).TotalMilliseconds : Position; }
        }

        public string CurrentTimer
        {
            get
            {
                // Only a playing minutes:seconds value counts down; anything else shows as sent.
                var parts = TimerValue.Split(':');
                int minutes, seconds;
                if (!Playing || parts.Length != 2 || !int.TryParse(parts[0], out minutes) || !int.TryParse(parts[1], out seconds)) return TimerValue;
                int left = Math.Max(0, minutes * 60 + seconds - (int)(DateTime.UtcNow - Received).TotalSeconds);
                return left / 60 + ":" + (left % 60).ToString("00");
            }
        }

        public static int ActiveIndex(List<LyricLine> lines, double position)
        {
            // Lines are ordered by time, so the last one at or before the position is active.
            int index = -1;
            for (int i = 0; i < lines.Count && lines[i].Time <= position; i++) index = i;
            return index;
        }
    }
}
