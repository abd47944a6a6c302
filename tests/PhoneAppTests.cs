/*
 * Checks the mod's phone app: its settings calls, error replies, page loading, diagnostics call
 * and translated texts. Call starts the host and sends a named call with an optional JSON argument
 * to the registered app, returning the parsed reply. Tests that change BotanistMaxPots or the
 * language restore them in finally.
 */
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Host;
using Newtonsoft.Json.Linq;
using Sideload.Api;
using WelteNia.Localization;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class PhoneAppTests
    {
        static JObject Call(string name, string arg = null)
        {
            Host.Start();
            // The reply is a JSON string that is parsed into an object.
            return JObject.Parse(Apps.Registered[PhoneApp.AppId].Call(name, arg));
        }

        [Fact]
        public void Settings_calls_list_and_change_options()
        {
            try
            {
                var list = Call("list");
                // General is the first group in the list.
                Assert.Equal("General", (string)list["groups"][0]["name"]);
                // The key is lower-case, group and option name joined by a dot.
                var set = Call("set", "{\"key\":\"botanist.maxpots\",\"value\":\"12\"}");
                Assert.True((bool)set["ok"]);
                Assert.Equal(12, Options.BotanistMaxPots.Value);
            }
            finally { Options.BotanistMaxPots.ResetToDefault(); }
        }

        [Theory]
        [InlineData("{\"key\":\"no.such\",\"value\":\"1\"}", "Unknown setting.")]
        [InlineData("{\"key\":\"botanist.maxpots\",\"value\":\"99\"}", "botanist.maxpots: 99 is outside 1-32.")]
        [InlineData("not json", "Something went wrong.")]
        public void Bad_set_answers_with_an_error(string arg, string msg)
        {
            var r = Call("set", arg);
            Assert.False((bool)r["ok"]);
            Assert.Equal(msg, (string)r["msg"]);
            // A failed set leaves BotanistMaxPots at its default 8.
            Assert.Equal(8, Options.BotanistMaxPots.Value);
        }

        [Fact]
        public void Opening_the_app_loads_its_page_from_the_mods_assembly()
        {
            Host.Start();
            var app = Apps.Registered[PhoneApp.AppId];
            try
            {
                // Open must succeed, and the page text is checked afterwards.
                Assert.True(app.Open());
                Assert.Same(typeof(PhoneApp).Assembly, app.Assembly);
                Assert.Contains("sideload.call(", app.Page);
            }
            finally { app.IsOpen = false; }
        }

        [Fact]
        public void Diag_call_reports_the_diagnostics()
        {
            var r = Call("diag");
            Assert.True((bool)r["ok"]);
            Assert.NotNull(r["badges"]);
            Assert.NotNull(r["doctor"]);
        }

        [Fact]
        public void Texts_follow_the_language_with_english_fallback()
        {
            Host.Start();
            string was = L10n.Language;
            try
            {
                L10n.Language = "de";
                // German translations are used once the language is set to de.
                Assert.Equal("Alles zurücksetzen", Loc.Text("Reset all"));
                Assert.Equal("botanist.maxpots: 99 liegt außerhalb von 1-32.", Loc.Text("botanist.maxpots: 99 is outside 1-32."));
                // A text without a translation comes back unchanged.
                Assert.Equal("No such text", Loc.Text("No such text"));
                // JSONPath filter that picks the collision option's row from the first group.
                var row = Call("list").SelectToken("groups[0].options[?(@.key == 'general.disableemployeecollision')]");
                Assert.Equal("Angestellte gehen durcheinander hindurch", (string)row["label"]);
                Assert.Equal("Angestellte blockieren sich beim Gehen nicht mehr gegenseitig. Vanilla: aus.", (string)row["help"]);
                // The doctor run needs a loaded world, and the drying rack finding comes back in
                // German.
                Host.InWorld(_ =>
                {
                    var doctor = Call("doctorRun")["doctor"];
                    Assert.Contains(doctor["findings"], f => (string)f["msg"] == "Ein Trockengestell ist keinem Angestellten zugewiesen.");
                    // The summary begins with the total and shown counts in German wording.
                    Assert.StartsWith(doctor["total"] + " Befund(e), " + doctor["shown"] + " angezeigt, ", (string)doctor["summary"]);
                }, (Options.EnableSetupDoctor, "on"));
                // Back to English inside the try, so the English text is checked before the
                // language is restored.
                L10n.Language = "en";
                Assert.Equal("Reset all", Loc.Text("Reset all"));
            }
            finally { L10n.Language = was; }
        }
    }
}
