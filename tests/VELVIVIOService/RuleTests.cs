/*
 * Checks how the service compares, keeps and hands back rules. The first test calls
 * BackupRule.Equals directly. The others start a service through RunningService and send rules
 * with SetRules. They poll with Eventually until the rules show up, then read them back by user,
 * by source, destination and user, or one at a time between a Begin call and an End call. Each
 * service test disposes its RunningService, which stops the service and deletes the data folder it
 * made.
 */
extern alias service;

using System.IO;
using System.Linq;
using Xunit;
using BackupRule = service::VELVIVIO.BackupRule;
using FileExtension = service::VELVIVIO.FileExtension;
using IBackupManager = service::IBackupManager;
using static Tests.VELVIVIOService.Rules;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// The rules the service's jobs rest on: when a rule sent again counts as changed, paging past
    /// the end, and how a path is kept from its root down.
    /// </summary>
    [Collection("VELVIVIOService")]
    public class RuleTests
    {
        /// <summary>
        /// The assertions hold that equality follows user, path, destination and the extensions
        /// with their settings. Path and destination compare without regard to letter case, and
        /// extensions compare in any order. ID, SourceID and DestinationID, set only on the stored
        /// rule, play no part.
        /// </summary>
        [Fact]
        public void RulesAreEqualOnWhatAUserSets()
        {
            FileExtension doc = new FileExtension("*.doc", true, 0, 0);
            FileExtension xls = new FileExtension("*.xls", false, 0, FileAttributes.Hidden);
            BackupRule stored = Rule(3, "/home/ann/", "uuid:1\\", doc, xls);
            stored.ID = 12;
            stored.SourceID = 4;
            stored.DestinationID = 5;

            Assert.True(Rule(3, "/HOME/ANN/", "UUID:1\\", xls, doc).Equals(stored));
            Assert.False(Rule(3, "/home/ann/", "uuid:1\\", doc).Equals(stored));
            // The pattern and flag are the same as xls, with attributes 0 instead of Hidden; that
            // difference alone makes the rules unequal.
            Assert.False(Rule(3, "/home/ann/", "uuid:1\\", doc, new FileExtension("*.xls", false, 0, 0)).Equals(stored));
            Assert.False(Rule(4, "/home/ann/", "uuid:1\\", doc, xls).Equals(stored));
        }

        /// <summary>
        /// A rule with the same user, path and destination as a stored one replaces it and keeps
        /// its ID. Path letters differing only in case still match the stored rule, and a null
        /// destination makes a separate rule.
        /// </summary>
        [Fact]
        public void ARuleSentAgainIsUpdatedInPlaceOnlyWhenChanged()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                client.SetRules(new[] { Rule(ann, "/home/ann/", "uuid:1\\", new FileExtension("*.doc", true, 0, 0)) });
                RunningService.Eventually(() => 1 == client.GetRulesByUser(ann).Length);
                BackupRule first = client.GetRulesByUser(ann).Single();

                BackupRule changed = Rule(ann, "/home/ann/", "uuid:1\\", new FileExtension("*.xls", true, 0, 0));
                changed.IncludeSubPaths = true;
                client.SetRules(new[] { changed });
                // Waits on IncludeSubPaths, the field the update changes, since the rule count
                // stays at one.
                RunningService.Eventually(() => client.GetRulesByUser(ann).Single().IncludeSubPaths);

                BackupRule second = client.GetRulesByUser(ann).Single();
                Assert.Equal(first.ID, second.ID);
                Assert.Equal("*.xls", second.Extensions.Single().Extension);

                // The same rule again, with the path in other letters, is no new rule.
                BackupRule same = Rule(ann, "/HOME/ANN/", "uuid:1\\", new FileExtension("*.xls", true, 0, 0));
                same.IncludeSubPaths = true;
                client.SetRules(new[] { same, Rule(ann, "/tmp/", "uuid:1\\") });
                // The repeated rule changes nothing visible, so the wait is on the new /tmp/ rule;
                // the stored path keeps its first, lower-case spelling.
                RunningService.Eventually(() => client.GetRulesByUser(ann).Any(r => r.Path == "/tmp/"));
                BackupRule[] rules = client.GetRulesByUser(ann);
                Assert.Equal(new[] { "/home/ann/", "/tmp/" }, rules.Select(r => r.Path).OrderBy(p => p).ToArray());
                Assert.Equal(second.ID, rules.Single(r => r.Path == "/home/ann/").ID);

                // A rule without a destination and one with it, on the same path, are two rules.
                client.SetRules(new[] { Rule(ann, "/srv/", null) });
                RunningService.Eventually(() => 3 == client.GetRulesByUser(ann).Length);
                client.SetRules(new[] { Rule(ann, "/srv/", "uuid:1\\") });
                RunningService.Eventually(() => 4 == client.GetRulesByUser(ann).Length);
                // Only the three rules with destination uuid:1\ come back for root /; the /srv/
                // rule with no destination is left out.
                Assert.Equal(new[] { "/home/ann/", "/srv/", "/tmp/" }, client.GetRulesBySourceDestinationUser("/", "uuid:1\\", ann).Select(r => r.Path).OrderBy(p => p).ToArray());
            }
        }

        /// <summary>
        /// Single rules by index are served only between BeginGetRulesByUser, which returns the
        /// count, and EndGetRulesByUser. Before Begin, at an index equal to the count, and after
        /// End, the result is null.
        /// </summary>
        [Fact]
        public void PagingOutOfRangeGivesNoRule()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                client.SetRules(new[] { Rule(ann, "/home/ann/", "uuid:1\\") });
                RunningService.Eventually(() => 1 == client.GetRulesByUser(ann).Length);

                Assert.Null(client.GetRuleByUser(0, ann));
                Assert.Equal(1, client.BeginGetRulesByUser(ann));
                Assert.NotNull(client.GetRuleByUser(0, ann));
                Assert.Null(client.GetRuleByUser(1, ann));
                client.EndGetRulesByUser(ann);
                Assert.Null(client.GetRuleByUser(0, ann));

                // A destination with no rules gives a count of 0, and index 0 then yields null.
                Assert.Equal(0, client.BeginGetRulesBySourceDestinationUser("/", "uuid:2\\", ann));
                Assert.Null(client.GetRuleBySourceDestinationUser(0, "/", "uuid:2\\", ann));
            }
        }

        /// <summary>
        /// A doubled separator is folded and a trailing one added, so /home//ann/Documents is kept
        /// as /home/ann/Documents/. Drive and UNC paths that already end in a backslash stay as
        /// sent.
        /// </summary>
        [Fact]
        public void PathsAreKeptFromTheirRootForEveryKindOfRoot()
        {
            using (RunningService running = new RunningService())
            {
                IBackupManager client = running.Client();
                int ann = client.GetUserID("ann");
                client.SetRules(new[]
                {
                    Rule(ann, "/", "uuid:1\\"),
                    Rule(ann, "/home//ann/Documents", "uuid:1\\"),
                    Rule(ann, "C:\\Users\\Ann\\", "E:\\"),
                    Rule(ann, "\\\\server\\share\\Ann\\", "uuid:1\\"),
                });
                RunningService.Eventually(() => 4 == client.GetRulesByUser(ann).Length);

                Assert.Equal(new[] { "/", "/home/ann/Documents/", "C:\\Users\\Ann\\", "\\\\server\\share\\Ann\\" },
                    client.GetRulesByUser(ann).Select(r => r.Path).OrderBy(p => p, System.StringComparer.Ordinal).ToArray());
                // For source C:\ and destination E:\, only the rule below C:\ with that
                // destination comes back.
                Assert.Equal(new[] { "C:\\Users\\Ann\\" }, client.GetRulesBySourceDestinationUser("C:\\", "E:\\", ann).Select(r => r.Path).ToArray());
            }
        }
    }
}
