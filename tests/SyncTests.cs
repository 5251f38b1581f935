/*
 * Integration tests that run the sync program against the test database and a JSON directory file,
 * then check the resulting user rows and per-mandator configuration values. The constructor wipes
 * the tables, deletes the side file holding tokens, adds one active mandator with an app id and
 * writes the unchanged directory. A test then edits its own copy of the directory, rewrites the
 * file, runs the program one or more times and queries the results. Test parallelization is off
 * because every test shares the same database and the same file.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AzureSyncUsersJob.Tests
{
    /// <summary>
    /// Runs the program against the test database and a directory file that each test writes: anna is in
    /// the mapped groups "Users" (role 10) and "Admins" (role 20), ben and carla only in "Users".
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Fixed mandator id that the one-argument Config overload and most queries default to.
        /// </summary>
        private static readonly Guid MandatorId = new Guid("11111111-0000-4000-8000-000000000001");
        /// <summary>
        /// Stored as each mandator's defaultorganisationunit; a newly imported user is expected to
        /// be linked to it.
        /// </summary>
        private static readonly Guid DefaultUnit = new Guid("11111111-0000-4000-8000-0000000000a1");
        /// <summary>
        /// Read from the test config, which RunJob copies beside the program, so the tests and the
        /// program share the same settings.
        /// </summary>
        private static readonly string DirectoryFile = ConfigurationManager.AppSettings["GraphDirectoryFile"];
        /// <summary>
        /// Only the child elements of the mapping; AddMandator and the duplicate-role test wrap
        /// them in an AzureSync element. Only Germany has a country mapping, which the France test
        /// relies on.
        /// </summary>
        private const string Mapping = @"<RoleMapping azureGroup='Users' veldabexRoleId='10' /><RoleMapping azureGroup='Admins' veldabexRoleId='20' />
            <ClaimMapping veldabexClaim='Logon' azureClaim='UserPrincipalName' /><ClaimMapping veldabexClaim='FirstName' azureClaim='GivenName' />
            <ClaimMapping veldabexClaim='BusinessContact.CountryValue' azureClaim='Country' /><ClaimMapping veldabexClaim='BusinessContact.City' azureClaim='City' />
            <ClaimMapping veldabexClaim='BusinessContact.Phone' azureClaim='BusinessPhones' /><CountryMapping azureCountry='Germany' veldabexCountryCode='DE' />";

        /// <summary>
        /// An instance field: xUnit builds a new SyncTests for each test, so one test's edits never
        /// reach another.
        /// </summary>
        private readonly JObject directory = new JObject
        {
            ["users"] = new JArray(AzureUser(1, "anna"), AzureUser(2, "ben"), AzureUser(3, "carla")),
            ["groups"] = new JArray(
                AzureGroup(10, "Users", 1, 2, 3), AzureGroup(20, "Admins", 1))
        };

        public SyncTests()
        {
            // Only mandator-specific configuration rows are removed; global ones such as the
            // signing certificate stay.
            Database.Execute("delete from userorganisationunit; delete from users; delete from configuration where mandatorid is not null; delete from mandator");
            // Removes the ".tokens" file beside the directory file so nothing stored there by an
            // earlier run reaches this test.
            File.Delete(DirectoryFile + ".tokens");
            AddMandator(MandatorId, true, "app");
            // Tests that edit the directory call WriteDirectory again before RunJob; the rest run
            // against this unchanged file.
            WriteDirectory();
        }

        [Fact]
        public void JobSyncsOnlyActiveMandatorsWithAnAppId()
        {
            var withoutAppId = Guid.NewGuid();
            var inactive = Guid.NewGuid();
            // This mandator and the inactive one still get an AzureTenantId, so only the missing
            // app id or the inactive flag sets them apart.
            AddMandator(withoutAppId, true, null);
            AddMandator(inactive, false, "app");

            RunJob();

            Assert.NotNull(Config("AzureUsersDeltaToken"));
            Assert.Null(Config("AzureUsersDeltaToken", withoutAppId));
            Assert.Null(Config("AzureUsersDeltaToken", inactive));
        }

        [Fact]
        public void FirstRunImportsMappedUsersAndLinksAnExistingLogon()
        {
            // ben's values already match the directory's, so only his Azure id is new.
            Database.Execute("with ben as (insert into users (mandatorid, logon, firstname, city, country, phone) values (@p0, 'ben@example.com', 'Ben', 'Berlin', 'DE', '+49 2') returning id) "
                + "insert into userorganisationunit select id, @p1, 0 from ben", MandatorId, DefaultUnit);

            RunJob();

            // anna is new: the mapping turns givenName into "Anna", Germany into "DE", and
            // businessPhones ["+49 1", "+49 0"] into "+49 1", its first entry.
            var anna = Row("anna");
            Assert.Equal("Anna", anna["firstname"]);
            Assert.Equal("Berlin", anna["city"]);
            Assert.Equal("DE", anna["country"]);
            Assert.Equal("+49 1", anna["phone"]);
            Assert.Equal(new Guid(Id(1)), anna["azureid"]);
            Assert.Equal(DefaultUnit, Database.Scalar("select organisationunitid from userorganisationunit where userid = @p0", anna["id"]));
            // ben was matched by logon rather than inserted again; Row would throw if two ben rows
            // existed.
            Assert.Equal(new Guid(Id(2)), Row("ben")["azureid"]);
        }

        [Fact]
        public void FirstRunGivesTheHighestMappedRoleAndLowersNone()
        {
            // Role 30 is higher than either mapped role (10, 20), so ben must keep it.
            Database.Execute("insert into users (mandatorid, logon, securityid) values (@p0, 'ben@example.com', 30)", MandatorId);
            // A group among the members of "Users" is no user to import.
            ((JArray)directory["groups"]).Add(AzureGroup(30, "Team", 1));
            ((JArray)directory["groups"][0]["members"]).Add(Id(30));
            WriteDirectory();

            RunJob();

            // anna is in Users (10) and Admins (20), so she gets the higher of the two; carla,
            // only in Users, gets 10.
            Assert.Equal(20, Row("anna")["securityid"]);
            Assert.Equal(30, Row("ben")["securityid"]);
            Assert.Equal(10, Row("carla")["securityid"]);
        }

        [Fact]
        public void DeltaRunUpdatesChangedUsersAndResignsRemovedOnesOnce()
        {
            RunJob();
            // Kept so that the same delta can be replayed later.
            var firstToken = Config("AzureUsersDeltaToken");
            directory["users"][0]["city"] = "Hamburg";
            // Removes carla from the users list while she is still a member of "Users"; the second
            // run is expected to resign her.
            directory["users"][2].Remove();
            WriteDirectory();

            RunJob();

            Assert.Equal("Hamburg", Row("anna")["city"]);
            var carla = Row("carla");
            Assert.Equal((int)AppUser.UserStatus.resign, carla["userstatus"]);
            Assert.Equal((int)AppUser.UserStatus.active, Row("ben")["userstatus"]);

            // The removal, read once more, keeps the status start of the first one.
            BOConfiguration.Instance.SetConfiguration("AzureUsersDeltaToken", firstToken, MandatorId);
            // Starting again from the first token reads carla's removal a second time.
            RunJob();
            // carla was read before this run, so this compares the first status start with the
            // current one.
            Assert.Equal(carla["userstatusstart"], Row("carla")["userstatusstart"]);
        }

        [Fact]
        public void DeltaRunRaisesAddedMembersAndRecomputesRemovedOnes()
        {
            RunJob();
            // "Users" now holds anna, ben and the Team group's id; "Admins" loses anna and gains
            // ben. Group ids use the same Id format as user ids.
            directory["groups"][0]["members"] = new JArray(Id(1), Id(2), Id(30));
            directory["groups"][1]["members"] = new JArray(Id(2));
            // anna's groups fill more than one page, "Users" being on the second; the added group "Team" is no user.
            ((JArray)directory["groups"]).AddFirst(AzureGroup(31, "Staff", 1));
            ((JArray)directory["groups"]).AddFirst(AzureGroup(30, "Team", 1));
            WriteDirectory();

            RunJob();

            // ben is raised to 20 by joining Admins. anna falls from 20 to 10 because she is still
            // in Users. carla, no longer in any mapped group, is resigned.
            Assert.Equal(20, Row("ben")["securityid"]);
            Assert.Equal(10, Row("anna")["securityid"]);
            Assert.Equal((int)AppUser.UserStatus.active, Row("anna")["userstatus"]);
            Assert.Equal((int)AppUser.UserStatus.resign, Row("carla")["userstatus"]);
        }

        [Fact]
        public void TokensAreStoredPerMandatorAndARefusedOneIsReplaced()
        {
            RunJob();
            Assert.NotEmpty(Config("AzureUsersDeltaToken"));
            Assert.NotEmpty(Config("AzureGroupsDeltaToken"));
            // Stores tokens the directory does not know, so that the next run must get fresh ones.
            BOConfiguration.Instance.SetConfiguration("AzureUsersDeltaToken", "unknown", MandatorId);
            BOConfiguration.Instance.SetConfiguration("AzureGroupsDeltaToken", "unknown", MandatorId);
            ((JArray)directory["users"]).Add(AzureUser(4, "dora"));
            WriteDirectory();

            RunJob();

            // "latest" reads no change, only a token for the directory as it is now.
            Assert.Null(Database.Scalar("select id from users where logon = 'dora@example.com'"));
            Assert.NotEqual("unknown", Config("AzureUsersDeltaToken"));
            Assert.NotEqual("unknown", Config("AzureGroupsDeltaToken"));
        }

        [Fact]
        public void UnknownThumbprintLeavesTheMandatorUnsynced()
        {
            // Saved so that the finally block can put it back even when the run fails; later tests
            // need the real value.
            var thumbprint = BOConfiguration.Instance.GetConfiguration("AzureSigningCertificate");
            Database.Execute("update configuration set value = 'ABCDEF' where key = 'AzureSigningCertificate'");
            string output;
            try
            {
                output = RunJob();
            }
            finally
            {
                Database.Execute("update configuration set value = @p0 where key = 'AzureSigningCertificate'", thumbprint);
            }

            // The program still finishes normally: the bad thumbprint skips the mandator and does
            // not stop the job.
            Assert.Contains("Job AzureSyncUsersJob finished", output);
            Assert.Null(Database.Scalar("select id from users"));
            Assert.Null(Config("AzureUsersDeltaToken"));
        }

        [Fact]
        public void UnmappedCountrySkipsOnlyThatClaim()
        {
            // France has no CountryMapping entry.
            directory["users"][0]["country"] = "France";
            WriteDirectory();

            RunJob();

            // The country claim alone is skipped, leaving the stored "None", while city is still
            // imported.
            Assert.Equal("None", Row("anna")["country"]);
            Assert.Equal("Berlin", Row("anna")["city"]);
        }

        [Fact]
        public void DuplicateRoleMappingEndsTheMandatorsSync()
        {
            // Adds a second mapping for the group "Users" (role 30), so one group maps to two
            // roles.
            Database.Execute("update mandator set azuresync = cast(@p0 as xml)", $"<AzureSync>{Mapping}<RoleMapping azureGroup='Users' veldabexRoleId='30' /></AzureSync>");

            RunJob();

            Assert.Null(Database.Scalar("select id from users"));
        }

        [Fact]
        public void UnchangedUserIsNotWrittenAgain()
        {
            RunJob();
            // xmin is PostgreSQL's row-version column; it changes with every update of the row.
            var version = Database.Scalar("select xmin::text from users where logon = 'anna@example.com'");
            // displayName has no ClaimMapping, so the second run finds nothing to write for anna
            // and xmin must stay the same.
            directory["users"][0]["displayName"] = "Anna B.";
            WriteDirectory();

            RunJob();

            Assert.Equal(version, Database.Scalar("select xmin::text from users where logon = 'anna@example.com'"));
        }

        /// <summary>
        /// D12 pads the number to twelve digits: Id(1) gives "00000000-0000-4000-8000-000000000001"
        /// and Id(30) ends in "000000000030".
        /// </summary>
        private static string Id(int number) => $"00000000-0000-4000-8000-{number:D12}";

        private static JObject AzureUser(int number, string name) => new JObject
        {
            ["id"] = Id(number), ["userPrincipalName"] = name + "@example.com", ["givenName"] = char.ToUpper(name[0]) + name.Substring(1),
            ["city"] = "Berlin", ["country"] = "Germany", ["businessPhones"] = new JArray("+49 " + number, "+49 0")
        };

        /// <summary>
        /// Members are listed by the same Id strings, so group 10 with members 1, 2 and 3 points at
        /// anna, ben and carla.
        /// </summary>
        private static JObject AzureGroup(int number, string name, params int[] members) => new JObject
        {
            ["id"] = Id(number), ["displayName"] = name, ["members"] = new JArray(members.Select(Id))
        };

        /// <summary>
        /// Each mandator gets the full mapping, DefaultUnit and the tenant id "tenant".
        /// AzureSyncAppId is written only when appId is not null.
        /// </summary>
        private static void AddMandator(Guid id, bool active, string appId)
        {
            Database.Execute("insert into mandator (id, name, active, azuresync, defaultorganisationunit) values (@p0, 'Test', @p1, cast(@p2 as xml), @p3)",
                id, active, $"<AzureSync>{Mapping}</AzureSync>", DefaultUnit);
            Database.Execute("insert into configuration (key, mandatorid, value) values ('AzureTenantId', @p0, 'tenant')", id);
            if (appId != null)
            {
                BOConfiguration.Instance.SetConfiguration("AzureSyncAppId", appId, id);
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current state of the JObject.
        /// </summary>
        private void WriteDirectory() => File.WriteAllText(DirectoryFile, directory.ToString());

        /// <summary>
        /// Runs the program with the tests' config in a process of its own: once its System.Web has
        /// read the config under Mono, this process would no longer find its own settings.
        /// </summary>
        private static string RunJob()
        {
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AzureSyncUsersJob.exe");
            // Overwrites the program's config with the test assembly's config, so the program
            // reads the same connection and directory settings.
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, program + ".config", true);
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{program}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Reads the value for the fixed test mandator.
        /// </summary>
        private static string Config(string key) => Config(key, MandatorId);

        private static string Config(string key, Guid mandatorId) => BOConfiguration.Instance.GetConfiguration(key, mandatorId);

        /// <summary>
        /// Single throws when no row or more than one row has this logon, so every check on a row
        /// also checks that the user exists exactly once.
        /// </summary>
        private static DataRow Row(string name) =>
            Database.Query("select * from users where logon = @p0", name + "@example.com").AsEnumerable().Single();
    }
}
