using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace DiscordRPCANELib.Tests
{
    /// <summary>
    /// One test a job, each through MainController's functions against the Discord stand-in.
    /// </summary>
    [Collection("extension")]
    public class JobTests
    {
        private readonly ExtensionFixture ane;

        public JobTests(ExtensionFixture ane)
        {
            this.ane = ane;
        }

        [Fact]
        public void InitConnectsAndSendsAPresenceWithAStartTime()
        {
            ane.Controller.OnFinalize();
            Assert.True(ExtensionFixture.Until(() => ane.Server.ClientId == null));

            ane.Start();

            Assert.Equal("YOUR_DISCORD_APP_ID", ane.Server.ClientId);
            ane.ActivityWhere(a => a["timestamps"]?["start"] != null);
        }

        [Fact]
        public void SetDetailsAndSetStateReachThePresence()
        {
            ane.Start();

            Assert.Null(ane.Call("setDetails", "Exploring"));
            ane.ActivityWhere(a => (string)a["details"] == "Exploring");
            Assert.Null(ane.Call("setState", "In a dungeon"));
            ane.ActivityWhere(a => (string)a["state"] == "In a dungeon" && (string)a["details"] == "Exploring");
        }

        [Fact]
        public void SetPartySendsItAndBadSizeOrNullsOrClearPartyHandleIt()
        {
            ane.Start();

            Assert.Null(ane.Call("setParty", "party1", "2", "4"));
            // The size is compared as raw JSON text, so the string arguments "2" and "4" must
            // arrive as the numbers [2,4].
            ane.ActivityWhere(a => (string)a["party"]?["id"] == "party1" && a["party"]["size"].ToJsonString() == "[2,4]");

            // A size that does not parse returns an error message. The presence is read at once,
            // without polling, so the check holds only if the failed call sent nothing.
            Assert.NotNull(ane.Call("setParty", "party2", "abc", "4"));
            Assert.Equal("party1", (string)ane.Server.Activity["party"]["id"]);

            // Nulls for all three arguments are not an error: they remove the party, as clearParty
            // does below.
            Assert.Null(ane.Call("setParty", null, null, null));
            ane.ActivityWhere(a => a["party"] == null);

            Assert.Null(ane.Call("setParty", "party3", "1", "2"));
            ane.ActivityWhere(a => (string)a["party"]?["id"] == "party3");
            Assert.Null(ane.Call("clearParty"));
            ane.ActivityWhere(a => a["party"] == null);
        }

        [Fact]
        public void SetSecretsSendsTheJoinSecretAndClearSecretsRemovesThem()
        {
            ane.Start();

            Assert.Null(ane.Call("setSecrets", "join-me", null));
            JsonNode activity = ane.ActivityWhere(a => (string)a["secrets"]?["join"] == "join-me");
            // The null spectate argument must leave no spectate secret in the activity that is
            // sent.
            Assert.Null(activity["secrets"]["spectate"]);

            Assert.Null(ane.Call("clearSecrets"));
            ane.ActivityWhere(a => a["secrets"] == null);
        }

        [Fact]
        public void ImagesAreSentAndClearLargeImageKeepsTheSmallOne()
        {
            ane.Start();

            Assert.Null(ane.Call("setLargeImage", "map", "The map"));
            Assert.Null(ane.Call("setSmallImage", "hero", "The hero"));
            ane.ActivityWhere(a => (string)a["assets"]?["large_image"] == "map" && (string)a["assets"]["large_text"] == "The map"
                && (string)a["assets"]["small_image"] == "hero" && (string)a["assets"]["small_text"] == "The hero");

            Assert.Null(ane.Call("clearLargeImage"));
            // The small image must survive clearing the large one, so the assets object must still
            // be sent.
            ane.ActivityWhere(a => a["assets"]?["large_image"] == null && (string)a["assets"]?["small_image"] == "hero");
        }

        [Fact]
        public void AJoinRequestIsAnsweredOnceByItsId()
        {
            ane.Start();

            string accepted = RequestAndGetId("42", "alice");
            Assert.Null(ane.Call("acceptJoinRequest", accepted));
            Assert.True(ExtensionFixture.Until(() => ane.Server.Answers.Contains("accepted 42")));
            // A second answer with an id that was already used still returns no error; the Single
            // check below shows that nothing was sent for it.
            Assert.Null(ane.Call("acceptJoinRequest", accepted));

            string rejected = RequestAndGetId("43", "bob");
            Assert.Null(ane.Call("rejectJoinRequest", rejected));
            Assert.True(ExtensionFixture.Until(() => ane.Server.Answers.Contains("rejected 43")));
            Assert.Single(ane.Server.Answers, "accepted 42");
        }

        private string RequestAndGetId(string userId, string username)
        {
            ane.Events.Clear();
            // This is polled because SendJoinRequest returns false until the extension has
            // subscribed to ACTIVITY_JOIN_REQUEST.
            Assert.True(ExtensionFixture.Until(() => ane.Server.SendJoinRequest(userId, username)));
            (string Name, string Value) request = default;
            // The lambda stores each event it looks at in request, so when Any stops, request
            // holds the matching event.
            Assert.True(ExtensionFixture.Until(() => ane.Events.Any(e => (request = e).Name == "DiscordOnJoinRequestedEvent")));
            Assert.Equal(username, (string)JsonNode.Parse(request.Value)["user"]["username"]);
            // The id is the lowercase hex MD5 of the payload's UTF-8 bytes, 32 characters long,
            // derived in the same way as in the example's OnStatusEvent.
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(request.Value)));
        }

        [Fact]
        public void AJoinIsHandedToAirWithItsSecret()
        {
            ane.Start();
            ane.Events.Clear();

            // This is polled for the same reason as the join request: it is sent only once the
            // extension has subscribed to ACTIVITY_JOIN.
            Assert.True(ExtensionFixture.Until(() => ane.Server.SendJoin("secret-1")));

            Assert.True(ExtensionFixture.Until(() => ane.Events.Any(e => e.Name == "DiscordOnJoinEvent"
                && (string)JsonNode.Parse(e.Value)["secret"] == "secret-1")));
        }

        [Fact]
        public void FinalizeClearsThePresenceAndCloses()
        {
            ane.Start();
            Assert.Null(ane.Call("setDetails", "Leaving"));
            ane.ActivityWhere(a => (string)a["details"] == "Leaving");

            ane.Controller.OnFinalize();

            Assert.True(ExtensionFixture.Until(() => ane.Server.ClientId == null), "still connected");
            Assert.Null(ane.Server.Activity);
        }

        [Fact]
        public void AMissingArgumentEndsTheCallWithNoChangeAndNoError()
        {
            ane.Start();
            Assert.Null(ane.Call("setDetails", "Before"));
            ane.ActivityWhere(a => (string)a["details"] == "Before");

            // Call passes IntPtr.Zero to the function unchanged, as an argument that was not
            // given. Each of these calls must return no error and change nothing.
            IntPtr missing = IntPtr.Zero;
            Assert.Null(ane.Call("setDetails", missing));
            Assert.Null(ane.Call("setState", missing));
            Assert.Null(ane.Call("setParty", missing, "1", "2"));
            Assert.Null(ane.Call("setParty", "p", missing, "2"));
            Assert.Null(ane.Call("setParty", "p", "1", missing));
            Assert.Null(ane.Call("setSecrets", missing, "s"));
            Assert.Null(ane.Call("acceptJoinRequest", missing));
            Assert.Null(ane.Call("rejectJoinRequest", missing));

            Assert.Null(ane.Call("setState", "After"));
            // Setting state last and waiting for it gives the earlier calls time to reach the
            // presence before details and party are checked.
            JsonNode activity = ane.ActivityWhere(a => (string)a["state"] == "After");
            Assert.Equal("Before", (string)activity["details"]);
            Assert.NotEqual("p", (string)activity["party"]?["id"]);
        }
    }
}
