/*
 * Tests that Conf loads a conf file from a test folder, reads typed values and commits changes,
 * and that SerialWorkQueue keeps order and finishes its work on shutdown.
 */
using BrilaLix.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Installer.Tests
{
    public class HDCommonTests
    {
        [Fact]
        public void ConfLoadsTheUserDefinedDirsFileAndCommitsTypedChanges()
        {
            using (var env = new TestEnv())
            {
                File.WriteAllLines(Path.Combine(env.Dir, "brilalix.conf"), new[]
                {
                    "bst.locale=en-US",
                    "bst.mem_pcd_enabled=1",
                    "bst.installed_images=Pie64,Nougat32",
                    "bst.instance.Pie64.fb_width=1280",
                    "bst.instance.Pie64.fb_height=720",
                    "bst.instance.Nougat32.ram=2048"
                });
                // Set before the first Conf read, since Conf reads the file only at that moment.
                RegistryManager.Instance.UserDefinedDir = env.Dir;

                Assert.Equal("en-US", Conf.ConfGetString("bst.locale"));
                Assert.True(Conf.ConfGetBool("bst.mem_pcd_enabled"));
                // bst.installed_images is split on commas, keeping the order in the file.
                Assert.Equal(new List<string> { "Pie64", "Nougat32" }, ConfReader.InstalledImages);
                Assert.Equal(720, ConfReader.Guest("Pie64").FbHeight);
                Assert.Equal("", Conf.ConfGetString("bst.missing"));
                Assert.False(Conf.ConfGetBool("bst.missing"));
                Assert.Equal(0L, Conf.ConfGetI64("bst.missing"));

                // Each setter changes only memory; the file checked below is the one that
                // ConfCommitToFile writes.
                Conf.ConfSetMultiString("bst.custom_resolutions", new List<string> { "1 x 2", "3 x 4" });
                Conf.ConfSetBool("bst.mem_pcd_enabled", false);
                // The line break is stripped, so the stored value is "xy".
                Conf.ConfSetString("bst.shortcut.a", "x\ny");
                // Removes only Nougat32's ram key; Pie64's instance keys remain, as the assertions
                // below check.
                Conf.ConfDeleteInstance("Nougat32");
                string output = Path.Combine(env.Dir, "new.conf");
                Assert.True(Conf.ConfCommitToFile(output));
                // A missing folder gives false rather than an exception.
                Assert.False(Conf.ConfCommitToFile(Path.Combine(env.Dir, "missing", "folder.conf")));

                string[] lines = File.ReadAllLines(output);
                Assert.Contains("bst.custom_resolutions=1 x 2,3 x 4", lines);
                Assert.Contains("bst.mem_pcd_enabled=0", lines);
                Assert.Contains("bst.shortcut.a=xy", lines);
                Assert.Contains("bst.instance.Pie64.fb_width=1280", lines);
                Assert.DoesNotContain(lines, l => l.StartsWith("bst.instance.Nougat32."));
            }
        }

        [Fact]
        public void SerialWorkQueueRunsWorkInOrderAndStopLetsQueuedWorkFinish()
        {
            var queue = new SerialWorkQueue();
            var done = new List<int>();
            // This item is enqueued before Start and still runs first. The test expects a throwing
            // item to leave later items running, and Stop followed by Join to wait for all queued
            // work.
            queue.Enqueue(() => { Thread.Sleep(50); done.Add(1); });
            queue.Start();
            queue.Enqueue(() => { throw new InvalidOperationException("one failing item"); });
            queue.Enqueue(() => done.Add(2));
            queue.Stop();
            queue.Join();

            Assert.Equal(new List<int> { 1, 2 }, done);
        }
    }
}
