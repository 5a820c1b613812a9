/*
 * Checks that a BackgroundThread registered under a unique key reruns its delegate on each
 * trigger, still waits RunSpan after a run that throws, and writes the thrown error to a log file
 * named after the key under Log/BgThread/.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EB_CORE;
using Xunit;

namespace MibeLix.Tests
{
    public class BackgroundThreadTests
    {
        [Fact]
        public void RepeatsTheTaskAndLogsAFailure()
        {
            string key = "bg_" + Guid.NewGuid().ToString("N");
            int runs = 0;
            var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var bg = new BackgroundThread(key) { RunSpan = 100 };
            bg.dg = new Action<string>(arg =>
            {
                // Odd-numbered runs (the 1st and 3rd) throw and even-numbered runs record the
                // argument, so four runs give two logged failures and two "A" entries.
                if (Interlocked.Increment(ref runs) % 2 == 1)
                    throw EX.Error("第一次失败");
                seen.Enqueue(arg);
            });
            bg.set_arg("A");
            Assert.True(BackgroundThread.ContainsThread(key));
            var watch = Stopwatch.StartNew();
            bg.trigger();
            bg.trigger();

            // Polls up to 200 × 20 ms, about four seconds, for the fourth run before asserting.
            for (int i = 0; i < 200 && runs < 4; i++)
                Thread.Sleep(20);
            Assert.True(runs >= 4);
            // 失败之后同样等待RunSpan：四次运行之间至少三次等待
            Assert.True(watch.ElapsedMilliseconds >= 280, watch.ElapsedMilliseconds.ToString());
            Assert.All(seen, o => Assert.Equal("A", o));
            string log = Path.Combine(NH.GetFilePath("Log/BgThread/"), key + ".log");
            Assert.Contains("第一次失败", File.ReadAllText(log));
        }
    }
}
