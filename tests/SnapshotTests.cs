/*
 * Checks Snapshot's time arithmetic without any network: which lyric line is active at a position,
 * and how position and timer advance from the Received stamp only while playing.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Renleno.DesktopLyrics.Tests
{
    public sealed class SnapshotTests
    {
        [Fact]
        public void ActiveIndexIsTheLastLineAtOrBeforeThePosition()
        {
            var lines = new List<LyricLine> { new LyricLine { Time = 1000 }, new LyricLine { Time = 2000 }, new LyricLine { Time = 3000 } };
            // Before the first line, and for an empty list, no line is active.
            Assert.Equal(-1, Snapshot.ActiveIndex(lines, 999));
            Assert.Equal(1, Snapshot.ActiveIndex(lines, 2000));
            // 2999 is still before the third line's 3000, so the second line, index 1, stays
            // active.
            Assert.Equal(1, Snapshot.ActiveIndex(lines, 2999));
            Assert.Equal(2, Snapshot.ActiveIndex(lines, 90000));
            Assert.Equal(-1, Snapshot.ActiveIndex(new List<LyricLine>(), 5000));
        }

        [Fact]
        public void PositionRunsOnlyWhilePlaying()
        {
            var playing = new Snapshot { Playing = true, Position = 1000, Received = DateTime.UtcNow.AddSeconds(-2) };
            // Playing adds the two seconds since Received: 1000 + 2000 gives about 3000 ms, and
            // the range allows for a slow run.
            Assert.InRange(playing.CurrentPosition, 3000, 3500);
            var paused = new Snapshot { Position = 1000, Received = DateTime.UtcNow.AddSeconds(-2) };
            Assert.Equal(1000, paused.CurrentPosition);
        }

        [Fact]
        public void TimerCountsDownWhilePlayingAndStopsAtZero()
        {
            var received = DateTime.UtcNow.AddSeconds(-61.5);
            // 25:00 less 61.5 s is 23:58.5, shown as 23:59, so a partly elapsed second still
            // counts.
            Assert.Equal("23:59", new Snapshot { Playing = true, TimerValue = "25:00", Received = received }.CurrentTimer);
            // A timer that would pass zero stops at 0:00.
            Assert.Equal("0:00", new Snapshot { Playing = true, TimerValue = "0:30", Received = received }.CurrentTimer);
            Assert.Equal("25:00", new Snapshot { TimerValue = "25:00", Received = received }.CurrentTimer);
            // Text that is not a time passes through unchanged, and a missing timer gives an empty
            // string.
            Assert.Equal("Break", new Snapshot { Playing = true, TimerValue = "Break", Received = received }.CurrentTimer);
            Assert.Equal("", new Snapshot { Playing = true, Received = received }.CurrentTimer);
        }
    }
}
