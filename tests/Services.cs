using System;
using System.IO;

namespace talveno.tests
{
    /// <summary>
    /// Writes user records into the data folder of the running services stand-in; test users are
    /// all in tests.example, and each test class removes them when it ends.
    /// </summary>
    public class Services : IDisposable
    {
        public const string SpringBanner = "spring0offer0banner00001";
        public const string ClientBanner = "client0event0banner00002";

        public static string DataDir
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Talveno.sln")))
                {
                    // Trimming the trailing slash makes GetDirectoryName go up one folder instead
                    // of only dropping the separator.
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return Path.Combine(dir, "stubs", "TalvenoServices", "data");
            }
        }

        public static void WriteUser(string Email, string SyncMethod = "overwrite", string Title = "Engineer", string Configuration = "{}", bool BannerSelection = true)
        {
            // Configuration goes in as raw JSON, so it must be an object literal; the bool is
            // lower-cased to JSON's true or false.
            File.WriteAllText(Path.Combine(DataDir, Email + ".json"), "{ \"name\": \"Test User\", \"title\": \"" + Title + "\", \"sync_method\": \"" + SyncMethod + "\"," +
                " \"banner_selection_enabled\": " + BannerSelection.ToString().ToLower() + ", \"configuration\": " + Configuration + ", \"campaigns\": [" +
                " { \"id\": \"" + SpringBanner + "\", \"name\": \"Spring offer\", \"width\": 600, \"height\": 100, \"recipients\": [] }," +
                " { \"id\": \"" + ClientBanner + "\", \"name\": \"Client event\", \"width\": 468, \"height\": 60, \"recipients\": [ \"someone@client.example\" ] } ] }");
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(DataDir, "*@tests.example.json"))
            {
                File.Delete(file);
            }
        }
    }
}
