/*
 * Collects printed lines under one lock; Add stores a line and wakes any waiters, and WaitFor
 * rechecks Matching after each wake until enough lines hold the text or the timeout fails the
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// What a program or stand-in printed, line by line, for the tests to wait for.
    /// </summary>
    public sealed class Lines
    {
        private readonly List<string> lines = new List<string>();

        public void Add(string line)
        {
            // Output events give null once the stream closes, and that is not a line.
            if (line == null)
                return;
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        public string[] Matching(string text)
        {
            lock (lines) return lines.Where(l => l.Contains(text)).ToArray();
        }

        // The count-th line that holds the text, waited for.
        public string WaitFor(string text, int count = 1, int timeoutMilliseconds = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            lock (lines)
            {
                while (true)
                {
                    var matching = Matching(text);
                    // With count 2 and lines 'a x', 'b', 'c x', the text 'x' returns 'c x'.
                    if (matching.Length >= count)
                        return matching[count - 1];
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        Assert.Fail("'" + text + "' not seen " + count + " time(s) in:\n" + string.Join("\n", lines));
                    // Gives up the lock until Add pulses or the time left runs out.
                    Monitor.Wait(lines, left);
                }
            }
        }
    }
}
