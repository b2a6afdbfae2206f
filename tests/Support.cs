using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Example;
using Xunit;

// The game's statics and Harmony are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftSearch.Tests {
    /// <summary>Starts the example's world with both plug-ins loaded, as the program does.</summary>
    internal static class Support {
        internal static Host Start(params string[] commands) {
            string config = Path.Combine(Path.GetTempPath(), "craftsearch-tests", Guid.NewGuid().ToString("N"));
            Host host = new Host(config);
            host.Load(Path.Combine(AppContext.BaseDirectory, "world.txt"));
            Run(host, commands);
            return host;
        }

        internal static void Run(Host host, params string[] commands) {
            foreach (string command in commands) {
                string output = host.Run(command);
                Assert.DoesNotContain("unknown command", output);
                Assert.DoesNotContain("no button", output);
            }
        }

        /// <summary>The quoted texts of the named lines of a part of the screen, in order.</summary>
        internal static List<string> Texts(Host host, string part, string name) {
            List<string> texts = new List<string>();
            foreach (Match match in Regex.Matches(host.Run("screen " + part), "^\\s*" + Regex.Escape(name) + " \"([^\"]*)\"", RegexOptions.Multiline)) {
                texts.Add(match.Groups[1].Value);
            }

            return texts;
        }

        internal static List<string> Recipes(Host host) => Texts(host, "RecipeList", "name");
    }
}
