/*
 * Tests the rendering of setting templates over a fixed set of definitions, converting raw values
 * to typed ones, the key check, and version comparison as installed-software detection uses it.
 * Defs holds one definition of each type with a default, shared by all tests. Render takes a
 * template, the definitions, optional values and a target that decides escaping and the allowed
 * characters.
 */
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each type appears once: text, int limited to 1 to 65535, bool and a choice of "de" or "en".
    /// </summary>
    static readonly List<SettingDef> Defs =
    [
        new() { Key = "Pfad", Label = "Pfad", Default = "C:\\Daten" },
        new() { Key = "Port", Label = "Port", Type = "int", Min = 1, Max = 65535, Default = "3200" },
        new() { Key = "Sso", Label = "SSO", Type = "bool", Default = "false" },
        new() { Key = "Sprache", Label = "Sprache", Type = "choice", Default = "de", Options = [new() { Value = "de" }, new() { Value = "en" }] },
    ];

    [Fact]
    public void SettingTemplate_RendersValuesOverDefaults_AndRefusesBadTemplatesAndValues()
    {
        // The {{#Sso}} section renders when Sso is true, and {{^Sso}} renders when it is false.
        const string xml = "<cfg path=\"{{Pfad}}\" port=\"{{Port}}\" lang=\"{{Sprache}}\">{{#Sso}}<sso on=\"{{Sso}}\"/>{{/Sso}}{{^Sso}}<nosso/>{{/Sso}}</cfg>";
        // With null values every placeholder takes its default; Sso is false, so only <nosso/>
        // appears.
        Assert.Equal("<cfg path=\"C:\\Daten\" port=\"3200\" lang=\"de\"><nosso/></cfg>", SettingTemplate.Render(xml, Defs, null, SettingTemplate.Target.Xml));
        // The Xml target escapes "&" as "&amp;", and "1" counts as true for Sso, rendered as TRUE.
        Assert.Equal("<cfg path=\"a&amp;b\" port=\"3201\" lang=\"en\"><sso on=\"TRUE\"/></cfg>", SettingTemplate.Render(xml, Defs,
            new Dictionary<string, string> { ["Pfad"] = "a&b", ["Port"] = "3201", ["Sso"] = "1", ["Sprache"] = "en" }, SettingTemplate.Target.Xml));
        // The Arguments target inserts the value unchanged when it has no forbidden characters.
        Assert.Equal("/DIR=C:\\Daten /S", SettingTemplate.Render("/DIR={{Pfad}} /S", Defs, null, SettingTemplate.Target.Arguments));

        // Each case gives a template, its values and part of the expected message; a quote and "&"
        // are refused for arguments rather than escaped.
        foreach (var (template, values, message) in new (string, Dictionary<string, string>?, string)[]
        {
            ("/DIR={{Pfad}}", new() { ["Pfad"] = "x\" & calc" }, "unzulässige Zeichen"),
            ("{{Foo}}", null, "unbekannter Platzhalter"),
            ("{{#Sso}}x", null, "nicht geschlossen"),
            ("{{#Sso}}x{{/Port}}", null, "unerwartetes Ende"),
            ("{{Pfad}}", new() { ["Farbe"] = "rot" }, "Unbekannte Einstellung"),
            ("{{Port}}", new() { ["Port"] = "0" }, "mindestens 1"),
        })
            Assert.Contains(message, Assert.Throws<SoftwareException>(() => SettingTemplate.Render(template, Defs, values, SettingTemplate.Target.Arguments)).Message);
    }

    [Fact]
    public void SettingDef_ToTypedChecksTypeAndKeyOkChecksKeys()
    {
        // ToTyped trims " 5 " into 5, reads "True" and "0" as booleans, and returns text and
        // choices as strings.
        Assert.Equal([5, true, false, "en", "frei"], new object[]
            { Defs[1].ToTyped(" 5 "), Defs[2].ToTyped("True"), Defs[2].ToTyped("0"), Defs[3].ToTyped("en"), Defs[0].ToTyped("frei") });
        // Refused: a non-number, 70000 above the maximum, "ja" as a bool, and "EN" because choices
        // match case-sensitively.
        foreach (var (def, raw) in new[] { (Defs[1], "x"), (Defs[1], "70000"), (Defs[2], "ja"), (Defs[3], "EN") })
            Assert.Throws<ArgumentException>(() => def.ToTyped(raw));
        // KeyOk returns a valid key as given, and a key starting with a digit is refused.
        Assert.Equal("sap.client_1", SettingDef.KeyOk("sap.client_1"));
        Assert.Throws<ArgumentException>(() => SettingDef.KeyOk("1abc"));
    }

    [Fact]
    public void VersionCompare_ComparesSegmentsNumerically_AsDetectionUsesIt()
    {
        // Missing segments count as zero and segments compare as numbers, so 1.10 is above 1.9; as
        // the examples show, text after a segment's digits is ignored, so "2.0-beta" compares as
        // 2.0 and "3rc1" equals "3".
        Assert.Equal(0, VersionCompare.Compare("1.2", "1.2.0"));
        Assert.True(VersionCompare.Compare("1.10", "1.9") > 0);
        Assert.True(VersionCompare.Compare("2.0-beta", "2.0.1") < 0);
        Assert.Equal(0, VersionCompare.Compare("3rc1", "3"));
        // Against version 2.0, a detected 1.9 is an update, an equal or unknown detected version
        // counts as installed, and nothing detected is not installed.
        var app = new SoftwareApp { Version = "2.0" };
        Assert.Equal([SoftwareState.UpdateAvailable, SoftwareState.Installed, SoftwareState.Installed, SoftwareState.NotInstalled],
            new[] { new DetectResult(true, "1.9", "x"), new DetectResult(true, "2.0.0", "x"), new DetectResult(true, null, "x"), new DetectResult(false, null, null) }
                .Select(d => InstallDetector.State(app, d)));
    }
}
