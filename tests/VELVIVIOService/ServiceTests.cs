/*
 * Drives the service's jobs end to end. Each test starts a service with a data folder of its own,
 * takes a client once the host answers, and sends rules or settings through it. It then waits with
 * Eventually for the queued work before asserting. Rules come from the local Rule helper with one
 * shared destination, and Paths sorts them so results do not hang on the order the service
 * returns. The configuration test runs three services one after another on one data folder to show
 * settings outliving a restart.
 */
extern alias service;

using System;
using System.IO;
using System.Linq;
using Xunit;
using BackupRule = service::VELVIVIO.BackupRule;
using FileExtension = service::VELVIVIO.FileExtension;
using IBackupManager = service::IBackupManager;
using ThrottleLevel = service::VELVIVIO.ThrottleLevel;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// The service's jobs, each through a WCF client of a started service, as the user interface
    /// calls them.
    /// </summary>
    [Collection("VELVIVIOService")]
    public class ServiceTests
    {
        /// <summary>
        /// Every rule built here goes to this destination, so queries by source, destination and
        /// user can name it.
        /// </summary>
        const string Destination = "uuid:5f1c2a\\";

        /// <summary>
        /// Each pattern becomes a FileExtension with the same flag and zero values, and sub-paths
        /// are included. This adds to the enabled, including rule that Rules.Rule builds.
        /// </summary>
        static BackupRule Rule(int userID, string path, params string[] extensions)
        {
            BackupRule rule = Rules.Rule(userID, path, Destination, extensions.Select(e => new FileExtension(e, true, 0, 0)).ToArray());
            rule.IncludeSubPaths = true;
            return rule;
        }

        static string[] Paths(BackupRule[] rules)
        {
            return rules.Select(r => r.Path).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void StartAndStopThroughOnStartAndOnStop()
        {
            using (RunningService running = new RunningService())
            {
                // Client returns only once the service answers GetUsers, so the host is open
                // before Stop runs.
                running.Client();
                // Stopping before the log is read makes the stop line the last one in it.
                running.Stop();

                Assert.True(File.Exists(Path.Combine(running.DataFolder, "Settings.db3")));
                string[] log = File.ReadAllLines(Path.Combine(running.DataFolder, "VELVIVIO.log"));
                Assert.Contains("INFO  Service: VELVIVIO starting.", log[0]);
                Assert.Contains("INFO  Controller: Started", string.Join("\n", log));
                Assert.Contains("INFO  Service: VELVIVIO stopped.", log[log.Length - 1]);
            }
        }

        [Fact]
        public void RulesSetInABatchForOneUserAndAllAtOnceForAnother()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                int bob = client.GetUserID("bob");

                // The first user's rules arrive one by one between BeginSetRules and EndSetRules;
                // the second user's come as one SetRules array.
                client.BeginSetRules(ann);
                client.SetRule(ann, Rule(ann, "/home/ann/Documents/", "*.doc"));
                client.SetRule(ann, Rule(ann, "/home/ann/Pictures/"));
                client.EndSetRules(ann);
                client.SetRules(new[] { Rule(bob, "/home/bob/") });
                RunningService.Eventually(() => 2 == client.GetRulesByUser(ann).Length && 1 == client.GetRulesByUser(bob).Length);

                BackupRule[] annRules = client.GetRulesByUser(ann);
                Assert.Equal(new[] { "/home/ann/Documents/", "/home/ann/Pictures/" }, Paths(annRules));
                Assert.Equal("*.doc", annRules.Single(r => r.Path.EndsWith("Documents/")).Extensions.Single().Extension);
                Assert.Equal(new[] { "/home/bob/" }, Paths(client.GetRulesByUser(bob)));
                // The destination is kept exactly as sent.
                Assert.All(annRules, r => Assert.Equal(Destination, r.Destination));
            }
        }

        [Fact]
        public void RulesReadBySourceDestinationAndUserAndPaged()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                client.SetRules(new[] { Rule(ann, "/home/ann/"), Rule(ann, "/srv/data/") });
                RunningService.Eventually(() => 2 == client.GetRulesByUser(ann).Length);

                // With source /home/ann/ both rules still come back, so the source does not narrow
                // the result to paths below it. A different destination gives none.
                Assert.Equal(new[] { "/home/ann/", "/srv/data/" }, Paths(client.GetRulesBySourceDestinationUser("/home/ann/", Destination, ann)));
                Assert.Empty(client.GetRulesBySourceDestinationUser("/home/ann/", "uuid:other\\", ann));

                int count = client.BeginGetRulesByUser(ann);
                // Indexes run from 0 to count - 1, and only between the Begin and End calls.
                string[] paged = Enumerable.Range(0, count).Select(i => client.GetRuleByUser(i, ann).Path).OrderBy(p => p).ToArray();
                client.EndGetRulesByUser(ann);
                Assert.Equal(new[] { "/home/ann/", "/srv/data/" }, paged);

                // Root / with this destination counts both rules, and index 1, the last one,
                // yields a rule.
                count = client.BeginGetRulesBySourceDestinationUser("/", Destination, ann);
                Assert.Equal(2, count);
                Assert.NotNull(client.GetRuleBySourceDestinationUser(1, "/", Destination, ann));
                client.EndGetRulesBySourceDestinationUser("/", Destination, ann);
            }
        }

        [Fact]
        public void UsersAreListedWithTheirIDs()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                // On a fresh service, asking for an ID is enough for the name to be listed by
                // GetUsers. Asking again returns the same ID.
                int ann = client.GetUserID("ann");
                int bob = client.GetUserID("bob");

                Assert.NotEqual(ann, bob);
                Assert.Equal(ann, client.GetUserID("ann"));
                Assert.Equal(new[] { "ann", "bob" }, client.GetUsers().OrderBy(u => u).ToArray());
                // An empty name gives -1.
                Assert.Equal(-1, client.GetUserID(""));
            }
        }

        /// <summary>
        /// Rules with user ID -1 are the global ones; RemoveGlobalRules clears them and leaves a
        /// user's rules in place.
        /// </summary>
        [Fact]
        public void RemoveGlobalRulesRemovesOnlyTheRulesOfUserMinusOne()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                client.SetRules(new[] { Rule(-1, "/etc/", "*.conf"), Rule(-1, "/srv/"), Rule(ann, "/home/ann/") });
                RunningService.Eventually(() => 2 == client.GetRulesByUser(-1).Length && 1 == client.GetRulesByUser(ann).Length);

                client.RemoveGlobalRules();
                RunningService.Eventually(() => 0 == client.GetRulesByUser(-1).Length);

                Assert.Empty(client.GetRulesByUser(-1));
                Assert.Equal(new[] { "/home/ann/" }, Paths(client.GetRulesByUser(ann)));
            }
        }

        /// <summary>
        /// Throttle, pause, instance count and destination root are set through the client. A
        /// second service on the same data folder reads them back and finds them as elements in
        /// configuration.xml. That run then rewrites the file with whitespace between tags removed,
        /// e.g. "&lt;A&gt;\n  &lt;B&gt;" becomes "&lt;A&gt;&lt;B&gt;", and a third run still reads
        /// the same four values.
        /// </summary>
        [Fact]
        public void ConfigurationIsKeptInConfigurationXmlAndSurvivesARestart()
        {
            string dataHome = RunningService.NewDataHome();
            using (RunningService running = new RunningService(dataHome))
            {
                IBackupManager client = running.Client();
                client.Throttle = ThrottleLevel.Idle;
                client.IsBackupPaused = true;
                client.Instances = 7;
                client.DestinationRoot = Destination;
            }

            using (RunningService running = new RunningService(dataHome))
            {
                IBackupManager client = running.Client();
                Assert.Equal(ThrottleLevel.Idle, client.Throttle);
                Assert.True(client.IsBackupPaused);
                Assert.Equal(7, client.Instances);
                Assert.Equal(Destination, client.DestinationRoot);
                string xml = File.ReadAllText(Path.Combine(running.DataFolder, "configuration.xml"));
                Assert.Contains("<Throttle>Idle</Throttle>", xml);
                Assert.Contains("<Instances>7</Instances>", xml);
                // The same settings written on one line, with no whitespace between the elements.
                File.WriteAllText(Path.Combine(running.DataFolder, "configuration.xml"), System.Text.RegularExpressions.Regex.Replace(xml, ">\\s+<", "><"));
            }

            using (RunningService running = new RunningService(dataHome))
            {
                IBackupManager client = running.Client();
                Assert.Equal(new object[] { ThrottleLevel.Idle, true, 7, Destination }, new object[] { client.Throttle, client.IsBackupPaused, client.Instances, client.DestinationRoot });
            }
            // The folder came from NewDataHome and was passed in, so no RunningService deletes it;
            // the test does.
            Directory.Delete(dataHome, true);
        }
    }
}
